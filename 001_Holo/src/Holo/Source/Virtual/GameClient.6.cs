/*
 * Handles navigator, guest room management, room event and catalogue requests. Navigator lookups
 * either pass on to virtualUser methods or query the rooms table and answer on mResponse. Changes
 * to a room's settings or category first pass controlsRoom, while ratings and events depend on the
 * in-room flags _isOwner and _inPublicroom set for the current room. Event changes are sent to the
 * whole room through sendEvent, and catalogue pages are limited by the user's rank.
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
        #region Navigator
        private void NAVIGATE()
        {
            // NAVIGATE, SUSERF and GETFVRF pass mUser.UserSearchID instead of reading the request.
            mUser.NavigatorSearch(mUser.UserSearchID);
        }
        private void GETUSERFLATCATS()
        {
            mResponse.Initalize(221);
            mResponse.Append(virtualUser.GetGuestRoomCategories(mUser._Rank));
            SendResponse();
        }
        private void GET_RECOMMENDED_ROOMS()
        {
            mUser.ProcessPacketFo();
        }
        private void SUSERF()
        {
            mUser.GetOwnRooms(mUser.UserSearchID);
        }
        private void GETFVRF()
        {
            mUser.GetFavourites(mUser.UserSearchID);
        }
        //guest rooms whose name or owner holds the text (55)
        private void SRCHF()
        {
            DataTable Rooms;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                // The text is wrapped in % for LIKE, so it matches anywhere in the name or owner;
                // % or _ in the text act as wildcards too.
                dbClient.AddParamWithValue("search", "%" + mRequest.Content + "%");
                // At most 50 guest rooms, lowest id first.
                Rooms = dbClient.ReadDataTable("SELECT id,name,owner,state,visitors_now,visitors_max,description FROM rooms WHERE publicroom = '0' AND (name LIKE @search OR owner LIKE @search) ORDER BY id LIMIT 50");
            }
            mResponse.Initalize(55);
            foreach (DataRow row in Rooms.Rows)
                mResponse.Append(row["id"] + "\t" + row["name"] + "\t" + row["owner"] + "\t" + row["state"] + "\t" + row["visitors_now"] + "\t" + row["visitors_max"] + "\t" + row["description"] + Convert.ToChar(13));
            SendResponse();
        }
        private void ADD_FAVORITE_ROOM()
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("userid", mUser.ID);
                dbClient.AddParamWithValue("roomid", mRequest.PopWiredInt());
                // Adds only when the room exists and is not yet a favourite, so a repeated add is
                // ignored.
                if (dbClient.Exists("SELECT id FROM rooms WHERE id = @roomid") && !dbClient.Exists("SELECT roomid FROM users_favourites WHERE userid = @userid AND roomid = @roomid"))
                    dbClient.ExecuteQuery("INSERT INTO users_favourites(userid,roomid) VALUES (@userid,@roomid)");
            }
        }
        private void DEL_FAVORITE_ROOM()
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("userid", mUser.ID);
                dbClient.AddParamWithValue("roomid", mRequest.PopWiredInt());
                // Deleting a room that is not a favourite changes nothing; no reply is sent either
                // way.
                dbClient.ExecuteQuery("DELETE FROM users_favourites WHERE userid = @userid AND roomid = @roomid");
            }
        }
        //who is in a public room (220)
        private void GETSPACENODEUSERS()
        {
            int roomID = mRequest.PopWiredInt();
            mResponse.Initalize(220);
            mResponse.AppendWired(roomID);
            // A room that roomManager does not hold gives count 0; a held room lists each unit's
            // username.
            if (roomManager.containsRoom(roomID))
            {
                System.Collections.Generic.List<virtualRoomUser> Units = roomManager.getRoom(roomID).Units;
                mResponse.AppendWired(Units.Count);
                foreach (virtualRoomUser Unit in Units)
                    mResponse.AppendString(Unit.User._Username);
            }
            else
                mResponse.AppendWired(0);
            SendResponse();
        }
        //no interstitial to show
        private void GETINTERST()
        {
            mResponse.Initalize(258);
            mResponse.Append("0");
            SendResponse();
        }
        #endregion

        #region Own rooms
        //owners, and holders of fuse_any_room_controller, change a room
        private bool controlsRoom(int roomID)
        {
            // The rank right is checked first and skips the database; it also covers public rooms,
            // since the publicroom filter below applies only to owners.
            if (rankManager.containsRight(mUser._Rank, "fuse_any_room_controller"))
                return true;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("roomid", roomID);
                dbClient.AddParamWithValue("owner", mUser._Username);
                // Ownership is by username match, not by user id.
                return dbClient.Exists("SELECT id FROM rooms WHERE id = @roomid AND owner = @owner AND publicroom = '0'");
            }
        }
        //"/floor/name/model_x/open|closed|password/showname": the new room's id and name (59)
        private void CREATEFLAT()
        {
            string[] Data = mRequest.Content.Split('/');
            // Data[0] is empty because the content starts with '/', and Data[1], the floor, is not
            // used; fewer than six parts, or a model without model_, ends with no reply.
            if (Data.Length < 6 || !Data[3].StartsWith("model_"))
                return;
            string Name = stringManager.filterSwearwords(Data[2]);
            int roomID;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("name", Name);
                dbClient.AddParamWithValue("owner", mUser._Username);
                // Substring(6) drops "model_": "model_a" gives "a".
                dbClient.AddParamWithValue("model", Data[3].Substring(6));
                // State codes: closed 1, password 2, anything else 0; showname is 1 only for "1".
                dbClient.AddParamWithValue("state", Data[4] == "closed" ? 1 : Data[4] == "password" ? 2 : 0);
                dbClient.AddParamWithValue("showname", Data[5] == "1" ? 1 : 0);
                // Only models listed for guest rooms are accepted; otherwise nothing is inserted
                // and no reply is sent.
                if (!dbClient.Exists("SELECT model FROM room_models WHERE model = @model AND publicroom = '0'"))
                    return;
                dbClient.ExecuteQuery("INSERT INTO rooms(name,owner,model,state,showname) VALUES (@name,@owner,@model,@state,@showname)");
                // Read through the same client right after the insert; MySQL keeps LAST_INSERT_ID
                // per connection.
                roomID = dbClient.ReadInt32("SELECT LAST_INSERT_ID()");
            }
            mResponse.Initalize(59);
            // The reply is the new id, char 13, then the filtered name.
            mResponse.Append(roomID.ToString() + Convert.ToChar(13) + Name);
            SendResponse();
        }
        //a room's settings (54)
        private void GETFLATINFO()
        {
            DataRow Room;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                // The whole content is the room id.
                dbClient.AddParamWithValue("roomid", int.Parse(mRequest.Content));
                Room = dbClient.ReadDataRow("SELECT * FROM rooms WHERE id = @roomid AND publicroom = '0'");
            }
            // Unknown ids and public rooms get no reply.
            if (Room == null)
                return;
            mResponse.Initalize(54);
            // Eleven fields in a fixed order that is part of the reply format.
            mResponse.AppendWired(Room["superusers"]);
            mResponse.AppendWired(Room["state"]);
            mResponse.AppendWired(Room["id"]);
            mResponse.AppendString(Room["owner"]);
            mResponse.AppendString("model_" + Room["model"]);
            mResponse.AppendString(Room["name"]);
            mResponse.AppendString(Room["description"]);
            mResponse.AppendWired(Room["showname"]);
            mResponse.AppendWired(Room["category"]);
            mResponse.AppendWired(Room["visitors_now"]);
            mResponse.AppendWired(Room["visitors_max"]);
            SendResponse();
        }
        //"id/name/open|closed|password/showname"
        private void UPDATEFLAT()
        {
            string[] Data = mRequest.Content.Split('/');
            // Here Data[0] is the id, with no leading '/', unlike CREATEFLAT; the control check
            // runs before any update, and the state codes match CREATEFLAT.
            if (Data.Length < 4 || !controlsRoom(int.Parse(Data[0])))
                return;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("roomid", int.Parse(Data[0]));
                dbClient.AddParamWithValue("name", stringManager.filterSwearwords(Data[1]));
                dbClient.AddParamWithValue("state", Data[2] == "closed" ? 1 : Data[2] == "password" ? 2 : 0);
                dbClient.AddParamWithValue("showname", Data[3] == "1" ? 1 : 0);
                dbClient.ExecuteQuery("UPDATE rooms SET name = @name,state = @state,showname = @showname WHERE id = @roomid");
            }
        }
        //"/id/" then key=value lines: description, password, allsuperuser, maxvisitors
        private void SETFLATINFO()
        {
            // Splits into at most three parts, "", the id and the rest, so '/' inside a value
            // stays in Data[2]: "/12/description=a/b" gives id 12 and the line description=a/b.
            string[] Data = mRequest.Content.Split(new char[] { '/' }, 3);
            if (Data.Length < 3 || !controlsRoom(int.Parse(Data[1])))
                return;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("roomid", int.Parse(Data[1]));
                // Each line is split at its first '='; lines with no '=' are skipped.
                foreach (string Line in Data[2].Split(Convert.ToChar(13)))
                {
                    int Split = Line.IndexOf('=');
                    if (Split < 0)
                        continue;
                    string Key = Line.Substring(0, Split), Value = Line.Substring(Split + 1);
                    // Client keys map to columns: allsuperuser to superusers, maxvisitors to
                    // visitors_max; other keys keep their name.
                    string Column = Key == "allsuperuser" ? "superusers" : Key == "maxvisitors" ? "visitors_max" : Key;
                    // Only these four columns are written; any other key reaches continue, so
                    // Column in the query below is one of these fixed names.
                    if (Column == "description")
                        dbClient.AddParamWithValue(Column, stringManager.filterSwearwords(Value));
                    else if (Column == "password")
                        dbClient.AddParamWithValue(Column, Value);
                    else if (Column == "superusers" || Column == "visitors_max")
                        dbClient.AddParamWithValue(Column, int.Parse(Value));
                    else
                        continue;
                    // One UPDATE for each accepted line.
                    dbClient.ExecuteQuery("UPDATE rooms SET " + Column + " = @" + Column + " WHERE id = @roomid");
                }
            }
        }
        private void GETFLATCAT()
        {
            int roomID = mRequest.PopWiredInt();
            mResponse.Initalize(222);
            mResponse.AppendWired(roomID);
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                mResponse.AppendWired(dbClient.ReadInt32("SELECT category FROM rooms WHERE id = '" + roomID + "'"));
            SendResponse();
        }
        //only to a guest room category the user's rank may use
        private void SETFLATCAT()
        {
            int roomID = mRequest.PopWiredInt();
            int categoryID = mRequest.PopWiredInt();
            if (!controlsRoom(roomID))
                return;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("roomid", roomID);
                dbClient.AddParamWithValue("category", categoryID);
                dbClient.AddParamWithValue("rank", mUser._Rank);
                // type 2 and access_rank_min allow only guest room categories the rank may use; an
                // unknown or too-high category leaves the room unchanged, with no reply.
                if (dbClient.Exists("SELECT id FROM room_categories WHERE id = @category AND type = '2' AND access_rank_min <= @rank"))
                    dbClient.ExecuteQuery("UPDATE rooms SET category = @category WHERE id = @roomid");
            }
        }
        //one vote a visitor, not the owner's; the new score (345)
        private void RATEFLAT()
        {
            int Vote = mRequest.PopWiredInt();
            // The vote is read before the checks; only +1 or -1 from a non-owner inside a guest
            // room counts.
            if (mUser.Room == null || mUser._inPublicroom || mUser._isOwner || (Vote != 1 && Vote != -1))
                return;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("roomid", mUser._roomID);
                dbClient.AddParamWithValue("userid", mUser.ID);
                dbClient.AddParamWithValue("vote", Vote);
                // A user who has voted before gets no reply.
                if (dbClient.Exists("SELECT userid FROM room_votes WHERE userid = @userid AND roomid = @roomid"))
                    return;
                dbClient.ExecuteQuery("INSERT INTO room_votes(roomid,userid,vote) VALUES (@roomid,@userid,@vote)");
                mResponse.Initalize(345);
                // The sum is clamped at 0 only in the reply: votes +1, -1, -1 sum to -1 and the
                // client gets 0.
                mResponse.AppendWired(Math.Max(0, dbClient.ReadInt32("SELECT SUM(vote) FROM room_votes WHERE roomid = @roomid")));
            }
            SendResponse();
        }
        #endregion

        #region Room events
        private bool canCreateEvent()
        {
            // A room has at most one event here: creating needs none to exist, while editing and
            // quitting need one.
            return mUser.Room != null && !mUser._inPublicroom && mUser._isOwner && !eventManager.containsEvent(mUser._roomID);
        }
        private void CAN_CREATE_ROOMEVENT()
        {
            mResponse.Initalize(367);
            mResponse.AppendBoolean(canCreateEvent());
            mResponse.AppendWired(0);
            SendResponse();
        }
        //category, name and description
        private void CREATE_ROOMEVENT()
        {
            if (canCreateEvent())
                setEvent();
        }
        private void EDIT_ROOMEVENT()
        {
            if (mUser.Room != null && mUser._isOwner && eventManager.containsEvent(mUser._roomID))
                setEvent();
        }
        private void setEvent()
        {
            // Read in request order: the category int, the name, then the description; both
            // strings are filtered.
            int categoryID = mRequest.PopWiredInt();
            string Name = stringManager.filterSwearwords(mRequest.PopString());
            eventManager.setEvent(mUser._roomID, mUser.ID, mUser._Username, categoryID, Name, stringManager.filterSwearwords(mRequest.PopString()));
            // After each change the room is sent the event's current state from eventManager.
            sendEvent();
        }
        private void QUIT_ROOMEVENT()
        {
            if (mUser.Room == null || !mUser._isOwner || !eventManager.containsEvent(mUser._roomID))
                return;
            eventManager.removeEvent(mUser._roomID);
            // After removal, sendEvent sends whatever getEvent returns for a room with no event.
            sendEvent();
        }
        private void sendEvent()
        {
            FuseBuilder Message = new FuseBuilder(370);
            Message.Append(eventManager.getEvent(mUser._roomID));
            // Uses mUser.Room, so every caller checks Room first.
            mUser.Room.SendMessage(Message);
        }
        private void GET_ROOMEVENTS_BY_TYPE()
        {
            int categoryID = mRequest.PopWiredInt();
            mResponse.Initalize(351);
            mResponse.AppendWired(categoryID);
            mResponse.Append(eventManager.getEvents(categoryID));
            SendResponse();
        }
        #endregion

        #region Catalogue
        private void GCIX()
        {
            mResponse.Initalize(126);
            // The page index is built for the user's rank.
            mResponse.Append(catalogueManager.getPageIndex(mUser._Rank));
            SendResponse();
        }
        //"production/page/language"
        private void GCAP()
        {
            string[] Data = mRequest.Content.Split('/');
            // Data[1] is the page name; fewer than two parts gives no page.
            Holo.Source.Virtual.Catalogue.cataloguePage Page = Data.Length > 1 ? catalogueManager.getPage(Data[1]) : null;
            // A page above the user's rank gets no reply, even when asked for by name.
            if (Page == null || Page.MinRank > mUser._Rank)
                return;
            mResponse.Initalize(127);
            mResponse.Append(catalogueManager.getPageContent(Page));
            SendResponse();
        }
        #endregion
    }
}
