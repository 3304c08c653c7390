/*
 * Builds the sound machine texts from the database, with counts and numbers in VL64 and strings
 * ended by char 2. calculateSongLength only parses song data and does not touch the database.
 */
using System;
using System.Data;
using System.Text;
using Ion.Storage;

namespace Holo.Managers
{
    /// <summary>
    /// Songs, play lists and sound sets of the sound machines.
    /// </summary>
    public static class soundMachineManager
    {
        /// <summary>
        /// The count, then each song of the machine: id, length, title, burnt (322).
        /// </summary>
        public static string getMachineSongList(int machineID)
        {
            StringBuilder List = new StringBuilder();
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("machineid", machineID);
                // VL64 fields need no separator because each value encodes its own length; only
                // the title needs its char 2.
                DataTable Songs = dbClient.ReadDataTable("SELECT id,length,title,burnt FROM soundmachine_songs WHERE machineid = @machineid ORDER BY id");
                List.Append(Encoding.encodeVL64(Songs.Rows.Count));
                foreach (DataRow row in Songs.Rows)
                    List.Append(Encoding.encodeVL64(Convert.ToInt32(row["id"])) + Encoding.encodeVL64(Convert.ToInt32(row["length"])) + row["title"] + Convert.ToChar(2) + Encoding.encodeVL64(Convert.ToInt32(row["burnt"])));
            }
            return List.ToString();
        }

        /// <summary>
        /// The count, then each entry in order: song id, position, title and author (323).
        /// </summary>
        public static string getMachinePlaylist(int machineID)
        {
            StringBuilder List = new StringBuilder();
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("machineid", machineID);
                // Each playlist entry is joined to its song for the title and to the song's user
                // for the author name, ordered by position.
                DataTable Songs = dbClient.ReadDataTable("SELECT songid,pos,title,name FROM soundmachine_playlists,soundmachine_songs,users WHERE soundmachine_playlists.machineid = @machineid AND soundmachine_songs.id = songid AND users.id = soundmachine_songs.userid ORDER BY pos");
                List.Append(Encoding.encodeVL64(Songs.Rows.Count));
                foreach (DataRow row in Songs.Rows)
                    List.Append(Encoding.encodeVL64(Convert.ToInt32(row["songid"])) + Encoding.encodeVL64(Convert.ToInt32(row["pos"])) + row["title"] + Convert.ToChar(2) + row["name"] + Convert.ToChar(2));
            }
            return List.ToString();
        }

        /// <summary>
        /// The song's id, title and data (300).
        /// </summary>
        public static string getSong(int songID)
        {
            DataRow row;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("songid", songID);
                row = dbClient.ReadDataRow("SELECT id,title,data FROM soundmachine_songs WHERE id = @songid");
            }
            // A song id that is not found gives "" instead of a message body.
            if (row == null)
                return "";
            return Encoding.encodeVL64(songID) + row["title"] + Convert.ToChar(2) + row["data"] + Convert.ToChar(2);
        }

        /// <summary>
        /// The count, then the set id of each sound set (sprite sound_set_N) in the hand (302).
        /// </summary>
        public static string getHandSoundsets(int userID)
        {
            StringBuilder List = new StringBuilder();
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("userid", userID);
                // roomid 0 is the hand; the LIKE keeps only sound sets, ordered by item id.
                DataTable Sets = dbClient.ReadDataTable("SELECT name_cct FROM furniture,catalogue_items WHERE ownerid = @userid AND roomid = '0' AND catalogue_items.tid = furniture.tid AND name_cct LIKE 'sound_set_%' ORDER BY furniture.id");
                List.Append(Encoding.encodeVL64(Sets.Rows.Count));
                foreach (DataRow row in Sets.Rows)
                    List.Append(Encoding.encodeVL64(int.Parse(row["name_cct"].ToString().Substring(10))));
            }
            return List.ToString();
        }

        /// <summary>
        /// Song data is "track:sample,length;sample,length;:track:...:"; the song lasts as long as
        /// its longest track. -1 when the data can't be read.
        /// </summary>
        public static int calculateSongLength(string songData)
        {
            // Any parse failure, including a sample without a comma or null data, lands in the
            // catch and gives -1.
            try
            {
                // For "1:10,4;11,2;:2:12,8;:" the last colon is trimmed and the split gives 1,
                // "10,4;11,2;", 2 and "12,8;". An odd count means a track id without samples;
                // empty data gives one part and so -1.
                string[] Parts = songData.TrimEnd(':').Split(':');
                if (Parts.Length % 2 != 0)
                    return -1;
                int Length = 0;
                for (int i = 1; i < Parts.Length; i += 2)
                {
                    int trackLength = 0;
                    // Only checks that the track id is a number; a bad one throws and ends in -1.
                    int.Parse(Parts[i - 1]);
                    foreach (string Sample in Parts[i].Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                        trackLength += int.Parse(Sample.Split(',')[1]);
                    // In the example, track 1 lasts 4+2=6 and track 2 lasts 8, so the result is 8.
                    Length = Math.Max(Length, trackLength);
                }
                return Length;
            }
            catch { return -1; }
        }
    }
}
