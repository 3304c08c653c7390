/*
 * Keeps a room's floor items in memory, keyed by id and loaded from furniture rows with an empty
 * wallpos, in step with the database and the room's walk map. placeItem, relocateItem and
 * removeItem each update the dictionary, save or delete the row, call Room.refreshCollision and
 * send the change to the room. applyCollision is the path by which item footprints reach the state
 * and height grids. Readers take a locked copy of the items, so their loops run without holding
 * the lock.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Holo.Managers;
using Holo.Source.Virtual.Catalogue;
using Ion.Storage;

namespace Holo.Virtual.Rooms.Items
{
    /// <summary>
    /// The floor items of a room. Placing, moving and removing change the tiles walking uses.
    /// </summary>
    public class floorItemManager
    {
        private virtualRoom Room;
        private Dictionary<int, floorItem> _Items = new Dictionary<int, floorItem>();
        /// <summary>
        /// The sound machine or jukebox in the room; 0 when there is none.
        /// </summary>
        public int soundMachineID;

        public floorItemManager(virtualRoom Room)
        {
            this.Room = Room;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("roomid", Room.roomID);
                foreach (DataRow row in dbClient.ReadDataTable("SELECT id,tid,x,y,z,h,var FROM furniture WHERE roomid = @roomid AND wallpos = ''").Rows)
                    addItem(new floorItem(Convert.ToInt32(row["id"]), catalogueManager.getItem(Convert.ToInt32(row["tid"])), Convert.ToInt32(row["x"]), Convert.ToInt32(row["y"]), Convert.ToInt32(row["z"]), Convert.ToDouble(row["h"]), row["var"].ToString()));
            }
        }

        private void addItem(floorItem Item)
        {
            // When a room has several sound machines or jukeboxes, the last one added is the one
            // recorded.
            if (Item.Template.SoundMachine || Item.Template.Jukebox)
                soundMachineID = Item.ID;
            lock (_Items)
                _Items[Item.ID] = Item;
        }

        public bool containsItem(int itemID)
        {
            lock (_Items) return _Items.ContainsKey(itemID);
        }
        public floorItem getItem(int itemID)
        {
            // The dictionary indexer throws for an unknown id; callers that are unsure use
            // containsItem first.
            lock (_Items) return _Items[itemID];
        }
        private List<floorItem> Items
        {
            get { lock (_Items) return new List<floorItem>(_Items.Values); }
        }
        /// <summary>
        /// The seat or bed whose own tile this is, or null.
        /// </summary>
        public floorItem getSeat(int X, int Y)
        {
            // Only the item's origin tile matches, not the other tiles it covers.
            foreach (floorItem Item in Items)
                if (Item.X == X && Item.Y == Y && (Item.TypeID == 2 || Item.TypeID == 3))
                    return Item;
            return null;
        }

        /// <summary>
        /// Type 1 blocks its tiles, seats, beds and doors (2, 3, 5) are only a goal, and type 4 can
        /// be walked on at its top.
        /// </summary>
        public void applyCollision(byte[,] State, double[,] Height)
        {
            foreach (floorItem Item in Items)
            {
                // The footprint is clipped at the far edges of the grid, so an item overhanging
                // the map only affects the tiles inside it.
                for (int x = Item.X; x < Item.X + Item.lengthX && x < State.GetLength(0); x++)
                {
                    for (int y = Item.Y; y < Item.Y + Item.lengthY && y < State.GetLength(1); y++)
                    {
                        // Math.Max keeps the highest top, so where several type 4 items overlap,
                        // the tallest sets the walking height.
                        if (Item.TypeID == 4)
                            Height[x, y] = Math.Max(Height[x, y], Item.H + Item.Top);
                        else if (State[x, y] != 0)
                            State[x, y] = (byte)(Item.TypeID == 1 ? 0 : 2);
                    }
                }
            }
        }

        /// <summary>
        /// True when every tile the item covers is free floor.
        /// </summary>
        private bool tilesFree(floorItem Item)
        {
            for (int x = Item.X; x < Item.X + Item.lengthX; x++)
                for (int y = Item.Y; y < Item.Y + Item.lengthY; y++)
                    if (x >= Room.sqSTATE.GetLength(0) || y >= Room.sqSTATE.GetLength(1) || x < 0 || y < 0 || Room.sqSTATE[x, y] != 1)
                        return false;
            return true;
        }

        /// <summary>
        /// Puts an item from the hand on free tiles of the floor.
        /// </summary>
        public void placeItem(int itemID, int templateID, int x, int y, byte typeID, byte rotation)
        {
            floorItem Item = new floorItem(itemID, catalogueManager.getItem(templateID), x, y, rotation, 0, "");
            if (!tilesFree(Item))
                return;
            // The height is taken from the origin tile only.
            Item.H = Room.sqHEIGHT[x, y];
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("itemid", itemID);
                // The item keeps the var stored in its row, so any state it had in the hand
                // carries over.
                Item.Var = dbClient.ReadString("SELECT var FROM furniture WHERE id = @itemid");
                saveItem(dbClient, Item);
            }
            addItem(Item);
            // Collision is refreshed before the broadcast, so the walk map includes the new item
            // as soon as others see it.
            Room.refreshCollision();
            FuseBuilder Message = new FuseBuilder(93);
            Message.Append(Item.ToString());
            Room.SendMessage(Message);
        }

        public void relocateItem(int itemID, int x, int y, byte rotation)
        {
            // Only the new origin is bounds-checked here; tilesFree checks the rest of the
            // footprint.
            if (x >= Room.sqSTATE.GetLength(0) || y >= Room.sqSTATE.GetLength(1) || x < 0 || y < 0)
                return;
            floorItem Item = getItem(itemID);
            // The item is taken out and collision rebuilt first, so its own current tiles read as
            // free for the check below.
            lock (_Items)
                _Items.Remove(itemID);
            Room.refreshCollision();
            //the item's own tiles count as free
            if (!tilesFree(new floorItem(itemID, Item.Template, x, y, rotation, 0, "")))
            {
                // On failure the item goes back unchanged and no message is sent.
                addItem(Item);
                Room.refreshCollision();
                return;
            }
            Item.X = x;
            Item.Y = y;
            Item.Z = rotation;
            // The height comes from the new origin tile.
            Item.H = Room.sqHEIGHT[x, y];
            addItem(Item);
            Room.refreshCollision();
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                saveItem(dbClient, Item);
            FuseBuilder Message = new FuseBuilder(95);
            Message.Append(Item.ToString());
            Room.SendMessage(Message);
        }

        private void saveItem(DatabaseClient dbClient, floorItem Item)
        {
            dbClient.AddParamWithValue("itemid", Item.ID);
            dbClient.AddParamWithValue("roomid", Room.roomID);
            dbClient.AddParamWithValue("x", Item.X);
            dbClient.AddParamWithValue("y", Item.Y);
            dbClient.AddParamWithValue("z", Item.Z);
            dbClient.AddParamWithValue("h", Item.H);
            // An empty wallpos marks the row as a floor item, which is what the constructor's
            // query loads.
            dbClient.ExecuteQuery("UPDATE furniture SET roomid = @roomid,x = @x,y = @y,z = @z,h = @h,wallpos = '' WHERE id = @itemid");
        }

        /// <summary>
        /// With a user id the item goes back to that user's hand; with 0 it is deleted.
        /// </summary>
        public void removeItem(int itemID, int userID)
        {
            // An unknown id returns before any database change or message.
            lock (_Items)
                if (!_Items.Remove(itemID))
                    return;
            if (soundMachineID == itemID)
                soundMachineID = 0;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("itemid", itemID);
                dbClient.AddParamWithValue("userid", userID);
                // A positive user id moves the row out of the room (roomid 0) into that user's
                // ownership; 0 or a negative id deletes it.
                if (userID > 0)
                    dbClient.ExecuteQuery("UPDATE furniture SET roomid = '0',ownerid = @userid WHERE id = @itemid");
                else
                    dbClient.ExecuteQuery("DELETE FROM furniture WHERE id = @itemid");
            }
            Room.refreshCollision();
            FuseBuilder Message = new FuseBuilder(94);
            Message.Append(itemID);
            Room.SendMessage(Message);
        }

        /// <summary>
        /// A new state for the item; only users with rights change it.
        /// </summary>
        public void toggleItemStatus(int itemID, string Data, bool hasRights)
        {
            // Without rights, or for an unknown item, nothing is stored or sent; Data is stored as
            // given.
            if (!hasRights || !containsItem(itemID))
                return;
            getItem(itemID).Var = Data;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("itemid", itemID);
                dbClient.AddParamWithValue("var", Data);
                dbClient.ExecuteQuery("UPDATE furniture SET var = @var WHERE id = @itemid");
            }
            FuseBuilder Message = new FuseBuilder(88);
            Message.AppendString(itemID);
            Message.AppendString(Data);
            Room.SendMessage(Message);
        }

        /// <summary>
        /// The count, then each item (32).
        /// </summary>
        public override string ToString()
        {
            // One snapshot supplies both the count and the entries, so they always agree.
            List<floorItem> Items = this.Items;
            StringBuilder List = new StringBuilder(Encoding.encodeVL64(Items.Count));
            foreach (floorItem Item in Items)
                List.Append(Item.ToString());
            return List.ToString();
        }
    }
}
