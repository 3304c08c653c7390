/*
 * Reads catalogue pages, products and deals from the database and writes them in the catalogue's
 * text formats. Item templates are cached in memory by template id, and getPageContent pulls each
 * product's template through that cache to add sprite, size and colour. handlePurchase works on
 * the newest furniture row, found with lastItemID, and adds what the template's kind needs: a
 * present entry, a stored value, a linked teleporter, a dimmer row or stickies.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Holo.Catalogue.Marketplace;
using Holo.Source.Virtual.Catalogue;
using Ion.Storage;

namespace Holo.Managers
{
    /// <summary>
    /// Catalogue pages and products, the item templates (from catalogue_items) and what a purchase
    /// sets up on its new items.
    /// </summary>
    public static class catalogueManager
    {
        /// <summary>
        /// Templates are filled on first request and never dropped; every access locks the
        /// dictionary itself.
        /// </summary>
        private static Dictionary<int, itemTemplate> Templates = new Dictionary<int, itemTemplate>();

        public static itemTemplate getItem(int templateID)
        {
            lock (Templates)
            {
                // A miss loads the row through Marketplace while the lock is still held, so two
                // threads never build the same template twice.
                if (!Templates.ContainsKey(templateID))
                    Templates.Add(templateID, new itemTemplate(new Marketplace().getRowForTemplateID(templateID)));
                return Templates[templateID];
            }
        }

        /// <summary>
        /// One of the gift wrappings, at random.
        /// </summary>
        public static itemTemplate generatePresent()
        {
            // ORDER BY RAND() LIMIT 1 picks one template whose name_cct starts with present_gen;
            // getItem then caches it like any other.
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                return getItem(dbClient.ReadInt32("SELECT tid FROM catalogue_items WHERE name_cct LIKE 'present_gen%' ORDER BY RAND() LIMIT 1"));
        }

        /// <summary>
        /// The id of the newest item.
        /// </summary>
        public static int lastItemID
        {
            get
            {
                // MAX(id) over all furniture, read fresh on every call.
                using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                    return dbClient.ReadInt32("SELECT MAX(id) FROM furniture");
            }
        }

        public static cataloguePage getPage(string pageIndex)
        {
            DataRow row;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("indexid", pageIndex);
                row = dbClient.ReadDataRow("SELECT indexid,minrank,name FROM catalogue_pages WHERE indexid = @indexid");
            }
            // null when no page has that index id.
            if (row == null)
                return null;
            cataloguePage Page = new cataloguePage();
            Page.IndexID = Convert.ToInt32(row["indexid"]);
            Page.MinRank = Convert.ToByte(row["minrank"]);
            Page.Name = row["name"].ToString();
            return Page;
        }

        public static catalogueProduct getProduct(string saleCode, int pageID)
        {
            DataRow row;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("code", saleCode);
                dbClient.AddParamWithValue("page", pageID);
                row = dbClient.ReadDataRow("SELECT tid,catalogue_cost_credits FROM catalogue_items WHERE catalogue_name = @code AND catalogue_id_page = @page");
            }
            // null when the sale code is not on that page.
            if (row == null)
                return null;
            catalogueProduct Product = new catalogueProduct();
            // The product's id and template id are both taken from the tid column.
            Product.mID = Product.mTemplateID = Convert.ToInt32(row["tid"]);
            Product.mCost = Convert.ToInt32(row["catalogue_cost_credits"]);
            return Product;
        }

        public static List<catalogueDeal> getDeals(int dealID)
        {
            List<catalogueDeal> Deals = new List<catalogueDeal>();
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("dealid", dealID);
                // Each row is one template and its amount within the deal; an unknown deal id
                // gives an empty list.
                foreach (DataRow row in dbClient.ReadDataTable("SELECT tid,amount FROM catalogue_deals WHERE id = @dealid").Rows)
                {
                    catalogueDeal Deal = new catalogueDeal();
                    Deal.mTemplateID = Convert.ToInt32(row["tid"]);
                    Deal.mItemCount = Convert.ToInt32(row["amount"]);
                    Deals.Add(Deal);
                }
            }
            return Deals;
        }

        /// <summary>
        /// The pages a rank sees: id, tab, name and a char 13 each.
        /// </summary>
        public static string getPageIndex(byte rankID)
        {
            StringBuilder Index = new StringBuilder();
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("rank", rankID);
                // Only pages whose minrank is at most the given rank are listed. Each line is
                // index id, tab, name and char 13; page 5 named Shop gives "5\tShop\r".
                foreach (DataRow row in dbClient.ReadDataTable("SELECT indexid,name FROM catalogue_pages WHERE minrank <= @rank ORDER BY indexid").Rows)
                    Index.Append(row["indexid"] + "\t" + row["name"] + Convert.ToChar(13));
            }
            return Index.ToString();
        }

        /// <summary>
        /// A page: its id and name, then a "p:" line each product (sale code, description, cost,
        /// s or i, sprite, size, colour).
        /// </summary>
        public static string getPageContent(cataloguePage Page)
        {
            // The "i:" and "n:" header lines each end in char 13, as does every product line after
            // them.
            StringBuilder Content = new StringBuilder("i:" + Page.IndexID + Convert.ToChar(13) + "n:" + Page.Name + Convert.ToChar(13));
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("page", Page.IndexID);
                foreach (DataRow row in dbClient.ReadDataTable("SELECT tid,catalogue_name,catalogue_description,catalogue_cost_credits FROM catalogue_items WHERE catalogue_id_page = @page ORDER BY tid").Rows)
                {
                    // This also fills the template cache for later requests.
                    itemTemplate Template = getItem(Convert.ToInt32(row["tid"]));
                    // Fields are separated by tabs, and the doubled tabs leave some fields empty.
                    // The marker is "i" for TypeID 0 and "s" otherwise, and the size is written as
                    // Length,Width.
                    Content.Append("p:" + row["catalogue_name"] + "\t" + row["catalogue_description"] + "\t" + row["catalogue_cost_credits"] + "\t\t" + (Template.TypeID == 0 ? "i" : "s") + "\t" + Template.Sprite + "\t\t" + Template.Length + "," + Template.Width + "\t" + Template.Colour + Convert.ToChar(13));
                }
            }
            return Content.ToString();
        }

        /// <summary>
        /// Sets up the item just bought (the newest): it goes into the present, gets the wallpaper,
        /// floor or landscape value, a linked second teleporter, its dimmer presets, or a pad's
        /// 20 stickies.
        /// </summary>
        public static void handlePurchase(int templateID, int receiverID, int roomID, double value, int presentID)
        {
            itemTemplate Template = getItem(templateID);
            // The highest furniture id is taken as the bought item, so this must run after the
            // purchase has inserted its furniture row.
            int itemID = lastItemID;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("itemid", itemID);
                dbClient.AddParamWithValue("presentid", presentID);
                dbClient.AddParamWithValue("tid", templateID);
                dbClient.AddParamWithValue("ownerid", receiverID);
                dbClient.AddParamWithValue("roomid", roomID);
                // Invariant culture keeps a decimal point, so 1.5 is stored as "1.5" whatever the
                // server's locale.
                dbClient.AddParamWithValue("var", value.ToString(CultureInfo.InvariantCulture));
                // With a present, the bought item is listed under the present id; the teleporter
                // branch adds its partner under the same id.
                if (presentID > 0)
                    dbClient.ExecuteQuery("INSERT INTO furniture_presents(id,itemid) VALUES (@presentid,@itemid)");
                // Only the first matching kind is handled. Wallpaper, landscape and floor come
                // first and take the purchase value, then teleporters, dimmers and sticky pads.
                if (Template.posterString[0] == "wallpaper" || Template.posterString[0] == "landscape" || Template.Sprite == "floor")
                    dbClient.ExecuteQuery("UPDATE furniture SET var = @var WHERE id = @itemid");
                else if (Template.Sprite.Contains("teleport"))
                {
                    // The partner gets the same owner and room and points back at the bought item.
                    // The next UPDATE points the bought item at the partner, using
                    // LAST_INSERT_ID() from this insert.
                    dbClient.ExecuteQuery("INSERT INTO furniture(tid,ownerid,roomid,teleportid) VALUES (@tid,@ownerid,@roomid,@itemid)");
                    dbClient.ExecuteQuery("UPDATE furniture SET teleportid = LAST_INSERT_ID() WHERE id = @itemid");
                    if (presentID > 0)
                        dbClient.ExecuteQuery("INSERT INTO furniture_presents(id,itemid) VALUES (@presentid,LAST_INSERT_ID())");
                }
                else if (Template.Sprite.StartsWith("dimmer_") || Template.Sprite == "roomdimmer")
                    dbClient.ExecuteQuery("INSERT INTO furniture_moodlight(id,roomid) VALUES (@itemid,'0')");
                else if (Template.Sprite.StartsWith("post.it"))
                {
                    // A new pad starts with 20 stickies, kept in its var column.
                    dbClient.AddParamWithValue("stickies", 20);
                    dbClient.ExecuteQuery("UPDATE furniture SET var = @stickies WHERE id = @itemid");
                }
            }
        }

        /// <summary>
        /// A wall position as ":w=x,y l=x,y r" (or l at the end); "" when it is not one.
        /// </summary>
        public static string wallPositionOK(string wallPosition)
        {
            // Each coordinate is one to three digits and the side is l or r. ":w=3,2 l=12,45 r"
            // passes, while a missing side or a four-digit coordinate gives "".
            return Regex.IsMatch(wallPosition, @"^:w=\d{1,3},\d{1,3} l=\d{1,3},\d{1,3} [lr]$") ? wallPosition : "";
        }
    }
}
