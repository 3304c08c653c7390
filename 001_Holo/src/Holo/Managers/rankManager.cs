using System;
using System.Data;
using System.Text;
using Ion.Storage;

namespace Holo.Managers
{
    /// <summary>
    /// The fuse rights of the ranks: a right is held by every rank from its minrank up.
    /// </summary>
    public static class rankManager
    {
        public static bool containsRight(byte rankID, string fuseRight)
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("rank", rankID);
                dbClient.AddParamWithValue("right", fuseRight);
                return dbClient.Exists("SELECT fuseright FROM rank_fuserights WHERE fuseright = @right AND minrank <= @rank");
            }
        }
        public static bool HasRight(byte rankID, string fuseRight) { return containsRight(rankID, fuseRight); }

        /// <summary>
        /// The rank's rights, each ended by char 2.
        /// </summary>
        public static string fuseRights(byte rankID)
        {
            StringBuilder rights = new StringBuilder();
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("rank", rankID);
                foreach (DataRow row in dbClient.ReadDataTable("SELECT fuseright FROM rank_fuserights WHERE minrank <= @rank ORDER BY fuseright").Rows)
                    rights.Append(row["fuseright"]).Append(Convert.ToChar(2));
            }
            return rights.ToString();
        }
    }
}
