/*
 * Holds bindable settings for a file-based source: input and output file names, a delay and a
 * count. Each setter stores the value, then hands a lambda naming the property to the Raise helper
 * on PropertyChanged.
 */
using System.ComponentModel;
using System.Linq.Expressions;

using GisCore;

namespace GpsPlugin
{
    public class FileSourceConfig : INotifyPropertyChanged
    {
        private string _inputFile;
        private string _outputfile;
        /// <summary>
        /// Defaults are 1000 and 5. No setter checks the range, so zero or negative values are
        /// stored unchanged.
        /// </summary>
        private int _delay = 1000;
        private int _count = 5;

        public string InputFile
        {
            get { return _inputFile; }
            set
            {
                _inputFile = value;
                PropertyChanged.Raise(() => InputFile);
            }
        }

        public string OutputFile
        {
            get { return _outputfile; }
            set
            {
                _outputfile = value;
                PropertyChanged.Raise(() => OutputFile);
            }
        }

        public int Delay
        {
            get { return _delay; }
            set
            {
                _delay = value;
                PropertyChanged.Raise(() => Delay);
            }
        }

        public int Count
        {
            get { return _count; }
            set
            {
                _count = value;
                PropertyChanged.Raise(() => Count);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
