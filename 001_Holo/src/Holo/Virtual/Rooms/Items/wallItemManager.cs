/*
 * Keeps a room's wall items in a dictionary keyed by item id, loaded when the room is built from
 * the room's furniture rows that have a wall position. Adding with Place, removing and changing
 * state each write the furniture table and then send the room a message (83, 84 or 85); loading
 * from the database skips both. Reads and changes of the dictionary happen under a lock on it,
 * while database writes and messages happen outside that lock. ToString gives the whole list for
 * the room's item list.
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
    /// The wall items of a room.
    /// </summary>
    public class wallItemManager
    {
        /// <summary>
        /// The room whose id keys the database queries and whose users receive the item messages.
        /// </summary>
        private virtualRoom Room;
        /// <summary>
        /// Item id to item; every member that reads or changes it locks on it.
        /// </summary>
        private Dictionary<int, wallItem> _Items = new Dictionary<int, wallItem>();

        public wallItemManager(virtualRoom Room)
        {
            this.Room = Room;
            // Items loaded here pass Place false, so nothing is written back and no message is
            // sent while the room is being built. The query excludes an empty wallpos, so every
            // loaded row has a position.
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("roomid", Room.roomID);
                foreach (DataRow row in dbClient.ReadDataTable("SELECT id,tid,wallpos,var FROM furniture WHERE roomid = @roomid AND wallpos <> ''").Rows)
                    addItem(Convert.ToInt32(row["id"]), catalogueManager.getItem(Convert.ToInt32(row["tid"])), row["wallpos"].ToString(), row["var"].ToString(), false);
            }
        }

        public bool containsItem(int itemID)
        {
            lock (_Items) return _Items.ContainsKey(itemID);
        }
        public wallItem getItem(int itemID)
        {
            // The dictionary indexer throws when the id is absent, so callers check containsItem
            // first, as toggleItemStatus does.
            lock (_Items) return _Items[itemID];
        }

        /// <summary>
        /// With Place the item comes from the hand: it is saved in the room and the room is told.
        /// An empty position, or an item already on the wall, is not added.
        /// </summary>
        public void addItem(int itemID, itemTemplate Template, string wallPosition, string Var, bool Place)
        {
            wallItem Item = new wallItem(itemID, Template, wallPosition, Var);
            lock (_Items)
            {
                // The check and the add share one lock, so two calls with the same id cannot both
                // add it. A duplicate id or an empty position returns before any database write or
                // message.
                if (wallPosition == "" || _Items.ContainsKey(itemID))
                    return;
                _Items.Add(itemID, Item);
            }
            if (!Place)
                return;
            // Saving sets both the room and the position, which moves the item out of the hand and
            // into this room.
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("itemid", itemID);
                dbClient.AddParamWithValue("roomid", Room.roomID);
                dbClient.AddParamWithValue("wallpos", wallPosition);
                dbClient.ExecuteQuery("UPDATE furniture SET roomid = @roomid,wallpos = @wallpos WHERE id = @itemid");
            }
            // 83 announces the new item in the tab-separated form that wallItem.ToString gives.
            FuseBuilder Message = new FuseBuilder(83);
            Message.Append(Item.ToString());
            Room.SendMessage(Message);
        }

        /// <summary>
        /// With a user id the item goes back to that user's hand; with 0 it is deleted.
        /// </summary>
        public void removeItem(int itemID, int userID)
        {
            // Only an item that was in the room goes further, so a second remove of the same id
            // does nothing.
            lock (_Items)
                if (!_Items.Remove(itemID))
                    return;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("itemid", itemID);
                dbClient.AddParamWithValue("userid", userID);
                // A positive user id puts the item back in that user's hand with roomid 0 and no
                // position; zero or less deletes the row.
                if (userID > 0)
                    dbClient.ExecuteQuery("UPDATE furniture SET roomid = '0',wallpos = '',ownerid = @userid WHERE id = @itemid");
                else
                    dbClient.ExecuteQuery("DELETE FROM furniture WHERE id = @itemid");
                //a dimmer no longer belongs to the room
                dbClient.ExecuteQuery("UPDATE furniture_moodlight SET roomid = '0' WHERE id = @itemid");
            }
            // 84 tells the room the id of the removed item.
            FuseBuilder Message = new FuseBuilder(84);
            Message.Append(itemID);
            Room.SendMessage(Message);
        }

        public void toggleItemStatus(int itemID, int State)
        {
            if (!containsItem(itemID))
                return;
            wallItem Item = getItem(itemID);
            // The state is kept as its decimal text, so 2 becomes "2". It is set in memory first,
            // then saved and sent (85) with the full item string.
            Item.Var = State.ToString();
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("itemid", itemID);
                dbClient.AddParamWithValue("var", Item.Var);
                dbClient.ExecuteQuery("UPDATE furniture SET var = @var WHERE id = @itemid");
            }
            FuseBuilder Message = new FuseBuilder(85);
            Message.Append(Item.ToString());
            Room.SendMessage(Message);
        }

        /// <summary>
        /// Each item ended by char 13 (45).
        /// </summary>
        public override string ToString()
        {
            // Every item, including the last, is followed by char 13, so two items give item, char
            // 13, item, char 13. An empty room gives an empty string. The order follows the
            // dictionary's enumeration.
            StringBuilder List = new StringBuilder();
            lock (_Items)
                foreach (wallItem Item in _Items.Values)
                    List.Append(Item.ToString() + Convert.ToChar(13));
            return List.ToString();
        }
    }
}
