using System;
using System.Data;
using System.Text.RegularExpressions;
using Ion.Storage;

namespace Holo.Managers
{
    /// <summary>
    /// The texts in system_strings, and the word filter.
    /// </summary>
    public static class stringManager
    {
        public static string getString(string stringID)
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("stringid", stringID);
                return dbClient.ReadString("SELECT var FROM system_strings WHERE stringid = @stringid");
            }
        }
        /// <summary>
        /// Each word listed in wordfilter becomes "bobba", in any case.
        /// </summary>
        public static string filterSwearwords(string Text)
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                foreach (DataRow row in dbClient.ReadDataTable("SELECT word FROM wordfilter").Rows)
                    Text = Regex.Replace(Text, Regex.Escape(row["word"].ToString()), "bobba", RegexOptions.IgnoreCase);
            }
            return Text;
        }
    }
}
