/*
 * Runs the access checks for entering a private room and then streams that room's data to the
 * client. TRYFLAT decides whether entry is allowed and sets mUser._ROOMACCESS_SECONDARY_OK.
 * GOTOFLAT, G_HMAP, G_USRS and G_OBJS all return silently unless that flag is set. G_HMAP is the
 * method that attaches mUser.Room, and G_USRS and G_OBJS return nothing while Room is null, so the
 * heightmap request has to come before them. Every reply reuses the shared mResponse builder: it
 * is initialized with a message id, filled, then sent.
 */
using System;
using Ion.Storage;

namespace Holo.Source.Virtual
{
    public partial class GameClient
    {
        /// <summary>
        /// Public rooms return at once, without sending a reply and without changing the secondary
        /// access flag. Arriving by teleporter skips the ban, doorbell and password checks and
        /// grants access directly.
        /// </summary>
        private void TRYFLAT()
        {
            if (mUser._inPublicroom)
                return;

            // Access checks are skipped when arriving by teleporter
            if (mUser._teleporterID == 0)
            {
                // If room is locked, apply check of correct password
                using (DatabaseClient c = Eucalypt.dbManager.GetClient())
                {
                    // The room state chooses the gate. State 1 is the doorbell and state 2 is the
                    // password. Any other value falls through to granting access.
                    int mAccess = c.ReadInt32("SELECT state FROM rooms WHERE id = '" + mUser._roomID + "'");

                    #region ROOM_FLAT_BANNED
                    // Ban lookup is skipped when primary access is already granted.
                    if (!mUser._ROOMACCESS_PRIMARY_OK)
                    {
                        // A ban row only refuses entry while it is still active. An expired ban
                        // row is deleted and the remaining checks continue.
                        if (c.Exists("SELECT roomid FROM room_bans WHERE roomid = '" + mUser._roomID + "' AND userid = '" + mUser.ID + "'"))
                        {
                            DateTime expire = DateTime.Parse(c.ReadString("SELECT ban_expire FROM room_bans WHERE roomid = '" + mUser._roomID + "' AND userid = '" + mUser.ID + "'"));

                            // Compare returns a positive value when the expiry is later than now.
                            // For example, a ban that expires in one hour refuses entry with
                            // message 224 carrying 4.
                            if (DateTime.Compare(expire, DateTime.Now) > 0)
                            {
                                mResponse.Initalize(224);
                                mResponse.AppendWired(4);
                                SendResponse();
                                return;
                            }

                            c.ExecuteQuery("DELETE FROM room_bans WHERE roomid = '" + mUser._roomID + "' AND userid = '" + mUser.ID + "' LIMIT 1");
                        }
                    }
                    #endregion

                    // This ensures margin of security if client bypasses room password sending
                    if (!Managers.rankManager.containsRight(mUser._Rank, "fuse_enter_locked_rooms"))
                    {
                        #region ROOM_FLAT_DOORBELL
                        // State 1: Doorbell
                        if (mAccess == 1)
                        {
                            // With the doorbell state, if roomManager has no instance of the room,
                            // message 131 is sent and the method stops.
                            if (!Managers.roomManager.containsRoom(mUser._roomID))
                            {
                                mResponse.Initalize(131);
                                SendResponse();
                                return;
                            }

                            // Ring message
                            FuseBuilder ringMessage = new FuseBuilder(91);
                            // The same builder is sent to this client first, and then, with the
                            // username appended, to the users holding rights in the room.
                            // Returning here leaves the secondary flag unset, so the user cannot
                            // enter yet.
                            SendMessage(ringMessage);
                            ringMessage.Append(mUser._Username);
                            Managers.roomManager.getRoom(mUser._roomID).SendMessageToRights(ringMessage);
                            return;
                        }
                        #endregion
                        #region ROOM_FLAT_PASSWORD
                        // State 2: Password room
                        else if(mAccess == 2)
                        {
                            #region CHECK_GIVEN_PASSWORD
                            // Check client given password against database one :S
                            string gPassword = "";
                            try
                            {
                                // The password is the second '/'-separated segment of the request,
                                // so "12/secret" yields "secret". Content without a '/' throws an
                                // index exception, which is logged, and gPassword keeps its
                                // initial value.
                                gPassword = mRequest.Content.Split('/')[1];
                            }
                            catch (Exception ex)
                            {
                                Out.WriteError(ex.ToString());
                            }

                            string rPassword = c.ReadString("SELECT password FROM rooms WHERE id = '" + mUser._roomID + "'");

                            // C# string inequality is an exact, case-sensitive ordinal comparison.
                            // Any mismatch sends message 33 with the error text and denies entry.
                            if (gPassword != rPassword)
                            {
                                mResponse.Initalize(33);
                                mResponse.Append("Incorrect flat password");
                                SendResponse();
                                return;
                            }
                            #endregion
                        }
                        #endregion
                    }
                }
            }

            // This line is reached by teleporter arrivals, by ranks with fuse_enter_locked_rooms,
            // by rooms whose state is neither 1 nor 2, and by a matching password. Message 41
            // confirms entry.
            mUser._ROOMACCESS_SECONDARY_OK = true;
            mResponse.Initalize(41);
            SendResponse();
        }
        private void GOTOFLAT()
        {
            if (!mUser._ROOMACCESS_SECONDARY_OK)
                return;
            if (mUser._inPublicroom)
                return;

            System.Data.DataRow RoomInfo;
            using (DatabaseClient c = Eucalypt.dbManager.GetClient())
            {
                // The full room row is read once and then reused for the model, the decorations,
                // the owner name and the superusers setting.
                RoomInfo = c.ReadDataRow("SELECT * FROM rooms WHERE id = '" + mUser._roomID + "'");
            }
            
            mResponse.Initalize(69);
            mResponse.AppendString("model_" + RoomInfo["model"]);
            mResponse.AppendWired(mUser._roomID); // Room RL ID
            SendResponse();

            // Check if room has wallpaper
            if (Convert.ToInt32(RoomInfo["wallpaper"]) > 0)
            {
                mResponse.Initalize(46);
                mResponse.AppendString("wallpaper");
                mResponse.AppendString(RoomInfo["wallpaper"]);
                SendResponse();
            }

            // Check if room has flooring
            if (Convert.ToInt32(RoomInfo["floor"]) > 0)
            {
                mResponse.Initalize(46);
                mResponse.AppendString("floor");
                mResponse.AppendString(RoomInfo["floor"]);
                SendResponse();
            }

            // We always send landscape, 0 is default
            mResponse.Initalize(46);
            mResponse.AppendString("landscape");
            // Commas in the landscape value are turned into dots, so "1,5" is sent as "1.5".
            mResponse.AppendString(RoomInfo["landscape"].ToString().Replace(',', '.'));
            SendResponse();

            // Check rights
            mUser._isOwner = Managers.rankManager.containsRight(mUser._Rank, "fuse_any_room_controller");

            // Check if they're the flat owner or not, and does the current user have room_complete rights.
            if (!mUser._isOwner)
            {
                // Check if owner
                mUser._isOwner = RoomInfo["owner"].ToString() == mUser._Username;

                // Do database check
                if (!mUser._isOwner)
                {
                    using (DatabaseClient c = Eucalypt.dbManager.GetClient())
                    {
                        mUser._hasRights = c.Exists("SELECT userid FROM room_rights WHERE roomid = '" + mUser._roomID + "' AND userid = '" + mUser.ID + "'");
                    }
                }

                // If they don't have rights, check if theyre superuser enabled, and finally set rights to true
                if (!mUser._hasRights)
                    mUser._hasRights = RoomInfo["superusers"].ToString() == "1";
                
            }

            // Give rights regardless :)
            if (mUser._isOwner)
            {
                // Owners get message 47 and rights. Because _hasRights is now true, they also
                // receive message 42 in the next block.
                mUser._hasRights = true;
                mResponse.Initalize(47);
                SendResponse();
            }

            // Can we have rights? or should we take rights from any previous? :p
            if (mUser._hasRights)
            {
                mResponse.Initalize(42);
                SendResponse();
            }

            // Liking room
            int likeScore = -1;

            using (DatabaseClient c = Eucalypt.dbManager.GetClient())
            {
                // The vote total is revealed only to owners and to users who have already voted.
                // Everyone else receives -1.
                if (mUser._isOwner || c.Exists("SELECT userid FROM room_votes WHERE userid = '" + mUser.ID + "' AND roomid = '" + mUser._roomID + "'"))
                {
                    likeScore = c.ReadInt32("SELECT SUM(vote) FROM room_votes WHERE roomid = '" + mUser._roomID + "'");
                    // Negative totals are clamped. For example, votes of -1, -1 and +1 sum to -1,
                    // and the client is sent 0.
                    if (likeScore < 0)
                    {
                        likeScore = 0;
                    }
                }
            }

            mResponse.Initalize(345);
            mResponse.AppendWired(likeScore);
            SendResponse();

            // Events
            mResponse.Initalize(370);
            mResponse.Append(Managers.eventManager.getEvent(mUser._roomID));
            SendResponse();
        }
        /// <summary>
        /// Unlike the other handlers here, this one checks no access flag. Only a public room with
        /// a room_ads row gets an image and a URI. Everything else gets 0.
        /// </summary>
        private void GETROOMAD()
        {
            mResponse.Initalize(208);
            using (DatabaseClient c = Eucalypt.dbManager.GetClient())
            {
                if (mUser._inPublicroom && c.Exists("SELECT roomid FROM room_ads WHERE roomid = '" + mUser._roomID + "'"))
                {
                    string img = c.ReadString("SELECT img FROM room_ads WHERE roomid = '" + mUser._roomID + "'");
                    string uri = c.ReadString("SELECT uri FROM room_ads WHERE roomid = '" + mUser._roomID + "'");
                    mResponse.AppendString(img, 9);
                    mResponse.Append(uri);
                }
                else
                    mResponse.Append(0);
            }

            SendResponse();
        }
        /// <summary>
        /// An instance that roomManager already holds is reused, so everyone in a room shares one
        /// virtualRoom. Otherwise the handler creates and registers a new one, and later users then
        /// reuse it.
        /// </summary>
        private void G_HMAP() //Heightmap
        {
            if (!mUser._ROOMACCESS_SECONDARY_OK)
                return;

            if (Managers.roomManager.containsRoom(mUser._roomID))
                mUser.Room = Managers.roomManager.getRoom(mUser._roomID);
            else
            {
                mUser.Room = new Holo.Virtual.Rooms.virtualRoom(mUser._roomID, mUser._inPublicroom);
                Managers.roomManager.addRoom(mUser._roomID, mUser.Room);
            }

            mResponse.Initalize(31);
            // The same heightmap is sent twice, under message 31 and under message 470.
            mResponse.AppendString(mUser.Room.Heightmap);
            SendResponse();

            mResponse.Initalize(470);
            mResponse.AppendString(mUser.Room.Heightmap);
            SendResponse();
        }
        private void G_USRS() //Get users
        {
            if (!mUser._ROOMACCESS_SECONDARY_OK)
                return;
            if (mUser.Room == null)
                return;

            mResponse.Initalize(28);
            // This reply sends the current units of the attached room instance, built by the room
            // itself.
            mResponse.Append(mUser.Room.dynamicUnits);
            SendResponse();
        }

        private void G_OBJS() //Get objects
        {
            if (!mUser._ROOMACCESS_SECONDARY_OK)
                return;
            if (mUser.Room == null)
                return;

            // The objects are sent in a fixed order: public room items (30), then floor items
            // (32), then messages 297 and 309, each carrying a 0.
            mResponse.Initalize(30);
            mResponse.Append(mUser.Room.PublicroomItems);
            SendResponse();

            mResponse.Initalize(32);
            mResponse.Append(mUser.Room.Flooritems);
            SendResponse();

            mResponse.Initalize(297);
            mResponse.AppendWired(0);
            SendResponse();

            mResponse.Initalize(309);
            mResponse.AppendWired(0);
            SendResponse();
        }
    }
}
