/*
 * Turns a comma-separated feature list and a slash-separated date into a string padded with random
 * digits, and parses such a string back. Crypt joins the first feature, the date digits and the
 * remaining features, puts a random filler digit after each character, prefixes two more and
 * reverses the result. Decrypt reverses it and reads the payload from fixed even positions,
 * returning false instead of throwing on malformed input.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Demo_PSW
{
    public static class DemoGenerator
    {

        public static string Crypt(string tocrypt, string date)
        {
            List<string> features = tocrypt.Split(',').ToList();
            List<string> fecha = date.Split('/').ToList();
            // The first feature must be exactly two characters, because Decrypt reads it from two
            // fixed positions.
            string tostring = features[0];
            for (int i = 0; i < fecha.Count; i++)
                tostring += fecha[i];

            // Later features are appended with no separator, so Decrypt reads each remaining
            // character as its own feature; only single-digit values after the first survive a
            // round trip.
            for (int i = 1; i < features.Count; i++)
                tostring += features[i];

            // For "30,1,2" and a six-digit date the payload is 10 characters, so the result is 2 +
            // 10 * 2 = 22 characters.
            string fin = RandomString(2);
            for (int i = 0; i < tostring.Length; i++)
            {
                fin += tostring[i].ToString();

                fin += RandomString(1);

            }
            return Reverse(fin);
        }
        public static bool Decrypt(string todecrypt, out int[] features, out DateTime date)
        {
            features = new int[0];
            date = DateTime.MinValue;
            try
            {
                List<int> features2 = new List<int>();
                string fc = string.Empty;
                string rd = Reverse(todecrypt);

                // Payload character k sits at index 2 + 2k after reversing, so the first feature
                // is at 2 and 4 and the six date digits at 6 to 16.
                int d = Convert.ToInt32(rd[2].ToString() + rd[4].ToString());
                features2.Add(d);

                for (int i = 0; i < 6; i++)
                {
                    fc += rd[6 + i * 2].ToString();
                }
                // Date parts are read as yy, MM, dd, with the year placed in the 2000s.
                int year = Convert.ToInt32(string.Format("20{0}", fc.Substring(0, 2)));
                int month = Convert.ToInt32(fc.Substring(2, 2));
                int day = Convert.ToInt32(fc.Substring(4, 2));

                date = new DateTime(year, month, day);

                // Characters after the first 8 payload characters are features: a 22-character
                // input gives f = (22 - 18) / 2 = 2.
                int f = (rd.Length - 18) / 2;
                for (int i = 0; i < f; i++)
                {
                    int feat = Convert.ToInt32(rd[18 + i * 2].ToString());
                    features2.Add(feat);
                }
                features = features2.ToArray();

                return true;
            }
            catch
            {

                // Short input, a non-digit or an invalid date ends here, leaving the empty array
                // and DateTime.MinValue set at the top.
                return false;
            }

        }
        private static string ToHex(this int value)
        {
            return string.Format("{0:X}", value);
        }
        private static int FromHex(string value)
        {
            // remove any "0x" prefix
            if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                value = value.Substring(2);
            }
            return int.Parse(value, System.Globalization.NumberStyles.HexNumber);
        }
        static Random random = new Random();

        private static string Reverse(string s)
        {
            char[] charArray = s.ToCharArray();
            Array.Reverse(charArray);
            return new string(charArray);
        }
        private static string RandomString(int length)
        {
            return new string(Enumerable.Repeat("0123456789", length)
              .Select(s => s[random.Next(s.Length)]).ToArray());
        }
    }
}
