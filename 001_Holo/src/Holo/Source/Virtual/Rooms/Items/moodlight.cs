/*
 * Reads and writes the dimmer row of one room in furniture_moodlight, and keeps the dimmer's
 * furniture var and any loaded wall item in step with it. getSettings encodes the current preset
 * and all three presets. setSettings updates the row, reads it back, builds the item var from the
 * stored state and pushes it to the room. Presets are stored as the comma-separated text
 * "type,colour,darkness".
 */
using System;
using System.Data;
using Holo.Managers;
using Holo.Virtual.Rooms;
using Holo.Virtual.Rooms.Items;
using Ion.Storage;

namespace Holo.Source.Virtual.Rooms.Items
{
    /// <summary>
    /// The room dimmer of a room: three presets ("type,colour,darkness") and the one in use.
    /// </summary>
    public static class moodlight
    {
        /// <summary>
        /// null when the room has no dimmer.
        /// </summary>
        public static string getSettings(int roomID)
        {
            DataRow row;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("roomid", roomID);
                row = dbClient.ReadDataRow("SELECT * FROM furniture_moodlight WHERE roomid = @roomid");
            }
            if (row == null)
                return null;
            // The preset count is fixed at 3 and is followed by the number of the current preset.
            string Settings = Encoding.encodeVL64(3) + Encoding.encodeVL64(Convert.ToInt32(row["current_preset"]));
            for (int i = 1; i <= 3; i++)
            {
                // Type and darkness go through int.Parse, so a preset whose first or third part is
                // not a number throws here.
                string[] Preset = row["preset_" + i].ToString().Split(',');
                // For example, preset 2 stored as "1,c,80" is appended as VL64(2), VL64(1), "c",
                // char 2, VL64(80).
                Settings += Encoding.encodeVL64(i) + Encoding.encodeVL64(int.Parse(Preset[0])) + Preset[1] + Convert.ToChar(2) + Encoding.encodeVL64(int.Parse(Preset[2]));
            }
            return Settings;
        }

        /// <summary>
        /// Enabled: the preset is stored and shown, and the dimmer is on; otherwise the dimmer is
        /// switched on or off. The dimmer's state goes to the room as a wall item update.
        /// </summary>
        public static void setSettings(int roomID, bool enabled, int presetNumber, int presetType, string presetColor, int presetDarkness)
        {
            DataRow row;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("roomid", roomID);
                dbClient.AddParamWithValue("enabled", enabled ? 1 : 0);
                dbClient.AddParamWithValue("current", presetNumber);
                // The preset text is built on every call but used only by the enabled branch.
                dbClient.AddParamWithValue("preset", presetType + "," + presetColor + "," + presetDarkness);
                if (enabled)
                    dbClient.ExecuteQuery("UPDATE furniture_moodlight SET enabled = @enabled,current_preset = @current,preset_" + presetNumber + " = @preset WHERE roomid = @roomid");
                else
                    dbClient.ExecuteQuery("UPDATE furniture_moodlight SET enabled = 1 - enabled WHERE roomid = @roomid");
                // The row is read back so that the code below uses the stored state, including the
                // result of the toggle.
                row = dbClient.ReadDataRow("SELECT * FROM furniture_moodlight WHERE roomid = @roomid");
                if (row == null)
                    return;
                // The parameter is overwritten with the stored state, so the var below reflects
                // the real switch position.
                enabled = Convert.ToInt32(row["enabled"]) == 1;
                dbClient.AddParamWithValue("itemid", row["id"]);
                // For example, a dimmer that is on, with current preset 2 stored as "1,c,80", gets
                // the var "2,2,1,c,80"; a dimmer that is off starts with 1.
                dbClient.AddParamWithValue("var", (enabled ? 2 : 1) + "," + row["current_preset"] + "," + row["preset_" + row["current_preset"]]);
                dbClient.ExecuteQuery("UPDATE furniture SET var = @var WHERE id = @itemid");
            }
            int itemID = Convert.ToInt32(row["id"]);
            // The live item is updated only when the room is loaded and holds the item; otherwise
            // only the database changes.
            if (roomManager.containsRoom(roomID) && roomManager.getRoom(roomID).wallItemManager.containsItem(itemID))
            {
                virtualRoom Room = roomManager.getRoom(roomID);
                wallItem Item = Room.wallItemManager.getItem(itemID);
                Item.Var = (enabled ? 2 : 1) + "," + row["current_preset"] + "," + row["preset_" + row["current_preset"]];
                FuseBuilder Message = new FuseBuilder(85);
                Message.Append(Item.ToString());
                Room.SendMessage(Message);
            }
        }
    }
}
