/*
 * Holds one marketplace or catalogue item's fields and builds instances from database rows. Each
 * lookup opens a client from Eucalypt.dbManager, binds one parameter, runs a query and hands the
 * first row to Parse. Parse copies a fixed set of columns into a new object. Instance lookups
 * return that new object and leave the caller's own fields untouched.
 */
using System;
using System.Data;

namespace Holo.Catalogue.Marketplace
{
    public class Marketplace
    {

        public string CCTName;
        public int Chance;
        public int Cost_Credits;
        public int Cost_Pixels;
        public DateTime ExpiresDate;

        public double Height;

        public int ID;

        public int Length;

        public string Name;
        public int OwnerID;
        public string Poster;
        public int PosX;
        public int PosY;
        public int PosZ;

        public int Recycleable;
        public int RoomID;
        public int Rotation;
        public int SpriteID;
        public string StartsWith;
        public int TemplateID;
        public byte Tradeable;
        public string Type;

        public int TypeID;

        public int Width;

        public Marketplace getItem(DataRow dRow)
        {
            return Parse(dRow);
        }


        public Marketplace getItem(int templateID)
        {
            using (var dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("@templateid", templateID);
                // Rows[0] throws when no row matches, so a missing template surfaces as an
                // exception rather than a null result.
                var dRow = dbClient.getDataSet("SELECT * FROM marketplace WHERE itemtid = @templateid;").Tables[0].Rows[0];

                return Parse(dRow);
            }
        }

        public Marketplace getitemID(DataRow dRow)
        {
            return Parse(dRow);
        }

        public Marketplace getitemID(int itemID)
        {
            using (var dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("@itemid", itemID);
                var dRow = dbClient.getDataSet("SELECT * FROM marketplace WHERE itemid = @itemid;").Tables[0].Rows[0];

                return Parse(dRow);
            }
        }


        public DataRow getItemID(int itemID)
        {
            using (var dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("@itemid", itemID);
                // Only the itemid column is selected, so this row confirms that the item exists
                // but lacks the columns Parse reads.
                return dbClient.getDataSet("SELECT itemid FROM marketplace WHERE itemid = @itemid;").Tables[0].Rows[0];
            }
        }


        public DataRow getRowForTemplateID(int templateID)
        {
            using (var dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("@templateid", templateID);
                // This reads the catalogue_items table, keyed by tid, not the marketplace table.
                return dbClient.getDataSet("SELECT * FROM catalogue_items WHERE tid = @templateid;").Tables[0].Rows[0];
            }
        }


        /// <summary>
        /// Fills only the template id, CCT name, both costs, type id, length, width and height;
        /// other fields keep their defaults, such as a null Name. A missing column, DBNull value or
        /// type mismatch makes a cast throw, and the empty catch turns that into a null return.
        /// </summary>
        public static Marketplace Parse(DataRow dRow)
        {
            try
            {
                Marketplace catalogue = new Marketplace();
                catalogue.TemplateID = (int)(dRow["tid"]);
                catalogue.CCTName = (String)(dRow["name_cct"]);
                catalogue.Cost_Credits = (int)(dRow["catalogue_cost_credits"]);
                catalogue.Cost_Pixels = (int)(dRow["catalogue_cost_pixels"]);
                catalogue.TypeID = (int)(dRow["typeid"]);
                catalogue.Length = (int)(dRow["length"]);
                catalogue.Width = (int)(dRow["width"]);
                // Unboxing requires the top value to be a double; a float or decimal throws here,
                // so Parse returns null.
                catalogue.Height = (double)(dRow["top"]);

                return catalogue;
            }
            catch
            {
            }

            return null;
        }
    }
}
