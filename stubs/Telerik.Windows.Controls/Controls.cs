// Stand-in for the Telerik WPF control suite: thin subclasses of WPF's own controls, mapped to the
// suite's XAML namespace.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace Telerik.Windows.Controls
{
    public class RadButton : Button { }

    public class RadToggleButton : ToggleButton { }

    public class RadSlider : Slider { }

    public class RadListBox : ListBox { }

    /// <summary>Shows its content, covered by BusyContent and a progress bar while IsBusy.</summary>
    public class RadBusyIndicator : ContentControl
    {
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register("IsBusy", typeof(bool), typeof(RadBusyIndicator));
        public static readonly DependencyProperty IsIndeterminateProperty = DependencyProperty.Register("IsIndeterminate", typeof(bool), typeof(RadBusyIndicator), new PropertyMetadata(true));
        public static readonly DependencyProperty ProgressValueProperty = DependencyProperty.Register("ProgressValue", typeof(double), typeof(RadBusyIndicator));
        public static readonly DependencyProperty BusyContentProperty = DependencyProperty.Register("BusyContent", typeof(object), typeof(RadBusyIndicator));

        static RadBusyIndicator()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RadBusyIndicator), new FrameworkPropertyMetadata(typeof(RadBusyIndicator)));
        }

        public bool IsBusy { get { return (bool)GetValue(IsBusyProperty); } set { SetValue(IsBusyProperty, value); } }
        public bool IsIndeterminate { get { return (bool)GetValue(IsIndeterminateProperty); } set { SetValue(IsIndeterminateProperty, value); } }
        public double ProgressValue { get { return (double)GetValue(ProgressValueProperty); } set { SetValue(ProgressValueProperty, value); } }
        public object BusyContent { get { return GetValue(BusyContentProperty); } set { SetValue(BusyContentProperty, value); } }
    }

    public class RibbonView
    {
        public enum ButtonSize { Small, Medium, Large }
    }

    /// <summary>A button showing its image above its text.</summary>
    public class RadRibbonButton : Button
    {
        private readonly Image _image = new Image { Width = 32, Height = 32 };
        private readonly TextBlock _text = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };

        public RadRibbonButton()
        {
            Content = new StackPanel { Children = { _image, _text } };
        }

        public ImageSource LargeImage { get { return _image.Source; } set { _image.Source = value; } }
        public string Text { get { return _text.Text; } set { _text.Text = value; } }
        /// <summary>
        /// Size is only stored: the button always shows the image above the text. The suite's
        /// ribbon button changes its layout for small, medium and large.
        /// </summary>
        public RibbonView.ButtonSize Size { get; set; }
    }

    public class RadRibbonGroup : HeaderedItemsControl
    {
        public ImageSource Icon { get; set; }
    }

    public class DelegateCommand : ICommand
    {
        private readonly Action<object> _execute;

        public DelegateCommand(Action<object> execute)
        {
            _execute = execute;
        }

        public bool CanExecute(object parameter) { return true; }

        public void Execute(object parameter) { _execute(parameter); }

        /// <summary>
        /// Handlers are discarded, so subscribers never hear of a change, and CanExecute is always
        /// true.
        /// </summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }
    }
}
