/*
 * Tracks, for one user, which sound set is in each of a sound machine's four editor slots,
 * mirroring the soundmachine_soundsets table. loadSoundsets has to run before getSoundsets or
 * slotFree report stored sets, since the array starts empty. Adding and removing first move the
 * furniture item between the user's hand and the machine in the database, then update the array.
 */
using System;
using System.Data;
using System.Text;
using Ion.Storage;

namespace Holo.Virtual.Users.Items
{
    /// <summary>
    /// The four sound set slots of a sound machine's editor. A set put in leaves the hand
    /// (roomid -3) and is listed in soundmachine_soundsets.
    /// </summary>
    public class virtualSongEditor
    {
        /// <summary>
        /// The machine whose slots are edited and the user whose hand sets come from and go back
        /// to.
        /// </summary>
        private int machineID, userID;
        /// <summary>
        /// Indexed by slot number 1 to 4, with index 0 unused; 0 marks an empty slot.
        /// </summary>
        private int[] setIDs = new int[5];

        public virtualSongEditor(int machineID, int userID)
        {
            this.machineID = machineID;
            this.userID = userID;
        }

        public void loadSoundsets()
        {
            // Reset first, so slots emptied in the database do not keep old sets; each row then
            // writes its set into its slot's index.
            setIDs = new int[5];
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("machineid", machineID);
                foreach (DataRow row in dbClient.ReadDataTable("SELECT slotid,setid FROM soundmachine_soundsets WHERE machineid = @machineid").Rows)
                    setIDs[Convert.ToInt32(row["slotid"])] = Convert.ToInt32(row["setid"]);
            }
        }

        /// <summary>
        /// The count of filled slots, then each slot and its set (301).
        /// </summary>
        public string getSoundsets()
        {
            // Sets 7 in slot 1 and 9 in slot 3 give VL64(2), VL64(1), VL64(7), VL64(3), VL64(9).
            // The count is known only after the loop, so it is put in front at the end.
            StringBuilder List = new StringBuilder();
            int Count = 0;
            for (int slotID = 1; slotID <= 4; slotID++)
            {
                if (setIDs[slotID] > 0)
                {
                    List.Append(Encoding.encodeVL64(slotID) + Encoding.encodeVL64(setIDs[slotID]));
                    Count++;
                }
            }
            return Encoding.encodeVL64(Count) + List;
        }

        public bool slotFree(int slotID)
        {
            // True for an empty slot, and also for any number outside 1 to 4.
            return slotID < 1 || slotID > 4 || setIDs[slotID] == 0;
        }

        /// <summary>
        /// Takes a sound set of that id from the user's hand into the slot.
        /// </summary>
        public void addSoundset(int setID, int slotID)
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("userid", userID);
                dbClient.AddParamWithValue("machineid", machineID);
                dbClient.AddParamWithValue("slotid", slotID);
                dbClient.AddParamWithValue("setid", setID);
                dbClient.AddParamWithValue("sprite", "sound_set_" + setID);
                // The set has to be in the user's hand: owned by the user, roomid 0, and catalogue
                // name_cct "sound_set_" followed by the id, for example sound_set_12. The first
                // match is taken.
                int itemID = dbClient.ReadInt32("SELECT furniture.id FROM furniture,catalogue_items WHERE ownerid = @userid AND roomid = '0' AND catalogue_items.tid = furniture.tid AND name_cct = @sprite LIMIT 1");
                // With no match the database and the slots stay unchanged.
                if (itemID == 0)
                    return;
                dbClient.AddParamWithValue("itemid", itemID);
                // Roomid -3 takes the item out of the hand, and the soundset row links it to the
                // slot so removeSoundset can find it again. The array changes only after both
                // writes.
                dbClient.ExecuteQuery("UPDATE furniture SET roomid = '-3' WHERE id = @itemid");
                dbClient.ExecuteQuery("INSERT INTO soundmachine_soundsets(machineid,slotid,setid,itemid) VALUES (@machineid,@slotid,@setid,@itemid)");
            }
            setIDs[slotID] = setID;
        }

        /// <summary>
        /// The set in the slot goes back to the user's hand.
        /// </summary>
        public void removeSoundset(int slotID)
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("userid", userID);
                dbClient.AddParamWithValue("machineid", machineID);
                dbClient.AddParamWithValue("slotid", slotID);
                // The update reaches the item through the slot's soundset row, so it has to run
                // before that row is deleted. The item goes back to roomid 0 with this user as
                // owner.
                dbClient.ExecuteQuery("UPDATE furniture,soundmachine_soundsets SET roomid = '0',ownerid = @userid WHERE furniture.id = itemid AND machineid = @machineid AND slotid = @slotid");
                dbClient.ExecuteQuery("DELETE FROM soundmachine_soundsets WHERE machineid = @machineid AND slotid = @slotid");
            }
            // Cleared in memory as well, so slotFree reports the slot as free.
            setIDs[slotID] = 0;
        }
    }
}
