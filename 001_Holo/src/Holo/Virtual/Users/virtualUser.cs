/*
 * Builds the room navigator replies for one connected user: guest room lists (highest rated, level
 * 1, favourites, own rooms), the category list with occupant counts, and the public room list.
 * Each method takes database clients from Eucalypt.dbManager, one per using block, and appends
 * fields to a StringBuilder. Numbers go through Encoding.encodeVL64, and each string field is
 * followed by char 2. The guest room lists share one entry layout: the room's base fields, how
 * many occupants the user's Messenger reports as friends, a trading flag, and a list-specific
 * tail, all sent under header GC. The search id passed in is written first in each guest room
 * list; of the two packet handlers, only ProcessPacketFo advances UserSearchID.
 */
using Holo;
using System;
using System.Collections;
using System.Data;
using System.Text;

namespace Holo.Virtual.Users
{
    public partial class virtualUser
    {
        /// <summary>
        /// Refreshes rooms.votes for each id from the lowest to the highest private room id, then
        /// sends the 20 private rooms with the most votes as list type 2. The refresh runs before
        /// the SELECT, so the ordering uses vote counts as of this call.
        /// </summary>
        internal void GetHighestRated(int UserSearchID)
        {
            StringBuilder builder = new StringBuilder();
            int num;
            int num2;
            int num4;
            // Friend count for the current room entry; reset for each row further down.
            int num6 = 0;
            using (Ion.Storage.DatabaseClient client = Eucalypt.dbManager.GetClient())
            {
                num = client.getInt("SELECT min(id) FROM rooms where publicroom = 0");
                num2 = client.getInt("SELECT max(id) FROM rooms where publicroom = 0");
            }
            // The loop walks ids one by one, not the list of existing ids, so gaps and any public
            // room ids inside the range are visited too; an UPDATE on an id with no row changes
            // nothing.
            num4 = num;
            // do-while: the body runs once for the lowest id before the bound is tested. With min
            // 3 and max 5, ids 3, 4 and 5 are updated, then num4 becomes 6 and the loop ends.
            do
            {
                int num3;
                using (Ion.Storage.DatabaseClient client2 = Eucalypt.dbManager.GetClient())
                {
                    // count(vote) counts the room's non-null vote entries, so a room with no votes
                    // is written back as 0 rather than keeping an older total.
                    num3 = client2.getInt("SELECT count(vote) FROM room_votes WHERE roomid = '" + num4 + "'");
                    client2.runQuery("UPDATE rooms SET votes = '" + num3 + "' WHERE id = '" + num4 + "'");
                }
                num4++;
            }
            while ((num4 >= num) && (num4 <= num2));
            using (Ion.Storage.DatabaseClient client3 = Eucalypt.dbManager.GetClient())
            {
                // Sorted on the votes column the loop above just rewrote, and capped at 20 rows.
                DataTable table = client3.getTable("SELECT id,level,name,owner,state,visitors_now,visitors_max,description,votes FROM rooms where publicroom = 0 ORDER BY votes DESC LIMIT 20");
                // This header count is the total number of private rooms, so it can exceed the at
                // most 20 entries that follow it.
                int num5 = client3.getInt("SELECT count(id) FROM rooms where publicroom = 0");
                // List header: the search id, list type 2, then char 2.
                builder.Append(Encoding.encodeVL64(UserSearchID) + Encoding.encodeVL64(2) + Convert.ToChar(2));
                builder.Append(Encoding.encodeVL64(num5));
                // With no rows, a single VL64 zero follows the count and no entries are written.
                if (table.Rows.Count > 0)
                {
                    foreach (DataRow row in table.Rows)
                    {
                        DataColumn column;
                        int num7;
                        int num8;
                        string str;
                        int num10;
                        // Base entry fields, in order: id, level, name, owner, state, current
                        // visitors, maximum visitors and description; name, owner and description
                        // are each ended by char 2.
                        builder.Append(string.Concat(new object[] { Encoding.encodeVL64(Convert.ToInt32(row["id"])), Encoding.encodeVL64(Convert.ToInt32(row["level"])), Convert.ToString(row["name"]), Convert.ToChar(2), Convert.ToString(row["owner"]), Convert.ToChar(2), Encoding.encodeVL64(Convert.ToInt32(row["state"])), Encoding.encodeVL64(Convert.ToInt32(row["visitors_now"])), Encoding.encodeVL64(Convert.ToInt32(row["visitors_max"])), Convert.ToString(row["description"]), Convert.ToChar(2) }));
                        using (Ion.Storage.DatabaseClient client4 = Eucalypt.dbManager.GetClient())
                        {
                            // Ids of users whose roomid is this room; these are the occupants
                            // checked for friendship below.
                            column = client4.getColumn("SELECT id FROM users WHERE roomid = '" + row["id"] + "' ORDER BY id ASC");
                            // The room's category id is read first because the trading flag and
                            // category name are looked up by it.
                            num7 = client4.getInt("SELECT category FROM rooms WHERE id = '" + row["id"] + "'");
                            num8 = client4.getInt("SELECT trading FROM room_categories WHERE id = '" + num7 + "'");
                            str = client4.getString("SELECT name FROM room_categories WHERE id = '" + num7 + "'");
                            // The result is discarded; this list sends the votes column written by
                            // the refresh loop instead.
                            client4.getInt("SELECT count(vote)from room_votes WHERE roomid = '" + row["id"] + "'");
                            num10 = client4.getInt("SELECT icon FROM rooms WHERE id = '" + row["id"] + "'");
                        }
                        // Reset per room so one room's friend count does not carry into the next
                        // entry.
                        num6 = 0;
                        Hashtable hashtable = new Hashtable(column.Table.Rows.Count);
                        string s = "";
                        // Each occupant counts once if Messenger exists and hasFriendship is true
                        // for their id. Three occupants, two of them friends, gives 2; with no
                        // Messenger the count stays 0.
                        foreach (DataRow row2 in column.Table.Rows)
                        {
                            hashtable.Add(Convert.ToInt32(row2["id"]), Convert.ToInt32(row2["id"]));
                            s = Convert.ToString(row2["id"]);
                            s = s.Substring(0, s.Length);
                            if ((s.Length > 0) && this.Messenger != null && this.Messenger.hasFriendship(Convert.ToInt32(s)))
                            {
                                hashtable.Remove(Convert.ToInt32(row2["id"]));
                                num6++;
                            }
                        }
                        builder.Append(Encoding.encodeVL64(num6));
                        // The trading flag is compared as the string "1", so only exactly 1 sends
                        // 1 and every other value sends 0.
                        if (Convert.ToString(num8) == "1")
                        {
                            builder.Append(Encoding.encodeVL64(1));
                        }
                        else
                        {
                            builder.Append(Encoding.encodeVL64(0));
                        }
                        // Tail of a highest-rated entry: vote total, the literal "I", category
                        // name ended by char 2, the room icon, and "HH".
                        builder.Append(string.Concat(new object[] { Encoding.encodeVL64(Convert.ToInt32(row["votes"])), "I", str, Convert.ToChar(2), Encoding.encodeVL64(num10), "HH" }));
                    }
                }
                else
                {
                    builder.Append(Encoding.encodeVL64(0));
                }
                this.sendData("GC" + builder);
            }
        }

        /// <summary>
        /// Sends up to 20 rooms with level 1 as list type 1. It uses the same per-room lookups and
        /// friend count as GetHighestRated but no vote refresh, and its tail has no vote total.
        /// </summary>
        internal void GetAllRooms(int UserSearchID)
        {
            StringBuilder builder = new StringBuilder();
            int num4 = 0;
            using (Ion.Storage.DatabaseClient client = Eucalypt.dbManager.GetClient())
            {
                // ORDER BY with no direction is ascending, so the rooms with the fewest current
                // visitors come first.
                DataTable table = client.getTable("SELECT id,level,name,owner,state,visitors_now,visitors_max,description FROM rooms WHERE level = '1' ORDER BY visitors_now LIMIT 20");
                // LIMIT applies to the one-row result of count, not to the rows counted, so this
                // is the total of level 1 rooms and can exceed the 20 entries sent.
                int rowCount = client.getInt("SELECT count(id) FROM rooms WHERE level = '1' LIMIT 20");
                // List header: the search id, list type 1, then char 2.
                builder.Append(Encoding.encodeVL64(UserSearchID) + Encoding.encodeVL64(1) + Convert.ToChar(2));
                builder.Append(Encoding.encodeVL64(rowCount));
                if (table.Rows.Count > 0)
                {
                    foreach (DataRow row in table.Rows)
                    {
                        DataColumn column;
                        int num3;
                        int num5;
                        string str;
                        int num8;
                        builder.Append(string.Concat(new object[] { Encoding.encodeVL64(Convert.ToInt32(row["id"])), Encoding.encodeVL64(Convert.ToInt32(row["level"])), Convert.ToString(row["name"]), Convert.ToChar(2), Convert.ToString(row["owner"]), Convert.ToChar(2), Encoding.encodeVL64(Convert.ToInt32(row["state"])), Encoding.encodeVL64(Convert.ToInt32(row["visitors_now"])), Encoding.encodeVL64(Convert.ToInt32(row["visitors_max"])), Convert.ToString(row["description"]), Convert.ToChar(2) }));
                        using (Ion.Storage.DatabaseClient client2 = Eucalypt.dbManager.GetClient())
                        {
                            column = client2.getColumn("SELECT id FROM users WHERE roomid = '" + row["id"] + "' ORDER BY id ASC");
                            num3 = client2.getInt("SELECT category FROM rooms WHERE id = '" + row["id"] + "'");
                            num5 = client2.getInt("SELECT trading FROM room_categories WHERE id = '" + num3 + "'");
                            str = client2.getString("SELECT name FROM room_categories WHERE id = '" + num3 + "'");
                            num8 = client2.getInt("SELECT icon FROM rooms WHERE id = '" + row["id"] + "'");
                        }
                        num4 = 0;
                        Hashtable hashtable = new Hashtable(column.Table.Rows.Count);
                        string s = "";
                        foreach (DataRow row2 in column.Table.Rows)
                        {
                            hashtable.Add(Convert.ToInt32(row2["id"]), Convert.ToInt32(row2["id"]));
                            s = Convert.ToString(row2["id"]);
                            s = s.Substring(0, s.Length);
                            if ((s.Length > 0) && this.Messenger != null && this.Messenger.hasFriendship(Convert.ToInt32(s)))
                            {
                                hashtable.Remove(Convert.ToInt32(row2["id"]));
                                num4++;
                            }
                        }
                        builder.Append(Encoding.encodeVL64(num4));
                        if (Convert.ToString(num5) == "1")
                        {
                            builder.Append(Encoding.encodeVL64(1));
                        }
                        else
                        {
                            builder.Append(Encoding.encodeVL64(0));
                        }
                        // Tail begins with the literal "HI" where the other lists send a vote
                        // value followed by "I".
                        builder.Append("HI" + str + Convert.ToChar(2) + Encoding.encodeVL64(num8) + "HH");
                    }
                }
                else
                {
                    builder.Append(Encoding.encodeVL64(0));
                }
                this.sendData("GC" + builder);
            }
        }

        /// <summary>
        /// Returns, rather than sends, a count followed by an id and a char 2 ended name for each
        /// type 2 category with a parent above 0 that the given rank may use. A user of rank 3 gets
        /// categories whose access_rank_min is 0 to 3.
        /// </summary>
        internal static string GetGuestRoomCategories(byte userRank)
        {
            StringBuilder builder = new StringBuilder();
            using (Ion.Storage.DatabaseClient client = Eucalypt.dbManager.GetClient())
            {
                DataTable table = client.getTable("SELECT id,name FROM room_categories WHERE type = '2' AND parent > 0 AND access_rank_min <= " + userRank);
                builder.Append(Encoding.encodeVL64(table.Rows.Count));
                foreach (DataRow row in table.Rows)
                {
                    builder.Append(Encoding.encodeVL64(Convert.ToInt32(row["id"])) + row["name"] + Convert.ToChar(2));
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Sends the user's favourite rooms as list type 6. The favourite room ids are joined into
        /// one OR condition, so all favourite rooms are fetched with a single query.
        /// </summary>
        internal void GetFavourites(int UserSearchID)
        {
            StringBuilder builder = new StringBuilder();
            DataColumn column;
            int num = 0;
            int num2;
            using (Ion.Storage.DatabaseClient client = Eucalypt.dbManager.GetClient())
            {
                column = client.getColumn("SELECT roomid FROM users_favourites WHERE userid = '" + this.userID + "' ORDER BY roomid ASC");
                num2 = client.getInt("SELECT count(roomid) FROM users_favourites WHERE userid = '" + this.userID + "'");
            }
            Hashtable hashtable = new Hashtable(column.Table.Rows.Count);
            // Starts with four spaces so that the four characters cut off below still leave a
            // string when there are no favourites.
            string str = "    ";
            foreach (DataRow row in column.Table.Rows)
            {
                hashtable.Add(Convert.ToInt32(row["roomid"]), Convert.ToInt32(row["roomid"]));
                // Each favourite adds "id = 'N' OR ", so ids 7 and 9 give "    id = '7' OR id =
                // '9' OR ".
                str = str + "id = '" + Convert.ToString(row["roomid"]) + "' OR ";
            }
            // List header: the search id, list type 6, then char 2.
            builder.Append(Encoding.encodeVL64(UserSearchID) + Encoding.encodeVL64(6) + Convert.ToChar(2));
            builder.Append(Encoding.encodeVL64(num2));
            // Cutting the last four characters drops the trailing "OR ". With no favourites only
            // the four spaces are cut, leaving an empty string, so the branch below is skipped and
            // nothing follows the count.
            str = str.Substring(0, str.Length - 4);
            if (str.Length > 0)
            {
                DataColumn column2;
                int num3;
                int num4;
                int num5;
                int num6;
                DataTable table;
                using (Ion.Storage.DatabaseClient client2 = Eucalypt.dbManager.GetClient())
                {
                    // There is no ORDER BY, so entries arrive in whatever order the database
                    // returns them.
                    table = client2.getTable("SELECT id,level,name,owner,state,visitors_now,visitors_max,description FROM rooms WHERE " + str);
                }
                // When none of the favourite ids matches a room row, a single zero follows the
                // count.
                if (table.Rows.Count > 0)
                {
                    foreach (DataRow row3 in table.Rows)
                    {
                        string str2;
                        using (Ion.Storage.DatabaseClient client3 = Eucalypt.dbManager.GetClient())
                        {
                            column2 = client3.getColumn("SELECT id FROM users WHERE roomid = '" + row3["id"] + "' ORDER BY id ASC");
                            num3 = client3.getInt("SELECT category FROM rooms WHERE id = '" + row3["id"] + "'");
                            num4 = client3.getInt("SELECT trading FROM room_categories WHERE id = '" + num3 + "'");
                            str2 = client3.getString("SELECT name FROM room_categories WHERE id = '" + num3 + "'");
                            // Here the vote total is counted live from room_votes, not read from
                            // the stored votes column.
                            num5 = client3.getInt("SELECT count(vote)from room_votes WHERE roomid = '" + row3["id"] + "'");
                            num6 = client3.getInt("SELECT icon FROM rooms WHERE id = '" + row3["id"] + "'");
                        }
                        hashtable.Remove(Convert.ToInt32(row3["id"]));
                        builder.Append(string.Concat(new object[] { Encoding.encodeVL64(Convert.ToInt32(row3["id"])), Encoding.encodeVL64(Convert.ToInt32(row3["level"])), Convert.ToString(row3["name"]), Convert.ToChar(2), Convert.ToString(row3["owner"]), Convert.ToChar(2), Encoding.encodeVL64(Convert.ToInt32(row3["state"])), Encoding.encodeVL64(Convert.ToInt32(row3["visitors_now"])), Encoding.encodeVL64(Convert.ToInt32(row3["visitors_max"])), Convert.ToString(row3["description"]), Convert.ToChar(2) }));
                        num = 0;
                        Hashtable hashtable2 = new Hashtable(column2.Table.Rows.Count);
                        string s = "";
                        foreach (DataRow row2 in column2.Table.Rows)
                        {
                            hashtable2.Add(Convert.ToInt32(row2["id"]), Convert.ToInt32(row2["id"]));
                            s = Convert.ToString(row2["id"]);
                            s = s.Substring(0, s.Length);
                            if ((s.Length > 0) && this.Messenger != null && this.Messenger.hasFriendship(Convert.ToInt32(s)))
                            {
                                hashtable2.Remove(Convert.ToInt32(row2["id"]));
                                num++;
                            }
                        }
                        builder.Append(Encoding.encodeVL64(num));
                        if (Convert.ToString(num4) == "1")
                        {
                            builder.Append(Encoding.encodeVL64(1));
                        }
                        else
                        {
                            builder.Append(Encoding.encodeVL64(0));
                        }
                        // Tail: live vote total, "I", category name ended by char 2, icon, "HH".
                        builder.Append(string.Concat(new object[] { Encoding.encodeVL64(num5), "I", Convert.ToString(str2), Convert.ToChar(2), Encoding.encodeVL64(num6), "HH" }));
                    }
                }
                else
                {
                    builder.Append(Encoding.encodeVL64(0));
                }
            }
            // Sent whether or not any favourites were found.
            this.sendData("GC" + builder);
        }

        /// <summary>
        /// Sends the rooms whose owner column matches this user's name as list type 5, in ascending
        /// id order.
        /// </summary>
        internal void GetOwnRooms(int UserSearchID)
        {
            int num;
            DataTable table;
            int num2 = 0;
            StringBuilder builder = new StringBuilder();
            // A null name becomes empty. Backslashes are doubled before quotes are escaped, so the
            // backslash added before a quote is not doubled afterwards: O'Neil becomes O\'Neil.
            string ownerName = (this._Username ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
            using (Ion.Storage.DatabaseClient client = Eucalypt.dbManager.GetClient())
            {
                // The count and the table use the same owner filter, so the header count matches
                // the number of entries.
                num = client.getInt("SELECT count(id) FROM rooms WHERE owner = '" + ownerName + "'");
                table = client.getTable("SELECT id,level,name,owner,state,visitors_now,visitors_max,description FROM rooms WHERE owner = '" + ownerName + "' ORDER BY id ASC");
            }
            // The header is split over two appends but has the same layout as the other lists:
            // search id, type 5, char 2.
            builder.Append(Encoding.encodeVL64(UserSearchID));
            builder.Append(Encoding.encodeVL64(5) + Convert.ToChar(2));
            builder.Append(Encoding.encodeVL64(num));
            if (table.Rows.Count > 0)
            {
                foreach (DataRow row in table.Rows)
                {
                    DataColumn column;
                    int num3;
                    int num4;
                    int num5;
                    int num6;
                    builder.Append(string.Concat(new object[] { Encoding.encodeVL64(Convert.ToInt32(row["id"])), Encoding.encodeVL64(Convert.ToInt32(row["level"])), Convert.ToString(row["name"]), Convert.ToChar(2), Convert.ToString(row["owner"]), Convert.ToChar(2), Encoding.encodeVL64(Convert.ToInt32(row["state"])), Encoding.encodeVL64(Convert.ToInt32(row["visitors_now"])), Encoding.encodeVL64(Convert.ToInt32(row["visitors_max"])), Convert.ToString(row["description"]), Convert.ToChar(2) }));
                    using (Ion.Storage.DatabaseClient client2 = Eucalypt.dbManager.GetClient())
                    {
                        column = client2.getColumn("SELECT id FROM users WHERE roomid = '" + row["id"] + "' ORDER BY id ASC");
                        num3 = client2.getInt("SELECT category FROM rooms WHERE id = '" + row["id"] + "'");
                        num4 = client2.getInt("SELECT trading FROM room_categories WHERE id = '" + num3 + "'");
                        num5 = client2.getInt("SELECT count(vote)from room_votes WHERE roomid = '" + row["id"] + "'");
                        num6 = client2.getInt("SELECT icon FROM rooms WHERE id = '" + row["id"] + "'");
                    }
                    num2 = 0;
                    Hashtable hashtable = new Hashtable(column.Table.Rows.Count);
                    string s = "";
                    foreach (DataRow row2 in column.Table.Rows)
                    {
                        hashtable.Add(Convert.ToInt32(row2["id"]), Convert.ToInt32(row2["id"]));
                        s = Convert.ToString(row2["id"]);
                        s = s.Substring(0, s.Length);
                        if ((s.Length > 0) && this.Messenger != null && this.Messenger.hasFriendship(Convert.ToInt32(s)))
                        {
                            hashtable.Remove(Convert.ToInt32(row2["id"]));
                            num2++;
                        }
                    }
                    builder.Append(Encoding.encodeVL64(num2));
                    // The category's trading flag is sent as 1 when it equals 1, else 0.
                    if (Convert.ToString(num4) == "1")
                    {
                        builder.Append(Encoding.encodeVL64(1));
                    }
                    else
                    {
                        builder.Append(Encoding.encodeVL64(0));
                    }
                    // Tail of an own-room entry is four VL64 values: live vote total, 0, icon, 0.
                    // Unlike the other lists, it carries no category name.
                    builder.Append(Encoding.encodeVL64(num5) + Encoding.encodeVL64(0) + Encoding.encodeVL64(num6) + Encoding.encodeVL64(0));
                }
            }
            else
            {
                builder.Append(Encoding.encodeVL64(0));
            }
            this.sendData("GC" + builder);
        }

        /// <summary>
        /// Sends each category visible at this user's rank with its name and stored userscount
        /// under header GDRL, then a separate GCPB packet. While sending, it zeroes each category's
        /// userscount and rebuilds it from its rooms' occupants.
        /// </summary>
        internal void NavigatorSearch(int UserSearchID)
        {
            StringBuilder builder = new StringBuilder();
            using (Ion.Storage.DatabaseClient client = Eucalypt.dbManager.GetClient())
            {
                // Categories are kept when access_rank_hideforlower is at most the user's rank.
                DataColumn column = client.getColumn("SELECT id FROM room_categories WHERE access_rank_hideforlower <= '" + this._Rank + "'");
                int rowCount = client.getInt("SELECT count(id) FROM room_categories WHERE access_rank_hideforlower <= '" + this._Rank + "'");
                Hashtable hashtable = new Hashtable(column.Table.Rows.Count);
                string str = "";
                // Header is the search id and the category count only, with no list type or char 2
                // separator.
                builder.Append(Encoding.encodeVL64(UserSearchID) + Encoding.encodeVL64(rowCount));
                foreach (DataRow row in column.Table.Rows)
                {
                    string str2;
                    DataColumn column2;
                    int num3;
                    using (Ion.Storage.DatabaseClient client2 = Eucalypt.dbManager.GetClient())
                    {
                        str2 = client2.getString("SELECT name FROM room_categories WHERE id = '" + row["id"] + "'");
                        column2 = client2.getColumn("SELECT id FROM rooms WHERE category = '" + row["id"] + "'");
                        // userscount is read before this pass counts it again, so the packet
                        // carries the count of the previous call.
                        num3 = client2.getInt("SELECT userscount FROM room_categories WHERE id = '" + row["id"] + "'");
                        client2.AddParamWithValue("category", row["id"]);
                        // Zeroing before the room loop makes the stored total a fresh sum each
                        // call instead of growing across calls. A category with rooms holding 2
                        // and 3 users ends at 5.
                        client2.runQuery("UPDATE room_categories SET userscount = 0 WHERE id = @category");
                    }
                    Hashtable hashtable2 = new Hashtable(column2.Table.Rows.Count);
                    string s = "";
                    hashtable.Add(Convert.ToInt32(row["id"]), Convert.ToInt32(row["id"]));
                    str = str + Convert.ToString(row["id"]);
                    str = str.Substring(0, str.Length);
                    // str has just had a category id appended, so it is non-empty and every
                    // category's name and count are written.
                    if (str.Length > 0)
                    {
                        // Per-category entry: the name ended by char 2; the count is appended
                        // after the room loop, which writes nothing to the packet.
                        builder.Append(str2 + Convert.ToChar(2));
                        foreach (DataRow row2 in column2.Table.Rows)
                        {
                            hashtable2.Add(Convert.ToInt32(row2["id"]), Convert.ToInt32(row2["id"]));
                            s = s + Convert.ToString(row2["id"]);
                            s = s.Substring(0, s.Length);
                            if (s.Length > 0)
                            {
                                using (Ion.Storage.DatabaseClient client3 = Eucalypt.dbManager.GetClient())
                                {
                                    // Occupants are counted by users whose roomid is this room.
                                    int num5 = client3.getInt("SELECT count(id) FROM users WHERE roomid = '" + row2["id"] + "'");
                                    // Each room's occupants are added to its own category.
                                    client3.runQuery("UPDATE room_categories set userscount = userscount + '" + num5 + "' WHERE id = '" + row["id"] + "'");
                                }
                                hashtable2.Remove(Convert.ToInt32(row2["id"]));
                            }
                        }
                        // Sends the userscount read before the reset, not the total just rebuilt.
                        builder.Append(Encoding.encodeVL64(num3));
                    }
                }
                // The category list and the GCPB packet go out as two separate sends, in this
                // order.
                this.sendData("GDRL" + builder);
                this.sendData("GCPB");
            }
        }

        /// <summary>
        /// Answers with the highest-rated list, then advances UserSearchID, so the next reply
        /// carries a new search id.
        /// </summary>
        internal void ProcessPacketFo()
        {
            this.GetHighestRated(this.UserSearchID);
            this.UserSearchID++;
        }

        /// <summary>
        /// Answers with the level 1 room list; UserSearchID is left unchanged.
        /// </summary>
        internal void ProcessPacketFn()
        {
            this.GetAllRooms(this.UserSearchID);
        }

        /// <summary>
        /// Sends every public room under header GB, starting with "H" and the room count. Each
        /// room's fields are read by separate queries on its id.
        /// </summary>
        internal void ProcessPacketBralavio()
        {
            StringBuilder builder = new StringBuilder();
            using (Ion.Storage.DatabaseClient client = Eucalypt.dbManager.GetClient())
            {
                int rowCount = client.getInt("SELECT count(id) FROM rooms WHERE publicroom = 1");
                DataColumn column = client.getColumn("SELECT id FROM rooms WHERE publicroom = 1");
                // The count comes from its own query, separate from the id list that drives the
                // loop.
                builder.Append("H" + Encoding.encodeVL64(rowCount));
                Hashtable hashtable = new Hashtable(column.Table.Rows.Count);
                string s = "";
                foreach (DataRow row in column.Table.Rows)
                {
                    string str3;
                    string str4;
                    string str2;
                    int num5;
                    string str5;
                    string str6;
                    using (Ion.Storage.DatabaseClient client2 = Eucalypt.dbManager.GetClient())
                    {
                        str3 = client2.getString("SELECT name FROM rooms WHERE id = '" + row["id"] + "'");
                        str4 = client2.getString("SELECT description FROM rooms WHERE id = '" + row["id"] + "'");
                        str2 = client2.getString("SELECT subdescription FROM rooms WHERE id = '" + row["id"] + "'");
                        num5 = client2.getInt("SELECT visitors_now FROM rooms WHERE id = '" + row["id"] + "'");
                        str5 = client2.getString("SELECT model FROM rooms WHERE id = '" + row["id"] + "'");
                        str6 = client2.getString("SELECT ccts FROM rooms WHERE id = '" + row["id"] + "'");
                    }
                    hashtable.Add(Convert.ToInt32(row["id"]), Convert.ToInt32(row["id"]));
                    s = s + Convert.ToString(row["id"]);
                    s = s.Substring(0, s.Length);
                    // s always holds at least the id just appended, so every public room is
                    // written.
                    if (s.Length > 0)
                    {
                        // Entry layout: description, subdescription, "J", name, then two char 2
                        // characters.
                        builder.Append(str4 + Convert.ToChar(2) + str2 + Convert.ToChar(2) + "J" + str3 + Convert.ToChar(2) + Convert.ToChar(2));
                        // Then the current visitor count, "K" and the model ended by char 2.
                        builder.Append(Encoding.encodeVL64(num5) + "K" + str5 + Convert.ToChar(2));
                        // Entry ends with the room id, "H", and the ccts value ended by char 2.
                        builder.Append(Encoding.encodeVL64(Convert.ToInt32(row["id"])) + "H" + str6 + Convert.ToChar(2));
                        hashtable.Remove(Convert.ToInt32(row["id"]));
                    }
                }
                this.sendData("GB" + builder);
            }
        }
    }
}
