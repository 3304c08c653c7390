/*
 * Handles a user's calls for help and the staff moderation commands of one client. A call is
 * inserted into help_calls, its new id is read back, the caller gets an acknowledgement, and
 * everyone holding the call-receiving right gets the call as callMessage builds it. The staff
 * handlers (pick, change category, answer, follow) all go through staffCall, which checks that
 * right and loads the row in one step. A call counts as pending while picked_by is empty: the
 * pending-list and delete handlers filter on that, and picking changes it. Moderation maps the
 * action to a right, then acts on the whole room or on one named user.
 */
using System;
using System.Data;
using Holo.Managers;
using Holo.Virtual.Users;
using Ion.Storage;

namespace Holo.Source.Virtual
{
    public partial class GameClient
    {
        #region Call for help
        //stored, and sent to the staff who take calls (148)
        private void CALL_FOR_HELP()
        {
            string Message = mRequest.PopString();
            int callID;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("userid", mUser.ID);
                dbClient.AddParamWithValue("username", mUser._Username);
                // A user who is not in a room stores room 0, which FOLLOW_CRYFORHELP later treats
                // as a call with no room to follow.
                dbClient.AddParamWithValue("roomid", mUser.Room == null ? 0 : mUser._roomID);
                dbClient.AddParamWithValue("message", Message);
                dbClient.ExecuteQuery("INSERT INTO help_calls(userid,username,roomid,message,created) VALUES (@userid,@username,@roomid,@message,NOW())");
                // LAST_INSERT_ID is per MySQL connection, so it is read on the same client that
                // ran the insert; another client would not return this call's id.
                callID = dbClient.ReadInt32("SELECT LAST_INSERT_ID()");
            }
            mResponse.Initalize(321);
            SendResponse();
            // callMessage reads the row back, so staff see the stored created time and category
            // rather than values built here.
            userManager.sendToRight("fuse_receive_calls_for_help", callMessage(callID));
        }
        //the call as staff see it
        private FuseBuilder callMessage(int callID)
        {
            DataRow Call;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                Call = dbClient.ReadDataRow("SELECT help_calls.*,rooms.name AS roomname FROM help_calls LEFT JOIN rooms ON rooms.id = roomid WHERE help_calls.id = '" + callID + "'");
            FuseBuilder Message = new FuseBuilder(148);
            // The field order here is the order on the wire: id, category, created, username,
            // message, room id, room name, picker.
            Message.AppendString(callID);
            Message.AppendWired(Call["category"]);
            Message.AppendString(Call["created"]);
            Message.AppendString(Call["username"]);
            Message.AppendString(Call["message"]);
            Message.AppendWired(Call["roomid"]);
            Message.AppendString(Call["roomname"]);
            Message.AppendString(Call["picked_by"]);
            return Message;
        }
        //the user's calls nobody has picked (319)
        private void GET_PENDING_CALLS_FOR_HELP()
        {
            DataTable Calls;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                Calls = dbClient.ReadDataTable("SELECT id,message FROM help_calls WHERE userid = '" + mUser.ID + "' AND picked_by = '' ORDER BY id");
            mResponse.Initalize(319);
            // The count comes first, then an id and message pair for each call; with no pending
            // calls only a zero count is sent.
            mResponse.AppendWired(Calls.Rows.Count);
            foreach (DataRow row in Calls.Rows)
            {
                mResponse.AppendString(row["id"]);
                mResponse.AppendString(row["message"]);
            }
            SendResponse();
        }
        private void DELETE_PENDING_CALLS_FOR_HELP()
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                dbClient.ExecuteQuery("DELETE FROM help_calls WHERE userid = '" + mUser.ID + "' AND picked_by = ''");
            mResponse.Initalize(320);
            SendResponse();
        }
        //the call the staff member names, or null without the right or the call
        private DataRow staffCall(int callID)
        {
            // Every caller of this returns on null, so a request from someone without the right is
            // ignored silently.
            if (!rankManager.containsRight(mUser._Rank, "fuse_receive_calls_for_help"))
                return null;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                return dbClient.ReadDataRow("SELECT * FROM help_calls WHERE id = '" + callID + "'");
        }
        //the staff are told who picked it (149)
        private void PICK_CRYFORHELP()
        {
            int callID = mRequest.PopWiredInt();
            DataRow Call = staffCall(callID);
            // Once a call has a picker, any later pick of the same call does nothing.
            if (Call == null || Call["picked_by"].ToString() != "")
                return;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("name", mUser._Username);
                dbClient.ExecuteQuery("UPDATE help_calls SET picked_by = @name WHERE id = '" + callID + "'");
            }
            FuseBuilder Message = new FuseBuilder(149);
            Message.AppendString(callID);
            Message.AppendString(mUser._Username);
            userManager.sendToRight("fuse_receive_calls_for_help", Message);
        }
        private void CHANGECALLCATEGORY()
        {
            int callID = mRequest.PopWiredInt();
            int categoryID = mRequest.PopWiredInt();
            // staffCall also confirms that the call exists; the category value is stored as given.
            if (staffCall(callID) == null)
                return;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                dbClient.ExecuteQuery("UPDATE help_calls SET category = '" + categoryID + "' WHERE id = '" + callID + "'");
            // The whole call is sent again, so staff views pick up the new category.
            userManager.sendToRight("fuse_receive_calls_for_help", callMessage(callID));
        }
        //the staff's answer to the caller (274)
        private void MESSAGETOCALLER()
        {
            DataRow Call = staffCall(mRequest.PopWiredInt());
            // The text is popped whether or not the call check passed.
            string Text = mRequest.PopString();
            // getUser by the stored user id finds only users who are online; for a caller who is
            // offline, the answer is dropped and not stored.
            virtualUser Caller = Call == null ? null : userManager.getUser(Convert.ToInt32(Call["userid"]));
            if (Caller == null)
                return;
            FuseBuilder Message = new FuseBuilder(274);
            Message.AppendString(Text);
            Caller.Client.SendMessage(Message);
        }
        //to the room the call came from (286)
        private void FOLLOW_CRYFORHELP()
        {
            DataRow Call = staffCall(mRequest.PopWiredInt());
            // Room 0 marks a call made outside any room, so there is nowhere to follow.
            if (Call == null || Convert.ToInt32(Call["roomid"]) == 0)
                return;
            mResponse.Initalize(286);
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                mResponse.AppendBoolean(dbClient.ReadInt32("SELECT publicroom FROM rooms WHERE id = '" + Call["roomid"] + "'") == 1);
            mResponse.AppendWired(Call["roomid"]);
            SendResponse();
        }
        #endregion

        #region Moderation
        //target 0 a user (by name), 1 the room; action 0 alert, 1 kick, 2 ban (hours); each needs its right
        private void MODERATIONACTION()
        {
            int Target = mRequest.PopWiredInt();
            int Action = mRequest.PopWiredInt();
            string Message = mRequest.PopString();
            // A second string is read and discarded, so that the user name and ban hours pop in
            // the right place later.
            mRequest.PopString();
            // The rights array is indexed by the action. For example, Target 1 with Action 2 fails
            // the bounds check below because the room array has only two entries, so a room cannot
            // be banned.
            string[] Rights = Target == 0 ? new string[] { "fuse_alert", "fuse_kick", "fuse_ban" } : new string[] { "fuse_room_alert", "fuse_room_kick" };
            if (Action < 0 || Action >= Rights.Length || !rankManager.containsRight(mUser._Rank, Rights[Action]))
                return;
            if (Target == 1)
            {
                if (mUser.Room == null)
                    return;
                // Every unit gets the notice, the moderator too. On a kick, units whose rank has
                // fuse_room_kick stay, so the moderator and other staff remain.
                foreach (virtualRoomUser Unit in mUser.Room.Units)
                {
                    Unit.User.Client.sendNotice(Message);
                    if (Action == 1 && !rankManager.containsRight(Unit.User._Rank, "fuse_room_kick"))
                        mUser.Room.removeUser(Unit.roomUID, true);
                }
                return;
            }
            // The target's name is read only on the user path, after the right check.
            virtualUser User = userManager.getUser(mRequest.PopString());
            // Only a target with a higher rank is protected; a target of equal rank can be acted
            // on.
            if (User == null || User._Rank > mUser._Rank)
                return;
            if (Action == 2)
            {
                using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                {
                    dbClient.AddParamWithValue("userid", User.ID);
                    dbClient.AddParamWithValue("reason", Message);
                    // The ban hours are read last and added to local server time; for example, 24
                    // gives an expiry one day from now.
                    dbClient.AddParamWithValue("expire", DateTime.Now.AddHours(mRequest.PopWiredInt()));
                    dbClient.ExecuteQuery("INSERT INTO users_bans(userid,reason,ban_expire) VALUES (@userid,@reason,@expire)");
                }
                // The reason is sent before the disconnect, so the banned user gets it.
                FuseBuilder Ban = new FuseBuilder(35);
                Ban.Append(Message);
                User.Client.SendMessage(Ban);
                User.Client.Disconnect(1000);
                return;
            }
            User.Client.sendNotice(Message);
            // Action 0 is only the notice; a kick also removes the user when they are in a room.
            if (Action == 1 && User.Room != null && User.roomUser != null)
                User.Room.removeUser(User.roomUser.roomUID, true);
        }
        #endregion
    }
}
