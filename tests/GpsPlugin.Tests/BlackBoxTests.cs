/*
 * Tests the black-box recorder and its replay source from the outside. Data goes in through
 * Record, which sleeps after each call. It comes back out through ZipText, which reads the single
 * archive entry, or as raw file text. Sources then reduces it to "source:payload" strings using
 * BlackBoxRecord.Parse, so the assertions compare only source and payload. Tests that set storage
 * folders give each one a fresh folder under the temp path. The start-up test uses the recorder's
 * default temporary folder, and the replay test builds its input with BlackBoxRecord.ToString and
 * watches the caster's CorrectSentence event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Ionic.Zip;
using Xunit;

namespace GpsPlugin.Tests
{
    public class BlackBoxTests
    {
        /// <summary>
        /// The folder is named by a new GUID, so each call returns an empty folder no other test
        /// writes to.
        /// </summary>
        private static string TempDir()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        /// <summary>
        /// Empty pieces, such as the one after a final newline, are skipped. For example, a GNSS
        /// record whose data is "$GPGGA" becomes "GNSS:$GPGGA".
        /// </summary>
        private static string[] Sources(string recording)
        {
            return recording.Split('\n').Where(l => l.Length > 0)
                .Select(l => { var r = BlackBoxRecord.Parse(l); return r.Source + ":" + Encoding.ASCII.GetString(r.Data); }).ToArray();
        }

        /// <summary>
        /// LINQ Single throws unless the archive has exactly one entry, so every caller also
        /// asserts the zip holds one file.
        /// </summary>
        private static string ZipText(string path)
        {
            using (var zip = new ZipFile(path))
            using (var text = new MemoryStream())
            {
                zip.Single().Extract(text);
                return Encoding.UTF8.GetString(text.ToArray());
            }
        }

        private static void Record(BlackBoxRecorder recorder, string source, string data)
        {
            recorder.Record(source, Encoding.ASCII.GetBytes(data));
            Thread.Sleep(300); // the writer takes it from its queue
        }

        [Fact]
        public void RestartRotatesTheRecordingIntoFullName0()
        {
            using (var recorder = new BlackBoxRecorder { Writeback = 0 })
            {
                recorder.TemporaryStorage = TempDir();
                Record(recorder, "GNSS", "$GPGGA");
                Record(recorder, "AIS", "!AIVDM");
                recorder.Restart();

                Assert.Equal(new[] { "GNSS:$GPGGA", "AIS:!AIVDM" }, Sources(ZipText(recorder.FullName0)));
            }
        }

        [Fact]
        public void StartUpKeepsThePreviousRunInFullName0()
        {
            // Two runs in a row, each creating its recorder as GpsPlugin.OnImportsSatisfied does,
            // on the default temporary folder.
            using (var first = new BlackBoxRecorder { Writeback = 0 })
                Record(first, "GNSS", "first run");
            // The second recorder is only created after the first is disposed, so FullName0 must
            // already hold the first run when the second one starts.
            using (var second = new BlackBoxRecorder { Writeback = 0 })
                Assert.Equal(new[] { "GNSS:first run" }, Sources(ZipText(second.FullName0)));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void BackupHoldsBothLoops(bool zip)
        {
            using (var recorder = new BlackBoxRecorder { Writeback = 0, Target = zip ? BlackBoxRecorder.OutputType.Zip : BlackBoxRecorder.OutputType.Raw })
            {
                recorder.TemporaryStorage = TempDir();
                recorder.PermanentStorage = TempDir();
                Record(recorder, "GNSS", "first loop");
                recorder.Restart();
                Record(recorder, "GNSS", "second loop");

                // Backup is expected to write into PermanentStorage and to join the rotated first
                // loop and the live second loop, in that order.
                var backup = recorder.Backup();

                Assert.Equal(recorder.PermanentStorage, Path.GetDirectoryName(backup));
                // A Zip target is read as a one-entry archive, and a Raw target as plain text.
                var text = zip ? ZipText(backup) : File.ReadAllText(backup);
                Assert.Equal(new[] { "GNSS:first loop", "GNSS:second loop" }, Sources(text));
            }
        }

        [Fact]
        public void ReplayFeedsTheCasterPausesAndStops()
        {
            var file = Path.Combine(TempDir(), "recording.raw");
            var start = DateTime.Now;
            // The records are stamped 100 ms apart starting from now, and each payload ends in
            // \r\n.
            File.WriteAllText(file, string.Concat(new[] { "$GPGGA,1*00", "$GPGGA,2*00", "$GPGGA,3*00" }
                .Select((s, i) => new BlackBoxRecord(start.AddMilliseconds(100 * i), "GNSS", false, Encoding.ASCII.GetBytes(s + "\r\n")).ToString())));
            var sentences = new List<string>();
            var caster = new NmeaCasterNPC();
            // Each entry is the source name plus the trimmed text; the caster passes the line with
            // \r\n appended. The lock is there because the handler runs on the source's thread
            // while the test thread reads the list.
            caster.CorrectSentence += (s, e) => { lock (sentences) sentences.Add(s.Name + " " + e.Trim()); };
            Func<int> count = () => { lock (sentences) return sentences.Count; };

            // As NmeaSourceManagerWindow joins them, with the caster given. The FileName setter also
            // writes into the settings object, which builds a WPF control: the file is stored as
            // the base setter stores it.
            var replay = new BlackBoxSourceHandlerNPC(caster);
            typeof(BlackBoxSourceHandler).GetField("_fileName", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(replay, file);
            replay.Start();
            SourceTests.WaitUntil(() => count() >= 3);
            // The replay source is expected to name itself BlackBox- followed by the recorded
            // source.
            Assert.Equal(new[] { "BlackBox-GNSS $GPGGA,1*00", "BlackBox-GNSS $GPGGA,2*00", "BlackBox-GNSS $GPGGA,3*00" }, sentences.Take(3));

            // The first 300 ms let any delivery already under way finish. After that, the 500 ms
            // wait must add no sentence.
            replay.Pause();
            Thread.Sleep(300);
            int paused = count();
            Thread.Sleep(500);
            Assert.Equal(paused, count());

            // Start after Pause must resume delivery. Stop must then halt it and detach the
            // source, leaving caster.Sources empty.
            replay.Start();
            SourceTests.WaitUntil(() => count() > paused);
            replay.Stop();
            int stopped = count();
            Thread.Sleep(400);
            Assert.Equal(stopped, count());
            Assert.True(replay.IsStoped);
            Assert.Empty(caster.Sources);
        }
    }
}
