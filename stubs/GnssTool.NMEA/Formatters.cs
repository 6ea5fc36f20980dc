// Working replacement for the GnssTool.NMEA library: typed readers of the sentences that the
// plug-in uses. An empty numeric field gives NaN; latitude and longitude are signed decimal degrees.
using System;
using System.Globalization;
using GnssTool.NMEA.Sentences;

namespace GnssTool.NMEA.Formatters
{
    public enum NMEAStatus { Void, Active }

    internal static class Field
    {
        public static string At(ParametricSentence s, int i)
        {
            return i < s.Fields.Length ? s.Fields[i] : "";
        }

        public static double Number(ParametricSentence s, int i)
        {
            double value;
            return double.TryParse(At(s, i), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : double.NaN;
        }

        public static int Integer(ParametricSentence s, int i)
        {
            int value;
            return int.TryParse(At(s, i), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        /// <summary>ddmm.mmmm (or dddmm.mmmm) and its hemisphere; S and W are negative.</summary>
        public static double Angle(ParametricSentence s, int i)
        {
            double raw = Number(s, i);
            double degrees = Math.Floor(raw / 100);
            double value = degrees + (raw - degrees * 100) / 60;
            var hemisphere = At(s, i + 1);
            return hemisphere == "S" || hemisphere == "W" ? -value : value;
        }

        /// <summary>hhmmss.ss as a time of day.</summary>
        public static TimeSpan Time(ParametricSentence s, int i)
        {
            var text = At(s, i);
            double seconds;
            if (text.Length < 6 || !double.TryParse(text.Substring(4), NumberStyles.Float, CultureInfo.InvariantCulture, out seconds)) return TimeSpan.Zero;
            return new TimeSpan(int.Parse(text.Substring(0, 2)), int.Parse(text.Substring(2, 2)), 0).Add(TimeSpan.FromSeconds(seconds));
        }

        public static DateTime TimeOnly(ParametricSentence s, int i)
        {
            return DateTime.SpecifyKind(DateTime.MinValue.Add(Time(s, i)), DateTimeKind.Utc);
        }

        public static NMEAStatus Status(ParametricSentence s, int i)
        {
            return At(s, i) == "A" ? NMEAStatus.Active : NMEAStatus.Void;
        }
    }

    public class RMCFormatter
    {
        public enum TMode { NotValid, Autonomous, Differential, Estimated, ManualInput, Simulator }

        public RMCFormatter() { }

        public RMCFormatter(ParametricSentence sentence)
        {
            Talker = sentence.Talker;
            Date = Field.TimeOnly(sentence, 0);
            var date = Field.At(sentence, 8);
            DateTime day;
            if (DateTime.TryParseExact(date, "ddMMyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out day))
                Date = DateTime.SpecifyKind(day.Add(Date.TimeOfDay), DateTimeKind.Utc);
            Status = Field.Status(sentence, 1);
            Latitude = Field.Angle(sentence, 2);
            Longitude = Field.Angle(sentence, 4);
            Speed = Field.Number(sentence, 6);
            Course = Field.Number(sentence, 7);
            MagneticVariation = Field.Number(sentence, 9) * (Field.At(sentence, 10) == "W" ? -1 : 1);
            switch (Field.At(sentence, 11))
            {
                case "A": Mode = TMode.Autonomous; break;
                case "D": Mode = TMode.Differential; break;
                case "E": Mode = TMode.Estimated; break;
                case "M": Mode = TMode.ManualInput; break;
                case "S": Mode = TMode.Simulator; break;
            }
        }

        public string Talker { get; set; }

        /// <summary>The date and the time of the fix (UTC).</summary>
        public DateTime Date { get; set; }
        public NMEAStatus Status { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }

        /// <summary>Speed over ground in knots.</summary>
        public double Speed { get; set; }
        public double Course { get; set; }
        public double MagneticVariation { get; set; }
        public TMode Mode { get; set; }
    }

    public class GLLFormatter
    {
        public GLLFormatter(ParametricSentence sentence)
        {
            Latitude = Field.Angle(sentence, 0);
            Longitude = Field.Angle(sentence, 2);
            Time = Field.TimeOnly(sentence, 4);
            Status = Field.Status(sentence, 5);
        }

        public double Latitude { get; private set; }
        public double Longitude { get; private set; }
        public DateTime Time { get; private set; }
        public NMEAStatus Status { get; private set; }
    }

    public class GGAFormatter
    {
        public enum TQuality { Bad = 0, GPS = 1, DGPS = 2, PPS = 3, RTK = 4, FloatRTK = 5, Estimated = 6, ManualInput = 7, Simulator = 8 }

        public GGAFormatter(ParametricSentence sentence)
        {
            Time = Field.TimeOnly(sentence, 0);
            Latitude = Field.Angle(sentence, 1);
            Longitude = Field.Angle(sentence, 3);
            Quality = (TQuality)Field.Integer(sentence, 5);
            SatelitesCount = Field.Integer(sentence, 6);
            Altitude = Field.Number(sentence, 8);
        }

        public DateTime Time { get; private set; }
        public double Latitude { get; private set; }
        public double Longitude { get; private set; }
        public TQuality Quality { get; private set; }
        public int SatelitesCount { get; private set; }
        public double Altitude { get; private set; }
    }

    public class GNSFormatter
    {
        public enum TMode { Bad, Autonomous, Differential, Precise, RTK, FloatRTK, Estimated, ManualInput, Simulator }

        public GNSFormatter(ParametricSentence sentence)
        {
            Time = Field.TimeOnly(sentence, 0);
            Latitude = Field.Angle(sentence, 1);
            Longitude = Field.Angle(sentence, 3);
            var mode = Field.At(sentence, 5);
            GpsMode = ToMode(mode.Length > 0 ? mode[0] : 'N');
            GlonassMode = ToMode(mode.Length > 1 ? mode[1] : 'N');
            TotalSatellites = Field.Integer(sentence, 6);
            Altitude = Field.Number(sentence, 8);
        }

        private static TMode ToMode(char c)
        {
            int i = "NADPRFEMS".IndexOf(c);
            return i < 0 ? TMode.Bad : (TMode)i;
        }

        public DateTime Time { get; private set; }
        public double Latitude { get; private set; }
        public double Longitude { get; private set; }
        public TMode GpsMode { get; private set; }
        public TMode GlonassMode { get; private set; }
        public int TotalSatellites { get; private set; }
        public double Altitude { get; private set; }
    }

    public class ZDAFormatter
    {
        public ZDAFormatter(ParametricSentence sentence)
        {
            var time = Field.Time(sentence, 0);
            int day = Field.Integer(sentence, 1), month = Field.Integer(sentence, 2), year = Field.Integer(sentence, 3);
            Date = day > 0 && month > 0 && year > 0
                ? new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Utc).Add(time)
                : DateTime.SpecifyKind(DateTime.MinValue.Add(time), DateTimeKind.Utc);
        }

        /// <summary>The UTC date and time.</summary>
        public DateTime Date { get; private set; }
    }

    public class GSAFormatter
    {
        public enum TOperatingMode { Manual, Automatic }

        public enum TFixMode { NoFix = 1, Fix2D = 2, Fix3D = 3, DGPSFix = 4 }

        public GSAFormatter(ParametricSentence sentence)
        {
            Mode = Field.At(sentence, 0) == "M" ? TOperatingMode.Manual : TOperatingMode.Automatic;
            int fix = Field.Integer(sentence, 1);
            FixMode = Enum.IsDefined(typeof(TFixMode), fix) ? (TFixMode)fix : TFixMode.NoFix;
            PDOP = Field.Number(sentence, 14);
            HDOP = Field.Number(sentence, 15);
            VDOP = Field.Number(sentence, 16);
        }

        public TOperatingMode Mode { get; private set; }
        public TFixMode FixMode { get; private set; }
        public double PDOP { get; private set; }
        public double HDOP { get; private set; }
        public double VDOP { get; private set; }
    }
}
