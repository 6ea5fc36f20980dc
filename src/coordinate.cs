/*
 * Holds a latitude/longitude pair in degrees and does spherical-earth geometry and text formatting
 * on it. Distance returns meters and DistanceHaversine returns kilometers using the 6371 km
 * radius. TranslateByDegree, Bearing, CrossTrackDistance and Intersection share the same radian
 * conversions and great-circle formulas. Bearing and CrossTrackDistance build on the private
 * BearingInRad, and CrossTrackDistance also uses DistanceHaversine. The ToString family picks a
 * "D", "DM" or "DMS" layout and relies on GetDM and GetDMS to split each angle into whole degrees,
 * minutes and seconds with an N/S or E/W letter. NaN coordinates format as null.
 */
using System;
using System.Text;


namespace GpsPlugin
{
    public class Coordinate
    {
        private const string D_FORMAT_STRING = "{0:0#.00000}° {1}";
        private const string DM_FORMAT_STRING = "{0:0#}° {1:0#.0000}' {2}";
        private const string DMS_FORMAT_STRING = "{0:0#}° {1:0#}' {2:0#.00}\" {3}";

        private const string NORTH_FORMAT = "N";
        private const string SOUTH_FORMAT = "S";
        private const string EAST_FORMAT = "E";
        private const string WEST_FORMAT = "W";

        private const string D_FORMAT_NAME = "D";
        private const string DM_FORMAT_NAME = "DM";
        private const string DMS_FORMAT_NAME = "DMS";

        private const double R = 6371.0;     // Earth radius in km
        private const double RAD = Math.PI / 180.0;   // degree -> radians
        private const double DEG = 180.0 / Math.PI;   // radians -> degree
        private const double NAUTICAL_MILE = 1852.0;

        public Coordinate()
            : this(0.0, 0.0)
        {
        }

        /// <summary>
        /// Longitude comes first here, while every string form prints latitude first.
        /// </summary>
        public Coordinate(double longitude, double latitude)
        {
            Longitude = longitude;
            Latitude = latitude;
        }

        public Coordinate(Coordinate coordinate)
        {
            Longitude = coordinate.Longitude;
            Latitude = coordinate.Latitude;
        }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        /// <summary>
        /// Equality is an exact double comparison, so coordinates that differ only by rounding
        /// error are unequal. Two null references are equal, and null never equals a non-null
        /// coordinate.
        /// </summary>
        public static bool operator ==(Coordinate c1, Coordinate c2)
        {
            if (ReferenceEquals(c1, c2))
            {
                return true;
            }
            if (ReferenceEquals(c1, null) || ReferenceEquals(c2, null))
            {
                return false;
            }
            return c1.Latitude == c2.Latitude && c1.Longitude == c2.Longitude;
        }

        public static bool operator !=(Coordinate c1, Coordinate c2)
        {
            return !(c1 == c2);
        }

        /// <summary>
        /// A null or non-Coordinate argument fails the type test and returns false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is Coordinate)) return false;

            return this == (Coordinate)obj;
        }

        /// <summary>
        /// Great-circle distance in meters. Both longitudes are negated, which leaves the result
        /// unchanged because only their difference enters, through a squared sine. The central
        /// angle in radians is divided by RAD to get degrees. It is then multiplied by 111120,
        /// which is 60 × 1852, so each arc minute counts as one nautical mile. For example, 1° of
        /// arc gives 111120 m.
        /// </summary>
        public double Distance(Coordinate other)
        {
            var lon1 = RAD * -Longitude;
            var lat1 = RAD * Latitude;
            var lon2 = RAD * -other.Longitude;
            var lat2 = RAD * other.Latitude;

            var dist = 2 * Math.Asin(
                        Math.Sqrt(
                            Math.Pow(Math.Sin((lat1 - lat2) / 2.0), 2.0) +
                        Math.Cos(lat1) * Math.Cos(lat2) *
                        Math.Pow(Math.Sin((lon1 - lon2) / 2.0), 2.0)
                       ));

            // convert to meters 
            return 111120.0 * dist / RAD;
        }

        /// <summary>
        /// Haversine distance in kilometers, not meters, because the central angle is scaled by R.
        /// Atan2 of sqrt(inner) and sqrt(1 − inner) gives the half angle without Asin's domain
        /// limit.
        /// </summary>
        public double DistanceHaversine(Coordinate other)
        {
            var dLat = (other.Latitude - Latitude) * RAD;
            var dLon = (other.Longitude - Longitude) * RAD;
            var lat1 = Latitude * RAD;
            var lat2 = other.Latitude * RAD;

            var inner = Math.Sin(dLat / 2.0) * Math.Sin(dLat / 2.0) +
               Math.Sin(dLon / 2.0) * Math.Sin(dLon / 2.0) * Math.Cos(lat1) * Math.Cos(lat2);

            return 2.0 * Math.Atan2(Math.Sqrt(inner), Math.Sqrt(1.0 - inner)) * R;
        }

        /// <summary>
        /// Moves dist meters from this point along bearing brng, given in degrees clockwise from
        /// north, and returns a new coordinate. The longitude is returned without wrapping into
        /// −180..180.
        /// </summary>
        public Coordinate TranslateByDegree(double dist, double brng)
        {
            var ret = new Coordinate();

            // Spherical trig
            dist /= 1000.0;
            ret.Latitude = Math.Asin(Math.Sin(Latitude * RAD) * Math.Cos(dist / R) + Math.Cos(Latitude * RAD) * Math.Sin(dist / R) * Math.Cos(brng * RAD)) * DEG;
            // This uses the new latitude computed on the line above, so the two assignments must
            // stay in this order.
            ret.Longitude = (Longitude * RAD + Math.Atan2(Math.Sin(brng * RAD) * Math.Sin(dist / R) * Math.Cos(Latitude * RAD), Math.Cos(dist / R) - Math.Sin(Latitude * RAD) * Math.Sin(ret.Latitude * RAD))) * DEG;

            return ret;
        }

        /// <summary>
        /// Initial great-circle bearing toward other in radians, in −π..π, as returned by Atan2.
        /// </summary>
        private double BearingInRad(Coordinate other)
        {
            var dLon = (other.Longitude - Longitude) * RAD;
            var lat1 = Latitude * RAD;
            var lat2 = other.Latitude * RAD;

            // Spherical Trig (Haversine)
            var y = Math.Sin(dLon) * Math.Cos(lat2);
            var x = Math.Cos(lat1) * Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(dLon);
            return Math.Atan2(y, x);
        }

        public double Bearing(Coordinate other)
        {
            var brng = BearingInRad(other);
            // Maps Atan2's −180..180 degrees into 0..360. For example, −90° becomes (360 − 90) %
            // 360 = 270°, and 90° stays (450) % 360 = 90°.
            return (360.0 + brng * DEG) % 360.0;
        }

        /// <summary>
        /// Signed distance in meters of this point from the great circle through p1 and p2. The
        /// sign follows the bearing difference, so points on opposite sides of the path get
        /// opposite signs. DistanceHaversine returns kilometers, and dividing by R gives the
        /// angular distance that the formula needs.
        /// </summary>
        public double CrossTrackDistance(Coordinate p1, Coordinate p2)
        {
            var distP1P3 = p1.DistanceHaversine(this);
            var brngP1P3 = p1.BearingInRad(this);
            var brngP1P2 = p1.BearingInRad(p2);
            return Math.Asin(Math.Sin(distP1P3 / R) * Math.Sin(brngP1P3 - brngP1P2)) * R * 1000;   // meters
        }

        /**
        *  Returns the point of intersection of two paths defined by point and bearing
        *
        *  @param   {Coordnates}   other    Other coordinates this is intersecting with
        *  @param   {number}       brngThis Bearing from this coordinates
        *  @param   {number}       brngOther Bearing from other coordinates
        *  @returns {Coordinates}  intersection point
        */
        public Coordinate Intersection(Coordinate other, double brngThis, double brngOther)
        {
            // The latitudes, longitudes and the two path bearings are converted to radians. d12 is
            // the angular distance between the two start points, from the same haversine form as
            // DistanceHaversine.
            var phi1 = Latitude * RAD;
            var phi2 = other.Latitude * RAD;
            var lam1 = Longitude * RAD;
            var lam2 = other.Longitude * RAD;
            var brng13 = brngThis * RAD;
            var brng23 = brngOther * RAD;
            var dlam = (other.Longitude - Longitude) * RAD;
            var dphi = (other.Latitude - Latitude) * RAD;
            // Spherical Trig (Haversine)
            var innerd1 = Math.Sin(dphi / 2);
            var innerd2 = Math.Sin(dlam / 2);
            var d12 = 2 * Math.Asin(Math.Sqrt(innerd1 * innerd1 + Math.Cos(phi1) * Math.Cos(phi2) * innerd2 * innerd2));
            // Returns null here, and also when the paths coincide or their crossing is ambiguous,
            // so callers must check for null.
            if (d12 == 0)
            {
                // co-incident points
                return null;
            }
            // Rounding can push either Acos argument just past 1 and give NaN, which is treated as a
            // bearing of zero.
            var brngA = Math.Acos((Math.Sin(phi2) - Math.Sin(phi1) * Math.Cos(d12)) / (Math.Sin(d12) * Math.Cos(phi1)));
            if (double.IsNaN(brngA)) brngA = 0;          // protect against rounding

            var brngB = Math.Acos((Math.Sin(phi1) - Math.Sin(phi2) * Math.Cos(d12)) / (Math.Sin(d12) * Math.Cos(phi2)));
            if (double.IsNaN(brngB)) brngB = 0;          // protect against rounding

            double brng12, brng21;
            // A positive sin(dlam) means the other point lies east within half a turn. In that
            // case brngA is the bearing from this point to the other and brngB is measured the
            // other way. Otherwise both are mirrored through 2π.
            if (Math.Sin(dlam) > 0)
            {
                brng12 = brngA;
                brng21 = 2 * Math.PI - brngB;
            }
            else
            {
                brng12 = 2 * Math.PI - brngA;
                brng21 = brngB;
            }

            // alpha1 and alpha2 are the triangle angles at this point and at the other point,
            // between the base line and each path.
            var alpha1 = (brng13 - brng12 + Math.PI) % (2f * Math.PI) - Math.PI;  // angle 2-1-3
            var alpha2 = (brng21 - brng23 + Math.PI) % (2f * Math.PI) - Math.PI;  // angle 1-2-3

            // Both sines are zero when both paths run along the great circle through the two
            // points, so every point is shared.
            if (Math.Sin(alpha1) == 0 && Math.Sin(alpha2) == 0) return null; // infinite intersections
            // Opposite signs put the two angles on opposite sides of the base line, so the paths
            // do not meet ahead of both points.
            if (Math.Sin(alpha1) * Math.Sin(alpha2) < 0) return null;       // ambiguous intersection

            // alpha3 is the angle at the crossing. d13 is the angular distance from this point to
            // it. phi3 and lam3 then step d13 along brng13 from this point, as TranslateByDegree
            // does.
            var alpha3 = Math.Acos(-Math.Cos(alpha1) * Math.Cos(alpha2) +
                              Math.Sin(alpha1) * Math.Sin(alpha2) * Math.Cos(d12));
            var d13 = Math.Atan2(Math.Sin(d12) * Math.Sin(alpha1) * Math.Sin(alpha2), Math.Cos(alpha2) + Math.Cos(alpha1) * Math.Cos(alpha3));
            var phi3 = Math.Asin(Math.Sin(phi1) * Math.Cos(d13) + Math.Cos(phi1) * Math.Sin(d13) * Math.Cos(brng13));
            var lam3 = Math.Atan2(Math.Sin(brng13) * Math.Sin(d13) * Math.Cos(phi1), Math.Cos(d13) - Math.Sin(phi1) * Math.Sin(phi3));
            var lam = lam1 + lam3;
            // normalise to -180..+180
            lam = (lam + 3 * Math.PI) % (2 * Math.PI) - Math.PI;

            return new Coordinate(lam * DEG, phi3 * DEG);
        }

        /// <summary>
        /// Splits each angle into whole degrees and decimal minutes of its absolute value, plus a
        /// hemisphere flag. Zero counts as north or east. For example, latitude −33.5 gives 33
        /// degrees, 30.0 minutes and north = false.
        /// </summary>
        internal void GetDM(
            out int latDeg, out double latMin, out bool north,
            out int lonDeg, out double lonMin, out bool east)
        {
            // degree and minute parts of lattidute
            north = Latitude >= 0.0;
            var absLat = Math.Abs(Latitude);
            latDeg = (int)Math.Floor(absLat);
            latMin = (absLat - latDeg) * 60.0;

            // degree and minute parts of longitude
            east = Longitude >= 0.0;
            var absLon = Math.Abs(Longitude);
            lonDeg = (int)Math.Floor(absLon);
            lonMin = (absLon - lonDeg) * 60.0;
        }

        /// <summary>
        /// Splits each angle into whole degrees, whole minutes and decimal seconds. For example,
        /// 10.9999999 gives 10°, 59' and 59.99964". That prints as 60.00, so the carry below makes
        /// it 11° 0' 0".
        /// </summary>
        internal void GetDMS(
            out int latDeg, out int latMin, out double latSec, out bool north,
            out int lonDeg, out int lonMin, out double lonSec, out bool east)
        {
            // degree, minute and second parts of lattidute
            north = Latitude >= 0.0;
            var absLat = Math.Abs(Latitude);
            latDeg = (int)Math.Floor(absLat);
            absLat -= latDeg;
            latMin = (int)Math.Floor(absLat * 60.0);
            latSec = (absLat * 60.0 - latMin) * 60.0;
            // Seconds that print as 60.00 carry into the minutes, and 60 minutes into the degrees.
            if (Math.Round(latSec, 2) >= 60.0)
            {
                latSec = 0.0;
                if (++latMin == 60) { latMin = 0; latDeg++; }
            }

            // degree, minute and second parts of longitude
            east = Longitude >= 0.0;
            var absLon = Math.Abs(Longitude);
            lonDeg = (int)Math.Floor(absLon);
            absLon -= lonDeg;
            lonMin = (int)Math.Floor(absLon * 60.0);
            lonSec = (absLon * 60.0 - lonMin) * 60.0;
            if (Math.Round(lonSec, 2) >= 60.0)
            {
                lonSec = 0.0;
                if (++lonMin == 60) { lonMin = 0; lonDeg++; }
            }
        }

        /// <summary>
        /// <para>Supported formatting strings:</para>
        /// <para>  "D" - Decimal degree format: "d.ddddd°".</para>
        /// <para>  "DM" - Degree/minute format: "d°mm.mmmm'".</para>
        /// <para>  "DMS" - Degree/minute/second format: "d°mm'ss.ss\"".</para>
        /// </summary>
        public override string ToString()
        {
            return ToString(null);
        }

        public string ToString(string format)
        {
            return ToString(format, null);
        }

        /// <summary>
        /// A null provider makes AppendFormat use the current culture, which decides the decimal
        /// separator. Latitude and longitude are appended with no separator between them. For
        /// example, in "D" format, latitude 52.5 and longitude −13.4 give "52.50000° N13.40000° W".
        /// </summary>
        public string ToString(string format, IFormatProvider formatProvider)
        {
            // If one is NaN the other should be as well
            if (double.IsNaN(Latitude) || double.IsNaN(Longitude))
            {
                return null;
            }

            var str = new StringBuilder();

            // A null or empty format falls back to "D". ToUpper makes matching case-insensitive,
            // so "dms" selects the DMS layout.
            if (string.IsNullOrEmpty(format)) format = D_FORMAT_NAME;

            switch (format.ToUpper())
            {
                // Here the hemisphere test is strictly greater than zero, so exactly 0 prints as S
                // or W. The DM and DMS cases print N or E for 0, because GetDM and GetDMS use >=.
                case D_FORMAT_NAME:
                    str.AppendFormat(formatProvider, D_FORMAT_STRING,
                        Math.Abs(Latitude), Latitude > 0.0 ? NORTH_FORMAT : SOUTH_FORMAT);
                    str.AppendFormat(formatProvider, D_FORMAT_STRING,
                        Math.Abs(Longitude), Longitude > 0.0 ? EAST_FORMAT : WEST_FORMAT);
                    break;

                case DM_FORMAT_NAME:
                    int dmLatDeg, dmLonDeg;
                    double dmLatMin, dmLonMin;
                    bool dmNorth, dmEast;
                    GetDM(out dmLatDeg, out dmLatMin, out dmNorth, out dmLonDeg, out dmLonMin, out dmEast);
                    str.AppendFormat(formatProvider, DM_FORMAT_STRING, dmLatDeg, dmLatMin, dmNorth ? NORTH_FORMAT : SOUTH_FORMAT);
                    str.AppendFormat(formatProvider, DM_FORMAT_STRING, dmLonDeg, dmLonMin, dmEast ? EAST_FORMAT : WEST_FORMAT);
                    break;

                case DMS_FORMAT_NAME:
                    int dmsLatDeg, dmsLatMin, dmsLonDeg, dmsLonMin;
                    double dmsLatSec, dmsLonSec;
                    bool dmsNorth, dmsEast;
                    GetDMS(out dmsLatDeg, out dmsLatMin, out dmsLatSec, out dmsNorth, out dmsLonDeg, out dmsLonMin, out dmsLonSec, out dmsEast);
                    str.AppendFormat(formatProvider, DMS_FORMAT_STRING, dmsLatDeg, dmsLatMin, dmsLatSec, dmsNorth ? NORTH_FORMAT : SOUTH_FORMAT);
                    str.AppendFormat(formatProvider, DMS_FORMAT_STRING, dmsLonDeg, dmsLonMin, dmsLonSec, dmsEast ? EAST_FORMAT : WEST_FORMAT);
                    break;

                // Any format other than D, DM or DMS throws ArgumentException.
                default:
                    throw new ArgumentException("Coordinate.ToString(): Invalid formatting string.");
            }

            return str.ToString();
        }

        /// <summary>
        /// Same format rules as ToString, but only the latitude half is printed. NaN latitude
        /// returns null.
        /// </summary>
        public string LatitudeToString(string format, IFormatProvider formatProvider)
        {
            if (double.IsNaN(Latitude))
            {
                return null;
            }

            var str = new StringBuilder();

            if (string.IsNullOrEmpty(format)) format = D_FORMAT_NAME;

            switch (format.ToUpper())
            {
                case D_FORMAT_NAME:
                    str.AppendFormat(formatProvider, D_FORMAT_STRING,
                        Math.Abs(Latitude), Latitude > 0.0 ? NORTH_FORMAT : SOUTH_FORMAT);
                    break;

                case DM_FORMAT_NAME:
                    int dmLatDeg, dmLonDeg;
                    double dmLatMin, dmLonMin;
                    bool dmNorth, dmEast;
                    // GetDM fills both halves, and only the latitude outputs are used.
                    GetDM(out dmLatDeg, out dmLatMin, out dmNorth, out dmLonDeg, out dmLonMin, out dmEast);
                    str.AppendFormat(formatProvider, DM_FORMAT_STRING, dmLatDeg, dmLatMin, dmNorth ? NORTH_FORMAT : SOUTH_FORMAT);
                    break;

                case DMS_FORMAT_NAME:
                    int dmsLatDeg, dmsLatMin, dmsLonDeg, dmsLonMin;
                    double dmsLatSec, dmsLonSec;
                    bool dmsNorth, dmsEast;
                    GetDMS(out dmsLatDeg, out dmsLatMin, out dmsLatSec, out dmsNorth, out dmsLonDeg, out dmsLonMin, out dmsLonSec, out dmsEast);
                    str.AppendFormat(formatProvider, DMS_FORMAT_STRING, dmsLatDeg, dmsLatMin, dmsLatSec, dmsNorth ? NORTH_FORMAT : SOUTH_FORMAT);
                    break;

                default:
                    throw new ArgumentException("Coordinate.ToString(): Invalid formatting string.");
            }

            return str.ToString();
        }

        /// <summary>
        /// Same format rules as ToString, but only the longitude half is printed. NaN longitude
        /// returns null, whatever the latitude is.
        /// </summary>
        public string LongitudeToString(string format, IFormatProvider formatProvider)
        {
            if (double.IsNaN(Longitude))
            {
                return null;
            }

            var str = new StringBuilder();

            if (string.IsNullOrEmpty(format)) format = D_FORMAT_NAME;

            switch (format.ToUpper())
            {
                case D_FORMAT_NAME:
                    str.AppendFormat(formatProvider, D_FORMAT_STRING,
                        Math.Abs(Longitude), Longitude > 0.0 ? EAST_FORMAT : WEST_FORMAT);
                    break;

                case DM_FORMAT_NAME:
                    int dmLatDeg, dmLonDeg;
                    double dmLatMin, dmLonMin;
                    bool dmNorth, dmEast;
                    // Only the longitude outputs of GetDM are formatted, and the latitude ones are
                    // discarded.
                    GetDM(out dmLatDeg, out dmLatMin, out dmNorth, out dmLonDeg, out dmLonMin, out dmEast);
                    str.AppendFormat(formatProvider, DM_FORMAT_STRING, dmLonDeg, dmLonMin, dmEast ? EAST_FORMAT : WEST_FORMAT);
                    break;

                case DMS_FORMAT_NAME:
                    int dmsLatDeg, dmsLatMin, dmsLonDeg, dmsLonMin;
                    double dmsLatSec, dmsLonSec;
                    bool dmsNorth, dmsEast;
                    // As with GetDM, only the longitude outputs of GetDMS are formatted, including
                    // its carry of 60.00 seconds into minutes and degrees.
                    GetDMS(out dmsLatDeg, out dmsLatMin, out dmsLatSec, out dmsNorth, out dmsLonDeg, out dmsLonMin, out dmsLonSec, out dmsEast);
                    str.AppendFormat(formatProvider, DMS_FORMAT_STRING, dmsLonDeg, dmsLonMin, dmsLonSec, dmsEast ? EAST_FORMAT : WEST_FORMAT);
                    break;

                default:
                    throw new ArgumentException("Coordinate.ToString(): Invalid formatting string.");
            }

            return str.ToString();
        }
    }
}
