/*
 * Adds change notification to the serial port settings inherited from SerialPortConfig. Each
 * override keeps its value in the base class through the base accessor, then passes a lambda
 * naming the property to the Raise helper. No value is validated here, so any port name, baud
 * rate, data bits, parity or stop bits accepted by the base setter is kept.
 */
using System.ComponentModel;
using System.IO.Ports;
using System.Linq.Expressions;

using GisCore;

namespace GpsPlugin
{
    public class SerialSourceConfig : GnssTool.NMEA.Sources.SerialPortConfig, INotifyPropertyChanged
    {
        public override string Port
        {
            get { return base.Port; }
            set
            {
                base.Port = value;
                PropertyChanged.Raise(() => Port);
            }
        }

        public override int BaudRate
        {
            get { return base.BaudRate; }
            set
            {
                base.BaudRate = value;
                PropertyChanged.Raise(() => BaudRate);
            }
        }

        public override int DataBits
        {
            get { return base.DataBits; }
            set
            {
                base.DataBits = value;
                PropertyChanged.Raise(() => DataBits);
            }
        }

        public override Parity Parity
        {
            get { return base.Parity; }
            set
            {
                base.Parity = value;
                PropertyChanged.Raise(() => Parity);
            }
        }

        public override StopBits StopBits
        {
            get { return base.StopBits; }
            set
            {
                base.StopBits = value;
                PropertyChanged.Raise(() => StopBits);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
