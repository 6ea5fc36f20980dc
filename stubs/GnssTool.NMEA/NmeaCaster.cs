// Working replacement for the GnssTool.NMEA library: joins the bytes of its sources into
// sentences, checks them and raises them parsed.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using GnssTool.NMEA.Sentences;
using GnssTool.NMEA.Utils;

namespace GnssTool.NMEA
{
    public class NmeaCaster
    {
        private class SourceState
        {
            public readonly StringBuilder Line = new StringBuilder();
            public List<ParametricSentence> Group;
            public DateTime LastData = DateTime.Now;
            public bool TimedOut;
        }

        private readonly ConcurrentDictionary<SourceHandler, SourceState> _states = new ConcurrentDictionary<SourceHandler, SourceState>();
        private readonly Timer _timeoutTimer;
        private readonly List<SourceHandler> _sources = new List<SourceHandler>();

        public NmeaCaster()
        {
            TimeoutInterval = 5;
            _timeoutTimer = new Timer(CheckTimeouts, null, 500, 500);
        }

        public NmeaCaster(SourceHandler[] sources) : this()
        {
            foreach (var source in sources) AddSource(source);
        }

        /// <summary>A copy of the source list, taken under its lock.</summary>
        public List<SourceHandler> Sources
        {
            get { lock (_sources) return new List<SourceHandler>(_sources); }
        }

        /// <summary>When set, a sentence whose *hh checksum is missing or wrong is dropped.</summary>
        public bool IsChecksumEnabled { get; set; }

        /// <summary>Seconds without data after which a running source times out.</summary>
        public int TimeoutInterval { get; set; }

        public event NmeaEventHandler<byte[]> Raw;
        public event NmeaEventHandler<string> CorrectSentence;
        public event NmeaEventHandler<Sentence> ParsedSentence;
        public event NmeaEventHandler<bool> Timeout;

        public virtual void AddSource(SourceHandler source)
        {
            lock (_sources)
            {
                if (_sources.Contains(source)) return;
                _states[source] = new SourceState();
                source.Received += Source_Received;
                _sources.Add(source);
            }
        }

        public virtual void RemoveSource(SourceHandler source)
        {
            lock (_sources)
            {
                if (source == null) return;
                source.Received -= Source_Received;
                _sources.Remove(source);
                SourceState state;
                _states.TryRemove(source, out state);
            }
        }

        public virtual void RemoveSource(string id)
        {
            lock (_sources)
            {
                foreach (var source in _sources.Where(s => s.Name == id).ToArray()) RemoveSource(source);
            }
        }

        public virtual void ClearSources()
        {
            lock (_sources)
            {
                foreach (var source in _sources.ToArray()) RemoveSource(source);
            }
        }

        private void Source_Received(SourceHandler source, byte[] data)
        {
            SourceState state;
            if (!_states.TryGetValue(source, out state)) return;

            var raw = Raw;
            if (raw != null) raw(source, data);

            lock (state)
            {
                state.LastData = DateTime.Now;
                if (state.TimedOut)
                {
                    state.TimedOut = false;
                    RaiseTimeout(source, false);
                }

                foreach (char c in Encoding.ASCII.GetString(data))
                {
                    if (c == '\n')
                    {
                        var line = state.Line.ToString();
                        state.Line.Clear();
                        ProcessLine(source, state, line);
                    }
                    else
                    {
                        state.Line.Append(c);
                    }
                }
            }
        }

        private void ProcessLine(SourceHandler source, SourceState state, string line)
        {
            int start = line.IndexOfAny(new[] { '$', '!' });
            if (start < 0) return;
            line = line.Substring(start).Trim();
            if (IsChecksumEnabled && !NmeaChecksum.IsValid(line)) return;

            var correct = CorrectSentence;
            if (correct != null) correct(source, line + "\r\n");

            var sentence = Sentence.Parse(line);
            var ps = sentence as ParametricSentence;
            if (ps != null && (ps.Formatter == "VDM" || ps.Formatter == "VDO"))
            {
                sentence = AddToGroup(state, ps);
                if (sentence == null) return;
            }

            var parsed = ParsedSentence;
            if (parsed != null) parsed(source, sentence);
        }

        /// <summary>
        /// Collects the parts of a multi-part AIS message; returns the group once its last part has
        /// come, and null before. A part out of order drops the parts gathered so far.
        /// </summary>
        private static EncapsulationGroup AddToGroup(SourceState state, ParametricSentence part)
        {
            int total, number;
            if (part.Fields.Length < 2 || !int.TryParse(part.Fields[0], out total) || !int.TryParse(part.Fields[1], out number)) return null;

            if (number == 1) state.Group = new List<ParametricSentence>();
            if (state.Group == null || state.Group.Count != number - 1
                || (number > 1 && (state.Group[0].Fields.ElementAtOrDefault(2) != part.Fields.ElementAtOrDefault(2) || state.Group[0].Formatter != part.Formatter)))
            {
                state.Group = null;
                return null;
            }

            state.Group.Add(part);
            if (number < total) return null;

            var group = new EncapsulationGroup(state.Group);
            state.Group = null;
            return group;
        }

        private void CheckTimeouts(object unused)
        {
            foreach (var pair in _states)
            {
                var state = pair.Value;
                lock (state)
                {
                    if (!pair.Key.IsRunning)
                    {
                        state.LastData = DateTime.Now;
                    }
                    else if (!state.TimedOut && (DateTime.Now - state.LastData).TotalSeconds >= TimeoutInterval)
                    {
                        state.TimedOut = true;
                        RaiseTimeout(pair.Key, true);
                    }
                }
            }
        }

        private void RaiseTimeout(SourceHandler source, bool timedOut)
        {
            var handler = Timeout;
            if (handler != null) handler(source, timedOut);
        }
    }
}
