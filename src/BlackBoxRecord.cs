/*
 * Holds one captured chunk of bytes with its capture time, source name and direction, and converts
 * it to and from one comma-separated text line. The line holds the round-trip time, the source,
 * the direction flag and the Base64 data.
 */
using System;
using System.Globalization;
using System.Text;

namespace GpsPlugin
{
    internal class BlackBoxRecord
    {
        protected const string DATE_TIME_FORMAT = "o";
        protected const char FIELDS_DELIMITER = ',';

        public DateTime Time { get; private set; }
        public string Source { get; private set; }
        public byte[] Data { get; private set; }
        public bool IsOutput { get; private set; }

        /// <summary>
        /// Stamps the record with local time and marks it as input, since IsOutput is false.
        /// </summary>
        public BlackBoxRecord(string source, byte[] data) : this(DateTime.Now, source, false, data) { }

        public BlackBoxRecord(DateTime time, string source, bool isOutput, byte[] data)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (data == null) throw new ArgumentNullException("data");

            Time = time;
            Source = source;
            IsOutput = isOutput;
            Data = data;
        }

        /// <summary>
        /// Splits on every comma, so only a record whose source holds no comma reads back into the
        /// right fields. The newline that ToString appends stays in the Base64 field, and
        /// Convert.FromBase64String skips white space.
        /// </summary>
        public static BlackBoxRecord Parse(string record)
        {
            var fields = record.Split(new char[] { FIELDS_DELIMITER });
            return new BlackBoxRecord(DateTime.ParseExact(fields[0], DATE_TIME_FORMAT, CultureInfo.InvariantCulture), fields[1], Convert.ToBoolean(fields[2]), Convert.FromBase64String(fields[3]));
        }

        public static BlackBoxRecord Parse(byte[] record)
        {
            return Parse(Encoding.UTF8.GetString(record));
        }

        public override string ToString()
        {
            return string.Format("{0},{1},{2},{3}\n",
                Time.ToString(DATE_TIME_FORMAT, CultureInfo.InvariantCulture),
                Source,
                IsOutput,
                Convert.ToBase64String(Data, 0, Data.Length)
            );
        }
    }
}
