using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using GisCore;
using GisCore.StateEvents;
using GnssTool.NMEA;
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

        /// <summary>The host's event manager: keeps what the plug-in raises.</summary>
        private class EventLog : IPluginEventManager
        {
            public readonly List<PluginEvent> Raised = new List<PluginEvent>();

            public void RegisterEvent(SinglePlugin plugin, string name) { }

            public void RaiseEvent(IPluginInfo sender, PluginEvent e) { lock (Raised) Raised.Add(e); }

            public void ReleaseEventHandler(SinglePlugin plugin) { }
        }

        /// <summary>
        /// GpsPlugin with the fields that Stop and the caster's handlers use, filled as its field
        /// initializers, MEF and OnImportsSatisfied fill them. Its constructor can't run here: it
        /// stores the settings object's field, and that type builds a WPF control.
        /// </summary>
        private static GpsPlugin Plugin(EventLog events, NmeaCasterNPC caster)
        {
            var plugin = (GpsPlugin)RuntimeHelpers.GetUninitializedObject(typeof(GpsPlugin));
            Action<string, object> set = (name, value) => typeof(GpsPlugin).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(plugin, value);
            set("PUBLISHED_MESSAGES", new[] { "gps:nmea", "gps:position", "gps:status", "gps:time", "gps:vdm", "gps:vdo", "Notification", "gps:timeout", "gps:error" });
            set("_locker", new object());
            set("_positionStack", Activator.CreateInstance(typeof(GpsPlugin).GetNestedType("PositionStack", BindingFlags.NonPublic), true));
            set("_eventManager", events);
            set("_caster", caster);
            caster.ParsedSentence += (NmeaEventHandler<Sentence>)Delegate.CreateDelegate(typeof(NmeaEventHandler<Sentence>), plugin, "caster_ParsedSentence");
            return plugin;
        }

        [Fact]
        public void StopEventEndsNavigation()
        {
            var plugin = Plugin(new EventLog(), new NmeaCasterNPC());
            var started = typeof(GpsPlugin).GetField("_isNavisStarted", BindingFlags.NonPublic | BindingFlags.Instance);
            started.SetValue(plugin, true); // as the "start" event leaves it

            plugin.NotifyEvent(null, new PluginEvent("stop"));

            // Settings updates restart the sources only while navigation is started.
            Assert.False((bool)started.GetValue(plugin));
        }

        [Theory]
        [InlineData("1.5,0.9", 3, Quality.Received)]
        [InlineData("2.5,1.3", 3, Quality.No)]
        [InlineData("4.0,3.5", 3, Quality.Bad)]
        [InlineData("4.0,3.5", 4, Quality.Gps)]
        public void GsaQualityFollowsTheDops(string pdopHdop, int fixMode, Quality quality)
        {
            var events = new EventLog();
            var caster = new NmeaCasterNPC();
            Plugin(events, caster);
            var source = new VirtualSourceHandlerNPC("GNSS");
            source.Start();
            caster.AddSource(source);

            source.Read(Encoding.ASCII.GetBytes("$GPGSA,A," + fixMode + ",04,05,,09,12,,,24,,,,," + pdopHdop + ",2.1\r\n"));

            var status = events.Raised.Single(e => e.Name == "gps:status");
            Assert.Equal(quality, status.Data["quality"]);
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
