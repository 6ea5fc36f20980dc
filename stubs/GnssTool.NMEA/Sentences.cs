// Working replacement for the GnssTool.NMEA library: NMEA 0183 sentences and their checksum.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GnssTool.NMEA.Utils
{
    public static class NmeaChecksum
    {
        /// <summary>The XOR of the characters between the leading $ or ! and the *.</summary>
        public static byte Compute(string sentence)
        {
            int end = sentence.IndexOf('*');
            if (end < 0) end = sentence.Length;
            byte sum = 0;
            for (int i = 1; i < end; i++) sum ^= (byte)sentence[i];
            return sum;
        }

        /// <summary>True for a $ or ! sentence that ends with a matching *hh checksum.</summary>
        public static bool IsValid(string sentence)
        {
            int star = sentence.IndexOf('*');
            byte given;
            return sentence.Length > 0 && (sentence[0] == '$' || sentence[0] == '!')
                && star > 0 && star + 3 == sentence.Length
                && byte.TryParse(sentence.Substring(star + 1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out given)
                && given == Compute(sentence);
        }
    }
}

namespace GnssTool.NMEA.Sentences
{
    public interface IApprovedSentenceFields
    {
        string Talker { get; }

        /// <summary>The sentence type, such as "RMC".</summary>
        string Formatter { get; }
    }

    /// <summary>One sentence as received, without its line end.</summary>
    public class Sentence
    {
        private static readonly HashSet<string> Talkers = new HashSet<string>
        {
            "AB", "AD", "AG", "AI", "AN", "AP", "AR", "AS", "AT", "AX", "BD", "BN", "CA", "CD", "CR", "CS", "CT", "CV", "CX",
            "DE", "DF", "EC", "EI", "EP", "ER", "GA", "GB", "GI", "GL", "GN", "GP", "GQ", "HC", "HE", "HN", "II", "IN", "LC",
            "NL", "QZ", "RA", "SD", "SN", "SS", "TI", "TR", "UP", "VD", "VM", "VR", "VW", "WI", "YX", "ZA", "ZC", "ZQ", "ZV"
        };

        public Sentence(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }

        public override string ToString()
        {
            return Text;
        }

        /// <summary>
        /// A $ or ! sentence with a standard talker and a three-letter type becomes a
        /// ParametricSentence; anything else a plain Sentence.
        /// </summary>
        public static Sentence Parse(string text)
        {
            if (text.Length > 6 && (text[0] == '$' || text[0] == '!'))
            {
                int star = text.IndexOf('*');
                var parts = text.Substring(1, (star < 0 ? text.Length : star) - 1).Split(',');
                var address = parts[0];
                if (address.Length == 5 && Talkers.Contains(address.Substring(0, 2)) && address.Skip(2).All(char.IsUpper))
                    return new ParametricSentence(text, address.Substring(0, 2), address.Substring(2), parts.Skip(1).ToArray());
            }
            return new Sentence(text);
        }
    }

    public class ParametricSentence : Sentence, IApprovedSentenceFields
    {
        public ParametricSentence(string text, string talker, string formatter, string[] fields) : base(text)
        {
            Talker = talker;
            Formatter = formatter;
            Fields = fields;
        }

        public string Talker { get; private set; }

        public string Formatter { get; private set; }

        /// <summary>The fields after the address, without the checksum.</summary>
        public string[] Fields { get; private set; }
    }

    /// <summary>The parts of one multi-part message (AIS VDM or VDO), in order.</summary>
    public class EncapsulationGroup : Sentence, IApprovedSentenceFields
    {
        public EncapsulationGroup(IList<ParametricSentence> parts)
            : base(string.Join("\r\n", parts.Select(p => p.Text)))
        {
            Parts = parts.ToArray();
        }

        public ParametricSentence[] Parts { get; private set; }

        public string Talker { get { return Parts[0].Talker; } }

        public string Formatter { get { return Parts[0].Formatter; } }
    }
}
