using System.Globalization;
using Xunit;

namespace GpsPlugin.Tests
{
    public class CoordinateTests
    {
        [Fact]
        public void DistanceBearingTranslationAndText()
        {
            var origin = new Coordinate(0, 0);
            // One degree of arc is 60 nautical miles of 1852 m.
            Assert.Equal(111120.0, origin.Distance(new Coordinate(1, 0)), 6);
            Assert.Equal(90.0, origin.Bearing(new Coordinate(1, 0)), 9);
            Assert.Equal(270.0, origin.Bearing(new Coordinate(-1, 0)), 9);
            Assert.Equal(0.0, origin.Bearing(new Coordinate(0, 1)), 9);

            // 6371 km * pi / 180 is one degree of arc: due north from the equator gives 1° N.
            var north = origin.TranslateByDegree(6371000.0 * System.Math.PI / 180.0, 0);
            Assert.Equal(1.0, north.Latitude, 9);
            Assert.Equal(0.0, north.Longitude, 9);

            var c = new Coordinate(14.5, 50.25);
            Assert.Equal("50.25000° N14.50000° E", c.ToString("D", CultureInfo.InvariantCulture));
            Assert.Equal("50° 15.0000' N14° 30.0000' E", c.ToString("dm", CultureInfo.InvariantCulture));
            Assert.Equal("50° 15' 09.00\" N14° 30' 00.00\" W", new Coordinate(-14.5, 50.2525).ToString("DMS", CultureInfo.InvariantCulture));
        }

        [Fact]
        public void CrossTrackDistanceAndIntersection()
        {
            // 1° north of an eastbound path along the equator: one degree of arc, on the left.
            var crossTrack = new Coordinate(0.5, 1).CrossTrackDistance(new Coordinate(0, 0), new Coordinate(1, 0));
            Assert.Equal(-6371000.0 * System.Math.PI / 180.0, crossTrack, 3);

            // East along the equator from 1° W and north along the meridian from 1° S meet at 0, 0.
            var crossing = new Coordinate(-1, 0).Intersection(new Coordinate(0, -1), 90, 0);
            Assert.Equal(0.0, crossing.Latitude, 9);
            Assert.Equal(0.0, crossing.Longitude, 9);
            Assert.Null(new Coordinate(1, 1).Intersection(new Coordinate(1, 1), 0, 90));
        }
    }
}
