/*
 * Loads a key=value settings file once into a dictionary and answers every lookup from it. A
 * missing key reads as "", false or 0 instead of throwing, so callers can ask for any key without
 * checking first.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Holo
{
    /// <summary>
    /// The plain key=value settings file; lines starting with # are comments.
    /// </summary>
    public class EucalyptConfig
    {
        private Dictionary<string, string> mValues = new Dictionary<string, string>();

        public EucalyptConfig(string path)
        {
            foreach (string line in File.ReadAllLines(path))
            {
                int split = line.IndexOf('=');
                // The key is cut at the first '=', so "a=b=c" gives key "a" and value "b=c". A
                // line with no '=', or one starting with '=' or '#', is skipped, and a repeated
                // key keeps its last value.
                if (split > 0 && !line.StartsWith("#"))
                    mValues[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
            }
        }

        public string GetString(string key)
        {
            string value;
            return mValues.TryGetValue(key, out value) ? value : "";
        }

        public bool GetBoolean(string key)
        {
            string value = GetString(key);
            // Only "1" or "true" in any case count as true; "" and anything else give false.
            return value == "1" || value.ToLower() == "true";
        }

        /// <summary>
        /// 0 when the key is missing or not a number.
        /// </summary>
        public int TryParseInt32(string key)
        {
            int value;
            int.TryParse(GetString(key), out value);
            return value;
        }
    }
}
