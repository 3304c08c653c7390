/*
 * Handles client requests for the account, entering and leaving rooms, walking and gestures, chat,
 * room rights, groups and the messenger. Each handler reads its arguments from mRequest in the
 * order the client sent them. It then either fills mResponse and calls SendResponse to answer this
 * client, or builds a FuseBuilder and sends it to the room or to other users' clients. Most room
 * actions first check mUser.Room and mUser.roomUser and do nothing when either is missing.
 * Entering is two steps: enterRoom records the target room and access flags and answers, and
 * G_STAT later adds the user to the loaded room.
 */
using System;
using System.Data;
using Holo.Managers;
using Holo.Source.Aleeda_Plugin.Command_Handling;
using Holo.Virtual.Rooms;
using Holo.Virtual.Users;
using Ion.Storage;

namespace Holo.Source.Virtual
{
    public partial class GameClient
    {
        #region Account
        private void TEST_LATENCY()
        {
            mResponse.Initalize(354);
            // The integer the client sent is sent straight back under header 354.
            mResponse.AppendWired(mRequest.PopWiredInt());
            SendResponse();
        }
        //wear badges: pairs of slot and badge, the others come off
        private void SETBADGE()
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("userid", mUser.ID);
                // Every badge of the user gets slot 0 first, and the loop then sets only the named
                // ones, so a request with no pairs leaves no badge in a slot.
                dbClient.ExecuteQuery("UPDATE users_badges SET slotid = '0' WHERE userid = @userid");
                // Loops while unread content remains, reading a wired int slot and then a string
                // badge id on each pass; a badge id the user lacks matches no row and changes
                // nothing.
                while (mRequest.GetRestContent() != "")
                {
                    dbClient.AddParamWithValue("slotid", mRequest.PopWiredInt());
                    dbClient.AddParamWithValue("badgeid", mRequest.PopString());
                    dbClient.ExecuteQuery("UPDATE users_badges SET slotid = @slotid WHERE userid = @userid AND badgeid = @badgeid");
                }
            }
            // Called after the updates so it works from the new slots.
            mUser.refreshBadges();
        }
        private void GET_USER_TAGS()
        {
            // The user id comes from the request, so the tags of any user can be asked for, not
            // only one's own.
            int userID = mRequest.PopWiredInt();
            DataTable Tags;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("userid", userID);
                Tags = dbClient.ReadDataTable("SELECT tag FROM users_tags WHERE userid = @userid ORDER BY tag");
            }
            mResponse.Initalize(350);
            mResponse.AppendWired(userID);
            // Count first, then one string per tag in alphabetical order; a user with no tags gets
            // the id and 0.
            mResponse.AppendWired(Tags.Rows.Count);
            foreach (DataRow row in Tags.Rows)
                mResponse.AppendString(row["tag"]);
            SendResponse();
        }
        private void GET_GROUP_DETAILS()
        {
            DataRow Group;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("groupid", mRequest.PopWiredInt());
                Group = dbClient.ReadDataRow("SELECT id,name,description,roomid FROM groups_details WHERE id = @groupid");
            }
            mResponse.Initalize(311);
            // An unknown group id gets a reply of just -1 in place of the four fields.
            if (Group == null)
                mResponse.AppendWired(-1);
            else
            {
                mResponse.AppendWired(Group["id"]);
                mResponse.AppendString(Group["name"]);
                mResponse.AppendString(Group["description"]);
                mResponse.AppendWired(Group["roomid"]);
            }
            SendResponse();
        }
        //the revision of each item sprite
        private void GET_FURNI_REVISIONS()
        {
            DataTable Items;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                Items = dbClient.ReadDataTable("SELECT name_cct,revision FROM catalogue_items ORDER BY tid");
            mResponse.Initalize(295);
            // Count first, then a sprite name and revision pair for each catalogue item, in
            // template id order.
            mResponse.AppendWired(Items.Rows.Count);
            foreach (DataRow row in Items.Rows)
            {
                mResponse.AppendString(row["name_cct"]);
                mResponse.AppendWired(row["revision"]);
            }
            SendResponse();
        }
        #endregion

        #region Enter and leave rooms
        //leaves the room the user is in, if any
        private void leaveRoom()
        {
            // The removal needs both a room and a room user; with a room but no room user, only
            // Room is cleared below.
            if (mUser.Room != null && mUser.roomUser != null)
                mUser.Room.removeUser(mUser.roomUser.roomUID, false);
            mUser.Room = null;
        }
        //public rooms are entered at once (69), guest rooms go on with TRYFLAT (19)
        private void enterRoom(int roomID, bool isPublicroom)
        {
            string Model;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("roomid", roomID);
                dbClient.AddParamWithValue("publicroom", isPublicroom ? 1 : 0);
                // Selecting on both id and publicroom means a guest room id sent as public, or the
                // reverse, finds no model.
                Model = dbClient.ReadString("SELECT model FROM rooms WHERE id = @roomid AND publicroom = @publicroom");
            }
            // An empty model means no matching room; the request ends before the current room is
            // left, so a bad id keeps the user where they are.
            if (Model == "")
                return;
            leaveRoom();
            mUser._roomID = roomID;
            mUser._inPublicroom = isPublicroom;
            // Access state for the new room: primary access starts refused, and secondary access
            // is granted at once only for public rooms, while guest rooms wait for it, for example
            // from LETUSERIN.
            mUser._ROOMACCESS_PRIMARY_OK = false;
            mUser._ROOMACCESS_SECONDARY_OK = isPublicroom;
            // Owner and rights flags from the previous room are cleared.
            mUser._isOwner = mUser._hasRights = false;
            if (isPublicroom)
            {
                // The public reply carries "model_" plus the model name, then the room id.
                mResponse.Initalize(69);
                mResponse.AppendString("model_" + Model);
                mResponse.AppendWired(roomID);
            }
            else
                mResponse.Initalize(19);
            SendResponse();
        }
        private void room_directory()
        {
            // The public flag comes before the id in the request, so it is popped into a local
            // before the id is popped.
            bool isPublicroom = mRequest.PopBase64Boolean();
            enterRoom(mRequest.PopWiredInt(), isPublicroom);
        }
        //into the room the teleporter leads to
        private void GOVIADOOR()
        {
            // _teleporterID 0 means there is no teleporter to use; the teleporter's room is
            // entered as a guest room.
            if (mUser._teleporterID == 0)
                return;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                enterRoom(dbClient.ReadInt32("SELECT roomid FROM furniture WHERE id = '" + mUser._teleporterID + "'"), false);
        }
        private void QUIT()
        {
            leaveRoom();
            // leaveRoom keeps _roomID as it was; QUIT also sets it to 0, so no room is recorded
            // for the user.
            mUser._roomID = 0;
        }
        //walk to the door and leave there
        private void GOAWAY()
        {
            if (mUser.Room == null || mUser.roomUser == null)
                return;
            // walkDoor marks this walk as one that leaves at the door; MOVE sets it back to false,
            // so a later normal walk cancels the leaving.
            mUser.roomUser.walkDoor = true;
            mUser.Room.moveUser(mUser.roomUser, mUser.Room.doorX, mUser.Room.doorY, true, false);
        }
        private void G_ITEMS()
        {
            if (mUser.Room == null)
                return;
            mResponse.Initalize(45);
            // The string form of the room's wall item manager is the whole payload.
            mResponse.Append(mUser.Room.wallItemManager.ToString());
            SendResponse();
        }
        //the user steps into the room
        private void G_STAT()
        {
            // Skipped when the user already has a room user, so a repeated request does not add
            // them twice.
            if (mUser.Room == null || mUser.roomUser != null)
                return;
            mUser.Room.addUser(mUser);
        }
        //answer to the doorbell: the name, then yes or no
        private void LETUSERIN()
        {
            // Only a user with rights who is in a room can answer the doorbell.
            if (mUser.Room == null || !mUser._hasRights)
                return;
            // The name is read before the yes or no flag, in request order.
            virtualUser User = userManager.getUser(mRequest.PopString());
            bool letIn = mRequest.PopBase64Boolean();
            // The asker must be waiting for this same room, with _roomID set by enterRoom, and not
            // yet be inside any room; otherwise nothing is sent.
            if (User == null || User._roomID != mUser._roomID || User.Room != null)
                return;
            // letIn grants or refuses the asker's secondary access; the asker then gets header 41
            // on yes or 131 on no.
            User._ROOMACCESS_SECONDARY_OK = letIn;
            User.Client.SendMessage(new FuseBuilder(letIn ? 41 : 131));
        }
        #endregion

        #region Walk and gesture
        private void MOVE()
        {
            // walkLock blocks new walks while it is set.
            if (mUser.Room == null || mUser.roomUser == null || mUser.roomUser.walkLock)
                return;
            // The target tile comes as two base64 ints, X then Y.
            int X = mRequest.PopBase64Int();
            int Y = mRequest.PopBase64Int();
            mUser.roomUser.walkDoor = false;
            mUser.Room.moveUser(mUser.roomUser, X, Y, true, false);
        }
        private void STOP()
        {
            if (mUser.Room == null || mUser.roomUser == null)
                return;
            // The whole request content names what to stop: Dance removes dance, CarryItem removes
            // carryd, and any other content only refreshes.
            if (mRequest.Content == "Dance")
                mUser.statusManager.removeStatus("dance");
            else if (mRequest.Content == "CarryItem")
                mUser.statusManager.removeStatus("carryd");
            mUser.statusManager.Refresh();
        }
        //"x y": turn to that tile
        private void LOOKTO()
        {
            // Ignored while walking (goalX is not -1), sitting or lying.
            if (mUser.Room == null || mUser.roomUser == null || mUser.roomUser.goalX != -1 || mUser.statusManager.containsStatus("sit") || mUser.statusManager.containsStatus("lay"))
                return;
            string[] XY = mRequest.Content.Split(' ');
            // Both Z1 and Z2 take the direction from the user's tile to the tile given.
            mUser.roomUser.Z1 = mUser.roomUser.Z2 = virtualRoom.Rotation(mUser.roomUser.X, mUser.roomUser.Y, int.Parse(XY[0]), int.Parse(XY[1]));
            mUser.roomUser.Refresh();
        }
        private void WAVE()
        {
            if (mUser.Room == null || mUser.roomUser == null)
                return;
            // The wave's length is the config value statuses.wave.duration.
            mUser.statusManager.handleStatus("wave", "", Eucalypt.Config.TryParseInt32("statuses.wave.duration"));
            mUser.statusManager.Refresh();
        }
        //no content is the plain dance, else the dance's number
        private void DANCE()
        {
            if (mUser.Room == null || mUser.roomUser == null || mUser.statusManager.containsStatus("sit") || mUser.statusManager.containsStatus("lay"))
                return;
            // The carried item is removed first, so a user does not dance and carry at once.
            mUser.statusManager.removeStatus("carryd");
            // Empty content gives dance an empty value; otherwise the wired int becomes the value,
            // so 2 gives "2".
            mUser.statusManager.addStatus("dance", mRequest.Content == "" ? "" : mRequest.PopWiredInt().ToString());
            mUser.statusManager.Refresh();
        }
        private void CARRYDRINK()
        {
            if (mUser.Room == null || mUser.roomUser == null)
                return;
            // The raw request content is passed on as the item.
            mUser.statusManager.carryItem(mRequest.Content);
        }
        private void USER_START_TYPING()
        {
            sendTyping(true);
        }
        private void USER_CANCEL_TYPING()
        {
            sendTyping(false);
        }
        private void sendTyping(bool Typing)
        {
            if (mUser.Room == null || mUser.roomUser == null)
                return;
            // Header 361 goes to the whole room with the room user's id and the typing flag.
            FuseBuilder Message = new FuseBuilder(361);
            Message.AppendWired(mUser.roomUser.roomUID);
            Message.AppendBoolean(Typing);
            mUser.Room.SendMessage(Message);
        }
        #endregion

        #region Talk
        private void CHAT()
        {
            // Chat uses header 24, shout 26 and whisper 25; all three pass through sendChat.
            sendChat(24, mRequest.PopString(), null);
        }
        private void SHOUT()
        {
            sendChat(26, mRequest.PopString(), null);
        }
        //"name text": only the receiver and the speaker hear it
        private void WHISPER()
        {
            string Text = mRequest.PopString();
            // The first space splits receiver from text: "max hi there" whispers "hi there" to
            // max. No space, or a space at index 0, sends nothing.
            int Space = Text.IndexOf(' ');
            if (Space > 0)
                sendChat(25, Text.Substring(Space + 1), Text.Substring(0, Space));
        }
        //text starting with ':' is a command
        private void sendChat(int Header, string Text, string Receiver)
        {
            if (mUser.Room == null || mUser.roomUser == null)
                return;
            // A ':' text is kept out of chat only when BoolCommand returns true; otherwise it is
            // sent as normal chat.
            if (Text.StartsWith(":") && new Commands(mUser).BoolCommand(Text.Substring(1)))
                return;
            FuseBuilder Message = new FuseBuilder(Header);
            Message.AppendWired(mUser.roomUser.roomUID);
            // Swear words are filtered only in the text sent, not in the command check above.
            Message.AppendString(stringManager.filterSwearwords(Text));
            // Receiver is null for chat and shout, and the target's name for a whisper.
            mUser.Room.sendChat(mUser, Message, Receiver);
        }
        #endregion

        #region Rights, kick and ban
        private virtualRoomUser targetRoomUser(bool needsOwner)
        {
            // needsOwner true demands _isOwner (rights and ban); false needs only _hasRights
            // (kick).
            if (mUser.Room == null || mUser.roomUser == null || (needsOwner ? !mUser._isOwner : !mUser._hasRights))
                return null;
            // The target is named by the whole request content.
            virtualRoomUser Target = mUser.Room.getRoomUser(mRequest.Content);
            // An owner is never returned, so the owner cannot be kicked, banned or have rights
            // changed.
            return Target == null || Target.User._isOwner ? null : Target;
        }
        private void ASSIGNRIGHTS()
        {
            setRights(true);
        }
        private void REMOVERIGHTS()
        {
            setRights(false);
        }
        private void setRights(bool hasRights)
        {
            virtualRoomUser Target = targetRoomUser(true);
            // Nothing happens when the target already has the requested state, so a row is not
            // inserted twice or deleted when absent.
            if (Target == null || Target.User._hasRights == hasRights)
                return;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("roomid", mUser._roomID);
                dbClient.AddParamWithValue("userid", Target.User.ID);
                dbClient.ExecuteQuery(hasRights ? "INSERT INTO room_rights(roomid,userid) VALUES (@roomid,@userid)" : "DELETE FROM room_rights WHERE roomid = @roomid AND userid = @userid");
            }
            // After the database change, the in-memory flag, the target's notice (42 given, 43
            // removed) and the flatctrl status follow, and Refresh shows the status in the room.
            Target.User._hasRights = hasRights;
            Target.User.Client.SendMessage(new FuseBuilder(hasRights ? 42 : 43));
            if (hasRights)
                Target.statusManager.addStatus("flatctrl", "");
            else
                Target.statusManager.removeStatus("flatctrl");
            Target.Refresh();
        }
        private void KICKUSER()
        {
            virtualRoomUser Target = targetRoomUser(false);
            if (Target != null)
                mUser.Room.removeUser(Target.roomUID, true);
        }
        //kicked, and kept out for 15 minutes
        private void BANUSER()
        {
            virtualRoomUser Target = targetRoomUser(true);
            if (Target == null)
                return;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("roomid", mUser._roomID);
                dbClient.AddParamWithValue("userid", Target.User.ID);
                // The expiry is the server's local time plus 15 minutes.
                dbClient.AddParamWithValue("expire", DateTime.Now.AddMinutes(15));
                dbClient.ExecuteQuery("INSERT INTO room_bans(roomid,userid,ban_expire) VALUES (@roomid,@userid,@expire)");
            }
            // The ban row is written before the user is removed with the same kick call as
            // KICKUSER.
            mUser.Room.removeUser(Target.roomUID, true);
        }
        #endregion

        #region Groups and pool
        //the badge of each group with a member in the room
        private void GET_GROUP_BADGES()
        {
            if (mUser.Room == null)
                return;
            DataTable Groups;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("roomid", mUser._roomID);
                // Joins users whose roomid column is this room to their groups; DISTINCT lists a
                // group once however many members are present.
                Groups = dbClient.ReadDataTable("SELECT DISTINCT groups_details.id,badge FROM groups_details,users WHERE users.roomid = @roomid AND users.groupid = groups_details.id ORDER BY groups_details.id");
            }
            mResponse.Initalize(309);
            mResponse.AppendWired(Groups.Rows.Count);
            foreach (DataRow row in Groups.Rows)
            {
                mResponse.AppendWired(row["id"]);
                mResponse.AppendString(row["badge"]);
            }
            SendResponse();
        }
        //the swimsuit's figure, shown to the room
        private void SWIMSUIT()
        {
            if (mUser.Room == null || mUser.roomUser == null)
                return;
            // The whole request content is the swim figure; it is kept on the user and in the
            // database before the room is told.
            mUser._figureSwim = mRequest.Content;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("figure", mUser._figureSwim);
                dbClient.ExecuteQuery("UPDATE users SET figure_swim = @figure WHERE id = '" + mUser.ID + "'");
            }
            FuseBuilder Message = new FuseBuilder(28);
            // detailsString is read after _figureSwim has been set.
            Message.Append(mUser.roomUser.detailsString);
            mUser.Room.SendMessage(Message);
        }
        #endregion

        #region Messenger
        //the count, the friends' ids, then the text: they are asked to the sender's room
        private void FRIEND_INVITE()
        {
            // The count sizes the array, and all ids are read before the text, in request order.
            int[] userIDs = new int[mRequest.PopWiredInt()];
            for (int i = 0; i < userIDs.Length; i++)
                userIDs[i] = mRequest.PopWiredInt();
            FuseBuilder Message = new FuseBuilder(135);
            Message.AppendWired(mUser.ID);
            Message.AppendString(stringManager.filterSwearwords(mRequest.PopString()));
            foreach (int userID in userIDs)
                if (mUser.Messenger.containsOnlineBuddy(userID))
                    userManager.getUser(userID).Client.SendMessage(Message);
        }
        //to a friend's room (286), or why not (260: 0 no friend, 1 offline, 2 in no room)
        private void FOLLOW_FRIEND()
        {
            int userID = mRequest.PopWiredInt();
            virtualUser Friend = userManager.getUser(userID);
            // Checks run in order: a non-friend gives 0 even if offline, an offline friend 1, an
            // online friend in no room 2, and -1 means every check passed.
            int Error = !mUser.Messenger.hasFriendship(userID) ? 0 : Friend == null ? 1 : Friend.Room == null ? 2 : -1;
            if (Error != -1)
            {
                mResponse.Initalize(260);
                mResponse.AppendWired(Error);
            }
            else
            {
                mResponse.Initalize(286);
                // The reply carries whether the friend's room is public, then its id.
                mResponse.AppendBoolean(Friend._inPublicroom);
                mResponse.AppendWired(Friend._roomID);
            }
            SendResponse();
        }
        #endregion
    }
}
