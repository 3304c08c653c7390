/*
 * Maps one database row to a badge: badgeid is read as text, and slotid is converted to an int
 * with Convert.ToInt32.
 */
using System;
using Ion.Storage;
using System.Data;

namespace Holo.Source.Virtual.Users
{
    public class userBadge
    {
        public string badgeID;
        public int slotID;

        public static userBadge Parse(DataRow row)
        {
            userBadge badge = new userBadge();
            badge.badgeID = row["badgeid"].ToString();
            badge.slotID = Convert.ToInt32(row["slotid"]);
            return badge;
        }
    }
}
