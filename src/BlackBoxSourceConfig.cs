/*
 * Holds a black-box replay's file name and speed as bindable settings. Each setter stores the
 * value, then passes a lambda naming the property to the Raise helper on PropertyChanged, so
 * listeners learn which setting changed.
 */
using System.ComponentModel;
using System.Device.Location;
using System.Linq.Expressions;
using System.Timers;
using NLog;
using GisCore;
using Ionic.Zlib;

namespace GpsPlugin
{
    public class BlackBoxSourceConfig : INotifyPropertyChanged
    {
        private string _filename;
        private int _speed;

        public string Filename
        {
            get { return _filename; }
            set
            {
                _filename = value;
                PropertyChanged.Raise(() => Filename); 
            }
        }

        public int Speed
        {
            get { return _speed; }
            set
            {
                _speed = value;
                PropertyChanged.Raise(() => Speed);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
