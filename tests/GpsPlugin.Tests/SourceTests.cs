/*
 * Tests that the NMEA sources (file replay, virtual, serial) feed an NmeaCasterNPC and that the
 * start, pause and stop commands track a source's state. Each test wires caster events to lists
 * behind a lock, since those handlers run while the test thread polls. It then starts the source,
 * adds it to the caster in that order, waits with WaitUntil and compares the collected output. The
 * serial test opens a libc pseudo-terminal, so it needs a Unix-like host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using GnssTool.NMEA;
using GnssTool.NMEA.Sentences;
using Xunit;

namespace GpsPlugin.Tests
{
    public class SourceTests
    {
        internal static string TempFile(params string[] lines)
        {
            // A Guid name keeps parallel tests from sharing a replay file.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".nmea");
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>
        /// Polls every 20 ms until the condition holds or the deadline passes. It then asserts once
        /// more, so a timeout fails the test instead of returning quietly.
        /// </summary>
        internal static void WaitUntil(Func<bool> condition, int milliseconds = 5000)
        {
            var end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition() && DateTime.Now < end) Thread.Sleep(20);
            Assert.True(condition());
        }

        [Fact]
        public void NmeaFileReplayGivesCheckedSentencesInOrder()
        {
            // The expected list below has no ZDA entry, so this test requires that line to raise
            // neither event.
            var file = TempFile(
                "$GPRMC,123519,A,4807.038,N,01131.000,E,022.4,084.4,230394,003.1,W*6A",
                "$GPGGA,123519,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,*47",
                "$GPZDA,201530.00,04,07,2002,00,00*61",
                "$GPGSA,A,3,04,05,,09,12,,,24,,,,,2.5,1.3,2.1*39",
                "!AIVDM,2,1,3,B,55P5TL01VIaAL@7WKO@mBplU@<PDhh000000001S;AJ::4A80?4i@E53,0*3E",
                "!AIVDM,2,2,3,B,1@0000000000000,2*55");
            var events = new List<string>();
            var caster = new NmeaCasterNPC { IsChecksumEnabled = true };
            caster.CorrectSentence += (s, e) => { lock (events) events.Add("C " + s.Name + " " + e); };
            // The two AIVDM parts each raise a C event but only one P event, for their
            // EncapsulationGroup of 2 parts. That gives C,P three times, then C,C,P: nine events
            // in all.
            caster.ParsedSentence += (s, e) => { lock (events) events.Add("P " + ((IApprovedSentenceFields)e).Formatter + (e is EncapsulationGroup ? " group of " + ((EncapsulationGroup)e).Parts.Length : "")); };

            // As GpsPlugin.CreateSource joins them: started, then added to the caster.
            var source = new FileSourceHandlerNPC("GNSS", file, 200, 3);
            var progress = new List<double>();
            source.PropertyChanged += (s, e) => { if (e.PropertyName == "Progress") lock (progress) progress.Add(source.Progress); };
            source.Start();
            caster.AddSource(source);
            // Waits for at least nine events rather than exactly nine, then checks only the first
            // nine.
            WaitUntil(() => { lock (events) return events.Count >= 9; });
            source.Stop();

            Assert.Equal(new[]
            {
                "C GNSS $GPRMC,123519,A,4807.038,N,01131.000,E,022.4,084.4,230394,003.1,W*6A\r\n", "P RMC",
                "C GNSS $GPGGA,123519,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,*47\r\n", "P GGA",
                "C GNSS $GPGSA,A,3,04,05,,09,12,,,24,,,,,2.5,1.3,2.1*39\r\n", "P GSA",
                "C GNSS !AIVDM,2,1,3,B,55P5TL01VIaAL@7WKO@mBplU@<PDhh000000001S;AJ::4A80?4i@E53,0*3E\r\n",
                "C GNSS !AIVDM,2,2,3,B,1@0000000000000,2*55\r\n", "P VDM group of 2",
            }, events.Take(9));
            // Only the first three Progress notifications are checked, and they must be 0, 0.5 and
            // 1.0 in that order.
            Assert.Equal(new[] { 0, 0.5, 1.0 }, progress.Take(3));
        }

        [Fact]
        public void CommandsFollowTheSourceState()
        {
            var start = new StartCommand();
            var pause = new PauseCommand();
            var stop = new StopCommand();
            var source = new VirtualSourceHandlerNPC("Virtual");
            // Builds a code from the enabled commands: S for start, P for pause, T for stop.
            Func<string> enabled = () => (start.CanExecute(source) ? "S" : "") + (pause.CanExecute(source) ? "P" : "") + (stop.CanExecute(source) ? "T" : "");

            Assert.Equal("S", enabled());
            start.Execute(source);
            Assert.True(source.IsRunning);
            Assert.Equal("PT", enabled());
            pause.Execute(source);
            Assert.True(source.IsPaused);
            // While paused all three are enabled, and pausing again resumes, as the next assert
            // shows.
            Assert.Equal("SPT", enabled());
            pause.Execute(source);
            Assert.True(source.IsRunning);
            // Pauses once more so that the following start is shown to resume a paused source.
            pause.Execute(source);
            start.Execute(source);
            Assert.True(source.IsRunning);
            stop.Execute(source);
            Assert.True(source.IsStoped);
            Assert.Equal("S", enabled());
            // Commands accept only source objects, so a string or null disables all three.
            Assert.False(start.CanExecute("not a source") || pause.CanExecute(null) || stop.CanExecute(null));
        }
    
        [Fact]
        public void SilentSourceTimesOutAndRecovers()
        {
            var timeouts = new List<bool>();
            var caster = new NmeaCasterNPC { TimeoutInterval = 1 };
            caster.Timeout += (s, e) => { lock (timeouts) timeouts.Add(e); };
            var source = new VirtualSourceHandlerNPC("GNSS");
            source.Start();
            caster.AddSource(source);
            WaitUntil(() => { lock (timeouts) return timeouts.Count == 1; });
            // No wait follows, so the test counts on the recovery event, false, being raised
            // before Read returns. The expected list is one timeout, true, then that recovery.
            source.Read(System.Text.Encoding.ASCII.GetBytes("$GPGSA,A,3,04,05,,09,12,,,24,,,,,2.5,1.3,2.1*39\r\n"));
            Assert.Equal(new[] { true, false }, timeouts);
        }

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);

        [Fact]
        public void SerialSourceReadsTheReceiver()
        {
            // A pseudo-terminal stands for the receiver: what is written to its master side comes
            // out of the serial port named by its slave side.
            int master = posix_openpt(2 /* O_RDWR */);
            // grantpt and unlockpt must both succeed before the slave side named by ptsname can be
            // opened as a port.
            Assert.True(master >= 0 && grantpt(master) == 0 && unlockpt(master) == 0);
            var port = Marshal.PtrToStringAnsi(ptsname(master));
            // The stream owns the master descriptor and closes it when disposed. Its buffer size
            // of 1 sends writes almost at once.
            using (var receiver = new FileStream(new SafeFileHandle((IntPtr)master, true), FileAccess.ReadWrite, 1))
            {
                var sentences = new List<string>();
                var caster = new NmeaCasterNPC { IsChecksumEnabled = true };
                caster.CorrectSentence += (s, e) => { lock (sentences) sentences.Add(s.Name + " " + e); };
                var source = new SerialSourceHandlerNPC("AIS", new SerialSourceConfig { Port = port, BaudRate = 38400 });
                source.Start();
                caster.AddSource(source);

                var bytes = System.Text.Encoding.ASCII.GetBytes("!AIVDM,2,2,3,B,1@0000000000000,2*55\r\n");
                receiver.Write(bytes, 0, bytes.Length);
                // Flush pushes the bytes to the terminal before waiting for the caster to see
                // them.
                receiver.Flush();
                WaitUntil(() => { lock (sentences) return sentences.Count == 1; });
                // The source is disposed before the assert, so its port is closed even if the
                // check fails.
                source.Dispose();
                Assert.Equal("AIS !AIVDM,2,2,3,B,1@0000000000000,2*55\r\n", sentences[0]);
            }
        }
    }
}
