/*
 * WPF control that shows a rolling log of NMEA sentences. AddNMEA appends each sentence to a
 * bounded list and drops the oldest once the list passes MaxLines. It then joins the remaining
 * lines and assigns the result to the Context object used as DataContext, whose Text change
 * notification lets bindings refresh. When the text box changes, the handler scrolls it to the
 * end. Title and Icon are dependency properties that inherit down the element tree, and the
 * control is exported to MEF both as IPluginWindow and as itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using GisCore;
using GisCore.WindowComponents;
using NLog;
using Path = System.IO.Path;

namespace GpsPlugin.NMEA
{
    /// <summary>
    /// Binding target for the window; it holds the full joined log text and reports each
    /// replacement.
    /// </summary>
    internal class Context : INotifyPropertyChanged
    {
        private string _text = "";

        #region INofifyPropertyChanged implementation
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(System.Linq.Expressions.Expression<Func<object>> expression)
        {
            OnPropertyChanged(WELNEVEL.SystemEx.Property.GetPropertyName(expression));
        }

        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null) PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region Properties

        public string Text 
        { 
            get 
            {
                return _text; 
            } 
            set 
            {
                // Null is rejected, so Text is always a string, empty at the start.
                if (value == null) throw new ArgumentNullException("Text");
                _text = value; OnPropertyChanged(() => Text); 
            } 
        }
        #endregion        
    }

    [Export(typeof(IPluginWindow))]
	[Export]
	public partial class NMEAWindow : UserControl, INotifyPropertyChanged, IPluginWindow
	{
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        System.IO.StreamWriter sw = null;
        List<string> _lines = new List<string>();
        StringBuilder _stringBuilder = new StringBuilder();
        Context _context = new Context();

        /// <summary>
        /// Inherits is set, so child elements can read the title through the tree without an
        /// explicit binding.
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(string), typeof(NMEAWindow), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register("Icon", typeof(BitmapSource), typeof(NMEAWindow), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        private bool _isWindowVisible = false;
        
        /// <summary>
        /// MaxLines starts at MAX_LINES and MinLines at MIN_LINES, so the 201st message cuts the
        /// list back to 100.
        /// </summary>
        public NMEAWindow()
        {
            InitializeComponent();
            Title = "NMEA zprávy";
            MaxLines = MAX_LINES;
            MinLines = MIN_LINES;
            // Bindings in the control resolve against _context, not against the window itself.
            DataContext = _context;
        }

         public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            private set
            {
                SetValue(TitleProperty, value);
                PropertyChanged.Raise(() => Title);
            }
        }

        public bool IsMap
        {
            get { return false; }
        }

        public string Id
        {
            get { return GetType().Name; }
        }

        public string Description
        {
            get { return string.Empty; }
        }

        public BitmapSource Icon
        {
            get { return (BitmapSource)GetValue(IconProperty); }
            private set
            {
                SetValue(IconProperty, value);
                PropertyChanged.Raise(() => Icon);
            }
        }

		public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Stored and raised here only; the window itself never reads it.
        /// </summary>
        public bool IsWindowVisible
        {
            get { return _isWindowVisible; }
            set { _isWindowVisible = value; PropertyChanged.Raise(() => IsWindowVisible); }
        }

        /// <summary>
        /// Buffer limits for AddNMEA.
        /// </summary>
        const int MAX_LINES = 200;
        const int MIN_LINES = 100;


        /// <summary>
        /// Both are public and settable; MinLines must not exceed MaxLines, or the trim in AddNMEA
        /// gets a negative count.
        /// </summary>
        public int MaxLines { get; set; }
        public int MinLines { get; set; }



        /// <summary>
        /// Trimming keeps the newest MinLines entries. For example, with MaxLines 10 and MinLines
        /// 4, the 11th call removes the 7 oldest and leaves 4. The whole text is then rebuilt from
        /// the list on every call. Lines are joined with no separator, so each sentence must carry
        /// its own line ending.
        /// </summary>
        public void AddNMEA(string nmea)
        {
            _lines.Add(nmea);
            if (_lines.Count > MaxLines)
            {
                _lines.RemoveRange(0, _lines.Count - MinLines);
            }
            _stringBuilder.Clear();
            _lines.ForEach(s => _stringBuilder.Append(s));
            _context.Text = _stringBuilder.ToString();
        }

        /// <summary>
        /// Auto-scroll is skipped while the box has focus, so a user reading or selecting text is
        /// not moved to the end.
        /// </summary>
        private void nmeaTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {            
            if (!nmeaTextBox.IsFocused)
            {
                nmeaTextBox.ScrollToEnd();
            }
        }
	}
}
