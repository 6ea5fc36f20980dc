// Plain stand-in for the Windows location sensor (System.Device.Location), a device that this
// machine lacks: TryStart finds no sensor, permission stays Denied, status Disabled, and no
// position ever comes.
using System;

namespace System.Device.Location
{
    public enum GeoPositionAccuracy { Default, High }

    public enum GeoPositionStatus { Ready, Initializing, NoData, Disabled }

    public enum GeoPositionPermission { Unknown, Granted, Denied }

    public class GeoCoordinate
    {
        public static readonly GeoCoordinate Unknown = new GeoCoordinate();

        /// <summary>
        /// Latitude and Longitude take any value here. In .NET Framework, the setters throw
        /// ArgumentOutOfRangeException outside −90..90 and −180..180.
        /// </summary>
        public double Latitude { get; set; } = double.NaN;
        public double Longitude { get; set; } = double.NaN;
        public double Course { get; set; } = double.NaN;
        public double Speed { get; set; } = double.NaN;
        public double HorizontalAccuracy { get; set; } = double.NaN;
    }

    public class GeoPosition<T>
    {
        public GeoPosition(DateTimeOffset timestamp, T location)
        {
            Timestamp = timestamp;
            Location = location;
        }

        public DateTimeOffset Timestamp { get; private set; }
        public T Location { get; private set; }
    }

    public class GeoPositionChangedEventArgs<T> : EventArgs
    {
        public GeoPositionChangedEventArgs(GeoPosition<T> position) { Position = position; }

        public GeoPosition<T> Position { get; private set; }
    }

    public class GeoPositionStatusChangedEventArgs : EventArgs
    {
        public GeoPositionStatusChangedEventArgs(GeoPositionStatus status) { Status = status; }

        public GeoPositionStatus Status { get; private set; }
    }

    public class GeoCoordinateWatcher : IDisposable
    {
        /// <summary>
        /// The accuracy argument is ignored and not stored.
        /// </summary>
        public GeoCoordinateWatcher(GeoPositionAccuracy accuracy)
        {
            Status = GeoPositionStatus.NoData;
            Permission = GeoPositionPermission.Unknown;
            Position = new GeoPosition<GeoCoordinate>(DateTimeOffset.MinValue, GeoCoordinate.Unknown);
        }

        public event EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>> PositionChanged;
        public event EventHandler<GeoPositionStatusChangedEventArgs> StatusChanged;

        /// <summary>
        /// Any value is kept here, whereas .NET Framework throws ArgumentOutOfRangeException for a
        /// negative threshold.
        /// </summary>
        public double MovementThreshold { get; set; }
        public GeoPositionStatus Status { get; private set; }
        public GeoPositionPermission Permission { get; private set; }
        public GeoPosition<GeoCoordinate> Position { get; private set; }

        /// <summary>Finds no sensor: permission Denied, status Disabled.</summary>
        public bool TryStart(bool suppressPermissionPrompt, TimeSpan timeout)
        {
            Permission = GeoPositionPermission.Denied;
            Status = GeoPositionStatus.Disabled;
            return false;
        }

        public void Stop()
        {
            Status = GeoPositionStatus.Disabled;
        }

        public void Dispose() { }
    }
}
