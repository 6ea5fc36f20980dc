using System;
using System.Collections;
using System.Reflection;
using GnssTool.NMEA.Formatters;
using GnssTool.NMEA.Sentences;
using Xunit;

namespace GpsPlugin.Tests
{
    public class PluginTests
    {
        [Fact]
        public void LocationSensorWithoutSensorStops()
        {
            var source = new LocationSensorsSource(new LocationSensorSourceConfig { LocationSensorInitTimeout = 1 });
            bool stoped = false;
            source.Stoped += (s, e) => stoped = true;

            source.Start();

            Assert.True(stoped);
            Assert.False(source.IsStarted);
            Assert.False(source.IsFix);
        }

        /// <summary>
        /// GpsPlugin's position stack, reached through reflection: the plugin can't be composed
        /// here, since its settings object builds a WPF control.
        /// </summary>
        private class PositionStack
        {
            private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            private readonly object _stack = Activator.CreateInstance(typeof(GpsPlugin).GetNestedType("PositionStack", BindingFlags.NonPublic), true);

            /// <summary>Parses the sentence and adds it through its formatter, as caster_ParsedSentence does.</summary>
            public void Add(string line)
            {
                var sentence = (ParametricSentence)Sentence.Parse(line);
                object formatter = sentence.Formatter == "RMC" ? new RMCFormatter(sentence) : (object)new GGAFormatter(sentence);
                _stack.GetType().GetMethod("Add", new[] { formatter.GetType() }).Invoke(_stack, new[] { formatter });
            }

            public T Get<T>(string property)
            {
                return (T)_stack.GetType().GetProperty(property, Any).GetValue(_stack);
            }

            public int Count { get { return ((ICollection)_stack.GetType().GetField("_queue", Any).GetValue(_stack)).Count; } }

            public void AgeLast(double seconds)
            {
                var last = Get<object>("Last");
                last.GetType().GetProperty("SystemTime").SetValue(last, DateTime.Now.AddSeconds(-seconds));
            }
        }

        [Fact]
        public void PositionStackRules()
        {
            var stack = new PositionStack();
            stack.Add("$GPRMC,000001,A,4807.038,N,01131.000,E,022.4,084.4,230394,003.1,W*66");
            stack.Add("$GPGGA,000001,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,*4B");
            // One time of day merges into one position, which has the GGA's altitude.
            Assert.Equal(1, stack.Count);
            Assert.True(stack.Get<bool>("HasFix"));
            Assert.Equal(545.4, stack.Get<double>("Altitude"));

            // A Void RMC and a GGA of bad quality are not counted.
            stack.Add("$GPRMC,000002,V,4807.038,N,01131.000,E,,,230394,,*05");
            stack.Add("$GPGGA,000002,4807.038,N,01131.000,E,0,00,,,M,,M,,*5D");
            Assert.Equal(1, stack.Count);

            // 0.01' north in 2 s: the averages before and after are 0.005' (9.26 m) and 1 s apart.
            stack.Add("$GPRMC,000003,A,4807.048,N,01131.000,E,,,230394,,*14");
            Assert.Equal(2, stack.Count);
            Assert.Equal(9.26 * 1.943844, stack.Get<double>("Speed"), 6);
            Assert.Equal(0.0, stack.Get<double>("Course"), 6);

            // A fix lasts 3 seconds by the local clock.
            stack.AgeLast(2.9);
            Assert.True(stack.Get<bool>("HasFix"));
            stack.AgeLast(3.1);
            Assert.False(stack.Get<bool>("HasFix"));
            Assert.True(double.IsNaN(stack.Get<double>("Speed")));
        }
    }
}
