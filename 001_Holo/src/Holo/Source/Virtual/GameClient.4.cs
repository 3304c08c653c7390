/*
 * Handles one kind of client request per method, for the sound machine, trading, ignore lists,
 * ticket purchases, signs and lido diving, game lobbies, infobus polls and room dimmers. Each
 * handler reads its arguments from mRequest, checks the user's room, ownership or config state,
 * and writes changes through a DatabaseClient taken from Eucalypt.dbManager. It then replies to
 * this client through mResponse and SendResponse, or broadcasts a FuseBuilder to the room or game.
 * Song editing keeps state in mUser.songEditor, which NEW_SONG or EDIT_SONG must create before the
 * insert, eject and save handlers do anything. Trading keeps partner ids, offered items and accept
 * flags on both users, so TRADE_OPEN must run before the other trade handlers act.
 */
using System;
using System.Collections.Generic;
using Ion.Storage;
using Holo.Managers;
using Holo.Virtual.Users;
using Holo.Virtual.Users.Items;

namespace Holo.Source.Virtual
{
    public partial class GameClient
    {
        #region variables
        /// <summary>
        /// Static, so one value is shared by every client; it is not const and can be changed at
        /// run time.
        /// </summary>
        public static int MAX_MESSAGE_ID = 2002;

        /// <summary>
        /// Message handler delegate.
        /// </summary>
        private delegate void messageHandler();

        /// <summary>
        /// Handles disconnecting after a certain time
        /// </summary>
        private delegate void timedDisconnector(int ms);

        #endregion

        private void UPDATE_PLAY_LIST()
        {
            // Only the owner of a room with a sound machine may change its playlist; any other
            // sender is ignored without a reply.
            if (!mUser._isOwner || mUser.Room == null || mUser.Room.floorItemManager.soundMachineID <= 0)
                return;
            int listLength = mRequest.PopWiredInt();
            // A playlist holds at most five songs: a count of 5 is accepted and a count of 6 or
            // more is dropped before any row is touched.
            if (listLength >= 6)
                return;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                // The old rows are deleted first, so the playlist is rebuilt from scratch and each
                // song's pos is its index in the request, starting at 0.
                dbClient.ExecuteQuery("DELETE FROM soundmachine_playlists WHERE machineid = '" + mUser.Room.floorItemManager.soundMachineID + "'");
                for (int i = 0; i < listLength; i++)
                {
                    int value = mRequest.PopWiredInt();
                    dbClient.ExecuteQuery("INSERT INTO soundmachine_playlists(machineid,songid,pos) VALUES ('" + mUser.Room.floorItemManager.soundMachineID + "','" + value + "','" + i + "')");
                }
            }
            // Broadcast to the whole room, so every visitor sees the new playlist and not only the
            // owner.
            FuseBuilder responsea = new FuseBuilder(323);
            responsea.Append(soundMachineManager.getMachinePlaylist(mUser.Room.floorItemManager.soundMachineID));
            mUser.Room.SendMessage(responsea);
        }

        private void BURN_SONG()
        {
            // Burning needs the same owner and sound machine checks as the playlist handlers.
            if (!mUser._isOwner || mUser.Room == null || mUser.Room.floorItemManager.soundMachineID <= 0)
                return;
            int songId = mRequest.PopWiredInt();
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                // The song must belong to this user and sit on this room's machine, and the user
                // needs at least one credit; otherwise message 68 is sent.
                if (mUser._Credits > 0 && dbClient.Exists("SELECT id FROM soundmachine_songs WHERE id = '" + songId + "' AND userid = '" + mUser.ID + "' AND machineid = '" + mUser.Room.floorItemManager.soundMachineID + "'"))
                {
                    System.Data.DataRow song = dbClient.ReadDataRow("SELECT title,length FROM soundmachine_songs WHERE id = '" + songId + "'");
                    // Builds the disk's var field: the VL64 song id, then the username, day, month
                    // and year, then song[1] (length) and song[0] (title), with a char 10 after
                    // each field except the title.
                    string var = Encoding.encodeVL64(songId) + mUser._Username + Convert.ToChar(10) + System.DateTime.Today.Day + Convert.ToChar(10) + System.DateTime.Today.Month + Convert.ToChar(10) + System.DateTime.Today.Year + Convert.ToChar(10) + song[1] + Convert.ToChar(10) + song[0];
                    dbClient.AddParamWithValue("var", var);
                    // The disk's template id comes from config; the new furniture row has no
                    // roomid here and keeps a link to the song through songid.
                    dbClient.ExecuteQuery("INSERT INTO furniture(tid,ownerid,var,songid) VALUES ('" + Eucalypt.Config.TryParseInt32("Soundmachine_burnToDisk_diskTemplateID") + "','" + mUser.ID + "',@var, '" + songId + "')");
                    // Marking the song burnt changes what DELETE_SONG does to it: burnt songs are
                    // detached from the machine rather than deleted.
                    dbClient.ExecuteQuery("UPDATE soundmachine_songs SET burnt = '1' WHERE id = '" + songId + "' LIMIT 1");
                    // The credit is taken in the database and in memory, so the balance sent in
                    // message 6 matches the stored one.
                    dbClient.ExecuteQuery("UPDATE users SET credits = credits - 1 WHERE id = '" + mUser.ID + "' LIMIT 1");
                    mUser._Credits--;
                    mResponse.Initalize(6);
                    mResponse.Append((Int32)mUser._Credits);
                    SendResponse();
                    mResponse.Initalize(322);
                    mResponse.Append(soundMachineManager.getMachineSongList(mUser.Room.floorItemManager.soundMachineID));
                    SendResponse();
                    // Refreshes the hand so the new disk appears.
                    mUser.refreshHand("last");
                }
                else
                {
                    mResponse.Initalize(68);
                    SendResponse();
                }
            }
        }

        private void DELETE_SONG()
        {
            // The same owner and sound machine checks as the other sound machine handlers.
            if (!mUser._isOwner || mUser.Room == null || mUser.Room.floorItemManager.soundMachineID <= 0)
                return;
            int songId = mRequest.PopWiredInt();
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                // Only songs on this room's machine are touched; an unknown id does nothing and
                // sends no reply.
                if (dbClient.Exists("SELECT id FROM soundmachine_songs WHERE id = '" + songId + "' AND machineid = '" + mUser.Room.floorItemManager.soundMachineID + "'"))
                {
                    // Of these two statements only one can match a given row: a burnt song gets
                    // machineid 0 so the disk furniture still has its song row, and an unburnt one
                    // is removed.
                    dbClient.ExecuteQuery("UPDATE soundmachine_songs SET machineid = '0' WHERE id = '" + songId + "' AND burnt = '1'");
                    dbClient.ExecuteQuery("DELETE FROM soundmachine_songs WHERE id = '" + songId + "' AND burnt = '0' LIMIT 1");
                    // Entries for the song are dropped from this machine's playlist, then the
                    // playlist is broadcast to the room.
                    dbClient.ExecuteQuery("DELETE FROM soundmachine_playlists WHERE machineid = '" + mUser.Room.floorItemManager.soundMachineID + "' AND songid = '" + songId + "'");
                    FuseBuilder response = new FuseBuilder(323);
                    response.Append(soundMachineManager.getMachinePlaylist(mUser.Room.floorItemManager.soundMachineID));
                    mUser.Room.SendMessage(response);
                }
            }
        }

        private void NEW_SONG()
        {
            // Owner and sound machine checks, as in the other song handlers.
            if (!mUser._isOwner || mUser.Room == null || mUser.Room.floorItemManager.soundMachineID <= 0)
                return;
            // Replaces any earlier editor, so a new song starts with the soundsets loadSoundsets
            // reads and not with slots left from an earlier session.
            mUser.songEditor = new virtualSongEditor(mUser.Room.floorItemManager.soundMachineID, mUser.ID);
            mUser.songEditor.loadSoundsets();
            // Message 301 carries the editor's soundsets and message 302 the soundsets in the
            // user's hand; the insert and eject handlers send the same pair.
            mResponse.Initalize(301);
            mResponse.Append(mUser.songEditor.getSoundsets());
            SendResponse();
            mResponse.Initalize(302);
            mResponse.Append(soundMachineManager.getHandSoundsets(mUser.ID));
            SendResponse();
        }

        private void INSERT_SOUND_PACKAGE()
        {
            // Needs an editor from NEW_SONG or EDIT_SONG as well as the usual owner and sound
            // machine checks.
            if (mUser.songEditor == null || !mUser._isOwner || mUser.Room == null || mUser.Room.floorItemManager.soundMachineID <= 0)
                return;
            int setId = mRequest.PopWiredInt();
            int slotId = mRequest.PopWiredInt();
            // Only slots 1 to 4 are valid, and only while empty: slot 0 or 5 is rejected, and so
            // is an occupied slot 2.
            if (slotId <= 0 || slotId >= 5 || !mUser.songEditor.slotFree(slotId))
                return;
            mUser.songEditor.addSoundset(setId, slotId);
            mResponse.Initalize(301);
            mResponse.Append(mUser.songEditor.getSoundsets());
            SendResponse();
            mResponse.Initalize(302);
            mResponse.Append(soundMachineManager.getHandSoundsets(mUser.ID));
            SendResponse();
        }

        private void EJECT_SOUND_PACKAGE()
        {
            if (mUser.songEditor == null || !mUser._isOwner || mUser.Room == null || mUser.Room.floorItemManager.soundMachineID <= 0)
                return;
            int slotId = mRequest.PopWiredInt();
            // The reverse of insert: only an occupied slot can be emptied, and a free slot is
            // ignored.
            if (mUser.songEditor.slotFree(slotId))
                return;
            mUser.songEditor.removeSoundset(slotId);
            mResponse.Initalize(301);
            mResponse.Append(mUser.songEditor.getSoundsets());
            SendResponse();
            mResponse.Initalize(302);
            mResponse.Append(soundMachineManager.getHandSoundsets(mUser.ID));
            SendResponse();
        }

        private void SAVE_SONG_NEW()
        {
            // Saving a new song needs an active editor as well as the owner and sound machine
            // checks.
            if (mUser.songEditor == null || !mUser._isOwner || mUser.Room == null || mUser.Room.floorItemManager.soundMachineID <= 0)
                return;
            string songName = mRequest.PopString();
            string songData = mRequest.PopString();
            // calculateSongLength returns -1 for song data it rejects, and such a request is
            // dropped without storing anything.
            int songLength = soundMachineManager.calculateSongLength(songData);
            if (songLength == -1)
                return;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                // Name, data and ids go in as parameters, so the user's text is bound as values in
                // the insert.
                dbClient.AddParamWithValue("userid", mUser.ID);
                dbClient.AddParamWithValue("machineid", mUser.Room.floorItemManager.soundMachineID);
                dbClient.AddParamWithValue("title", songName);
                dbClient.AddParamWithValue("length", songLength);
                dbClient.AddParamWithValue("data", songData);
                dbClient.ExecuteQuery("INSERT INTO soundmachine_songs (userid,machineid,title,length,data) VALUES (@userid,@machineid,@title,@length,@data)");
            }
            // Message 322 sends the machine's updated song list and message 331 the machine id
            // with the saved song's name.
            mResponse.Initalize(322);
            mResponse.Append(soundMachineManager.getMachineSongList(mUser.Room.floorItemManager.soundMachineID));
            SendResponse();
            mResponse.Initalize(331);
            mResponse.AppendWired(mUser.Room.floorItemManager.soundMachineID);
            mResponse.AppendString(songName);
            SendResponse();
        }

        private void EDIT_SONG()
        {
            // Only the usual owner and sound machine checks; ownership of the song is checked
            // later by SAVE_SONG_EDIT.
            if (!mUser._isOwner || mUser.Room == null || mUser.Room.floorItemManager.soundMachineID <= 0)
                return;
            int songId = mRequest.PopWiredInt();
            mResponse.Initalize(300);
            // The song goes out first, then a fresh editor is created, so any earlier editor state
            // is discarded.
            mResponse.Append(soundMachineManager.getSong(songId));
            SendResponse();
            mUser.songEditor = new virtualSongEditor(mUser.Room.floorItemManager.soundMachineID, mUser.ID);
            mUser.songEditor.loadSoundsets();
            mResponse.Initalize(301);
            mResponse.Append(mUser.songEditor.getSoundsets());
            SendResponse();
            mResponse.Initalize(302);
            mResponse.Append(soundMachineManager.getHandSoundsets(mUser.ID));
            SendResponse();
        }

        private void SAVE_SONG_EDIT()
        {
            // Needs an active editor as well as the owner and sound machine checks.
            if (mUser.songEditor == null || !mUser._isOwner || mUser.Room == null || mUser.Room.floorItemManager.soundMachineID <= 0)
                return;
            int songId = mRequest.PopWiredInt();
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                // The song must belong to this user and this room's machine; if not, the request
                // is dropped before its name and data are read.
                if (!dbClient.Exists("SELECT id FROM soundmachine_songs WHERE id = '" + songId + "' AND userid = '" + mUser.ID + "' AND machineid = '" + mUser.Room.floorItemManager.soundMachineID + "'"))
                    return;
                string songName = mRequest.PopString();
                string songData = mRequest.PopString();
                // Song data that calculateSongLength rejects with -1 leaves the stored song
                // unchanged.
                int songLength = soundMachineManager.calculateSongLength(songData);
                if (songLength == -1)
                    return;
                dbClient.AddParamWithValue("songid", songId);
                dbClient.AddParamWithValue("title", songName);
                dbClient.AddParamWithValue("length", songLength);
                dbClient.AddParamWithValue("data", songData);
                dbClient.ExecuteQuery("UPDATE soundmachine_songs SET title = @title,data = @data,length = @length WHERE id = @songid LIMIT 1");
                // After message 339 the song list goes to this client, and the playlist is
                // broadcast to the room because the edited title or length may appear in it.
                mResponse.Initalize(339);
                SendResponse();
                mResponse.Initalize(322);
                mResponse.Append(soundMachineManager.getMachineSongList(mUser.Room.floorItemManager.soundMachineID));
                SendResponse();
                FuseBuilder response = new FuseBuilder(323);
                response.Append(soundMachineManager.getMachinePlaylist(mUser.Room.floorItemManager.soundMachineID));
                mUser.Room.SendMessage(response);
            }
        }

        private void TRADE_OPEN()
        {
            // A _tradePartnerUID of -1 means the user is not trading, so a second open while
            // trading is ignored.
            if (mUser.Room != null && mUser.roomUser != null && mUser._tradePartnerUID == -1) {
                if (!Eucalypt.Config.GetBoolean("trading.enabled")) {
                    sendNotice(Holo.Managers.stringManager.getString("trading_disabled"));
                    return;
                }
                // The content is the partner's room unit id; Int32.Parse throws on content that is
                // not a whole number.
                int partnerUId = Int32.Parse(mRequest.Content);
                if (mUser.Room.containsUser(partnerUId))
                {
                    virtualUser partner = mUser.Room.getUser(partnerUId);
                    // A partner who already shows the trd status is in another trade, and the
                    // request is dropped.
                    if(partner.statusManager.containsStatus("trd"))
                        return;
                    // Both sides are linked to each other's room unit id and get the trd status,
                    // which Refresh shows to the room before both trade boxes are redrawn.
                    mUser._tradePartnerUID = partnerUId;
                    mUser.statusManager.addStatus("trd", "");
                    mUser.roomUser.Refresh();
                    partner._tradePartnerUID = mUser.roomUser.roomUID;
                    partner.statusManager.addStatus("trd", "");
                    partner.roomUser.Refresh();
                    mUser.refreshTradeBoxes();
                    partner.refreshTradeBoxes();
                }
            }
        }

        private void TRADE_ADDITEM()
        {
            // Acts only during a trade whose partner is still in the room.
            if (mUser.Room != null && mUser.roomUser != null && mUser._tradePartnerUID != -1 && mUser.Room.containsUser(mUser._tradePartnerUID))
            {
                int itemId = Int32.Parse(mRequest.Content);
                int tid = 0;
                // The item must belong to this user and lie in the hand (roomid 0); a tid of 0 is
                // taken to mean no such item.
                using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                    tid = dbClient.ReadInt32("SELECT tid FROM furniture WHERE id = '" + itemId + "' AND ownerid = '" + mUser.ID + "' AND roomid = '0'");
                if (tid == 0)
                    return;
                Catalogue.itemTemplate item = Holo.Managers.catalogueManager.getItem(tid);
                // Items whose catalogue template is not tradeable are refused with a notice.
                if (!item.Tradeable)
                {
                    sendNotice(Holo.Managers.stringManager.getString("trading_nottradeable"));
                    return;
                }
                // Stores the item at the next free index of _tradeItems and then advances the
                // count.
                mUser._tradeItems[mUser._tradeItemCount] = itemId;
                mUser._tradeItemCount++;
                var tradePartner = mUser.Room.getUser(mUser._tradePartnerUID);
                // Any change to the offer clears both accept flags, so both users must accept
                // again after it.
                mUser._tradeAccept = false;
                tradePartner._tradeAccept = false;
                mUser.refreshTradeBoxes();
                tradePartner.refreshTradeBoxes();
            }
        }

        private void TRADE_UNACCEPT()
        {
            // Same active trade checks as adding an item.
            if (mUser.Room != null && mUser.roomUser != null && mUser._tradePartnerUID != -1 && mUser.Room.containsUser(mUser._tradePartnerUID))
            {
                // Taking back acceptance clears both flags, not only this user's.
                var tradePartner = mUser.Room.getUser(mUser._tradePartnerUID); ;
                mUser._tradeAccept = false;
                tradePartner._tradeAccept = false;
                mUser.refreshTradeBoxes();
                tradePartner.refreshTradeBoxes();
            }
        }

        private void TRADE_ACCEPT()
        {
            // Same active trade checks as the other trade handlers.
            if (mUser.Room != null && mUser.roomUser != null && mUser._tradePartnerUID != -1 && mUser.Room.containsUser(mUser._tradePartnerUID))
            {
                var tradePartner = mUser.Room.getUser(mUser._tradePartnerUID);
                // Only this user's flag is set; the swap happens only when the partner has already
                // accepted, so the second user to accept triggers it.
                mUser._tradeAccept = true;
                mUser.refreshTradeBoxes();
                tradePartner.refreshTradeBoxes();
                if (tradePartner._tradeAccept)
                {
                    using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                    {
                        // Each offered item with a positive id is given to the other user and put
                        // in the hand with roomid 0; both lists go through one database client.
                        for (int i = 0; i < mUser._tradeItemCount; i++)
                        {
                            if (mUser._tradeItems[i] > 0)
                                dbClient.ExecuteQuery("UPDATE furniture SET ownerid = '" + tradePartner.ID + "',roomid = '0' WHERE id = '" + mUser._tradeItems[i] + "' LIMIT 1");
                        }
                        for (int i = 0; i < tradePartner._tradeItemCount; i++)
                        {
                            if (tradePartner._tradeItems[i] > 0)
                                dbClient.ExecuteQuery("UPDATE furniture SET ownerid = '" + mUser.ID + "',roomid = '0' WHERE id = '" + tradePartner._tradeItems[i] + "' LIMIT 1");
                        }
                    }
                    // abortTrade is called after the swap to end the trade.
                    mUser.abortTrade();
                }
            }
        }

        private void TRADE_CLOSE()
        {
            // Closing needs the same active trade checks; the hand is refreshed afterwards.
            if (mUser.Room != null && mUser.roomUser != null && mUser._tradePartnerUID != -1 && mUser.Room.containsUser(mUser._tradePartnerUID))
            {
                mUser.abortTrade();
                mUser.refreshHand("update");
            }
        }

        private void IGNOREUSER()
        {
            // The target must be online and in the same room as the sender.
            var username = mRequest.PopString();
            virtualUser user = userManager.getUser(username);
            if (user != null && user._roomID == mUser._roomID)
            {
                // Room owners can't be ignored, and a target of rank 4 or more only by a user of
                // equal or higher rank: a rank 5 user can ignore a rank 5 target, a rank 2 user
                // can't ignore a rank 4 one. Names already in the list are skipped.
                if (!user._isOwner && (user._Rank < 4 || user._Rank <= mUser._Rank) && !mUser._ignoredUsers.Contains(username))
                {
                    // The list and the database row use the name as userManager stores it, while
                    // the duplicate check uses the name as sent.
                    mUser._ignoredUsers.Add(user._Username);
                    using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                    {
                        dbClient.AddParamWithValue("ignoredname", user._Username);
                        dbClient.ExecuteQuery("INSERT INTO users_ignores(userid,ignoredname) VALUES('" + mUser.ID + "',@ignoredname)");
                    }
                    // Message 419 with 1 answers an ignore, and with 3 an unignore.
                    mResponse.Initalize(419);
                    mResponse.AppendWired(1);
                    SendResponse();
                }
            }
        }

        private void UNIGNORE_USER()
        {
            var username = mRequest.PopString();
            virtualUser user = userManager.getUser(username);
            // Unignoring also needs the target online and in the same room; otherwise nothing is
            // removed.
            if (user != null && user._roomID == mUser._roomID)
            {
                if (mUser._ignoredUsers.Contains(username))
                {
                    // The name sent is removed from memory, and the row is deleted by the name
                    // userManager stores.
                    mUser._ignoredUsers.Remove(username);
                    using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                    {
                        dbClient.AddParamWithValue("ignoredname", user._Username);
                        dbClient.ExecuteQuery("DELETE FROM users_ignores WHERE userid = '" + mUser.ID + "' AND ignoredname = @ignoredname");
                    }
                    mResponse.Initalize(419);
                    mResponse.AppendWired(3);
                    SendResponse();
                }
            }
        }

        private void BTCKS()
        {
            // Only two purchase types exist: type 1 costs 1 credit for 2 tickets and type 2 costs
            // 6 credits for 20; any other type is dropped.
            int type = mRequest.PopWiredInt();
            string username = mRequest.PopString();
            int btcks = 0;
            int credits = 0;
            if (type == 1)
            {
                btcks = 2;
                credits = 1;
            }
            else if (type == 2)
            {
                btcks = 20;
                credits = 6;
            }
            else
                return;
            // Too few credits gets message 68 and nothing changes.
            if (credits > mUser._Credits)
            {
                mResponse.Initalize(68);
                SendResponse();
                return;
            }
            int uid = mUser.ID;
            // The buyer is the default recipient; another name is looked up in the users table.
            if (username != mUser._Username)
            {
                using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                {
                    dbClient.AddParamWithValue("name", username);
                    uid = dbClient.ReadInt32("SELECT id FROM users WHERE name = @name");
                }
            }
            // A lookup result of zero or less counts as no such user, and message 76 returns the
            // name.
            if (uid <= 0)
            {
                mResponse.Initalize(76);
                mResponse.Append(username);
                SendResponse();
                return;
            }
            // Credits drop in memory first, and that absolute value is written back, while tickets
            // are added to the stored value. Example: 10 credits and type 2 store 4 credits and
            // add 20 tickets.
            mUser._Credits -= credits;
            mResponse.Initalize(6);
            mResponse.Append(mUser._Credits);
            SendResponse();
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.ExecuteQuery("UPDATE users SET credits = '" + mUser._Credits + "' WHERE id = '" + mUser.ID + "' LIMIT 1");
                dbClient.ExecuteQuery("UPDATE users SET tickets = tickets + " + btcks + " WHERE id = '" + uid + "' LIMIT 1");
            }
            // If the recipient is online, their in-memory tickets rise by the same amount and
            // their values are refreshed.
            if (userManager.containsUser(uid))
            {
                virtualUser user = userManager.getUser(uid);
                user._Tickets += btcks;
                if (uid == mUser.ID)
                    user.refreshValueables(false, true, false);
                else
                    user.refreshValueables(false, true, false);
            }
            mResponse.Initalize(67);
            SendResponse();
        }

        private void SIGN()
        {
            // Users who are swimming or lying can't hold up a sign.
            if (mUser.Room == null || mUser.roomUser == null || mUser.statusManager.containsStatus("swim") || mUser.statusManager.containsStatus("lay"))
                return;
            int signId = Int32.Parse(mRequest.Content);
            // The sign status lasts for the configured statuses.wave.duration.
            mUser.statusManager.handleStatus("sign", signId.ToString(), Eucalypt.Config.TryParseInt32("statuses.wave.duration"));
            mUser.statusManager.Refresh();
            // While someone is diving, each room user's first sign counts once as a vote of signId
            // + 3, so sign 7 is stored as 10.
            if (mUser.Room.Diver != null && !mUser.roomUser.hasLidoVoted)
            {
                mUser.Room.divingVotes.Add(signId + 3);
                mUser.roomUser.hasLidoVoted = true;
            }
        }

        private void JUMPPERF()
        {
            // Only the room's current diver may send jump data.
            if (mUser.Room == null || mUser.roomUser == null || mUser.Room.Diver != mUser.roomUser)
                return;
            string data = mRequest.Content;
            FuseBuilder response = new FuseBuilder(74);
            response.AppendString(mUser.roomUser.roomUID, 13);
            // The raw content is relayed to the room after the diver's room unit id.
            response.Append(data);
            mUser.Room.SendMessage(response);
        }

        private void SPLASH_POSITION()
        {
            // Only the current diver may report the splash.
            if (mUser.roomUser == null || mUser.Room == null || mUser.Room.Diver != mUser.roomUser)
                return;
            string position = mRequest.Content;
            // The content is read as "x,y", and both parts are parsed as the diver's new tile.
            string[] xy = position.Split(',');
            mUser.Room.sendSpecialCast("door", "open");
            mUser.Room.sendSpecialCast("BIGSPLASH position", xy[0] + "," + xy[1]);
            mUser.Room.sendSpecialCast("cam1", "targetcamera " + mUser.roomUser.roomUID);
            // Clearing Diver stops further jump messages and reopens voting; the old tile and tile
            // (26,3) are marked free.
            mUser.Room.Diver = null;
            mUser.Room.sqUNIT[mUser.roomUser.X, mUser.roomUser.Y] = false;
            mUser.Room.sqUNIT[26, 3] = false;
            mUser.roomUser.X = Int32.Parse(xy[0]);
            mUser.roomUser.Y = Int32.Parse(xy[1]);
            // Every room user may vote again on the next dive.
            foreach (virtualRoomUser virtualRoomUser in mUser.Room._Users.Values)
            {
                virtualRoomUser.hasLidoVoted = false;
            }
            mUser.roomUser.walkLock = false;
            mUser.roomUser.H = mUser.Room.sqFLOORHEIGHT[Int32.Parse(xy[0]), Int32.Parse(xy[1])];
            // Landing on a tile with height 7 or less adds the swim status.
            if(mUser.roomUser.H <= 7d)
                mUser.statusManager.addStatus("swim", "");
            mUser.roomUser.goalX = 20;
            mUser.roomUser.goalY = 19;
            // The score is the mean of all votes: 10, 8 and 6 give 24 / 3 = 8. With no votes 0 / 0
            // is NaN, which is shown as 0.
            float voteTotal = 0.0f;
            float score = 0;
            foreach (int val in mUser.Room.divingVotes)
                voteTotal += float.Parse(val.ToString());
            score = voteTotal / mUser.Room.divingVotes.Count;
            if (float.IsNaN(score))
                score = 0.0f;
            // Votes are cleared before the score is shown, so the next dive starts from an empty
            // list.
            mUser.Room.divingVotes.Clear();
            mUser.Room.sendSpecialCast("cam1", "showtext " + mUser._Username + "'s score:/" + score);
        }

        private void IG_CHECK_DIRECTORY_STATUS()
        {
            // Each game handler returns without a reply when games.enabled is off.
            if (!Eucalypt.Config.GetBoolean("games.enabled"))
                return;
            mResponse.Initalize(387);
            mResponse.AppendWired(1);
            SendResponse();
        }

        private void IG_GET_GAME_LIST()
        {
            if (!Eucalypt.Config.GetBoolean("games.enabled"))
                return;
            mResponse.Initalize(410);
            mResponse.Append(Games.GameManager.GetGames());
            SendResponse();
        }

        private void IG_GET_CREATE_GAME_INFO()
        {
            if (!Eucalypt.Config.GetBoolean("games.enabled"))
                return;
            mResponse.Initalize(409);
            mResponse.Append(Games.GameManager.GetLevels());
            SendResponse();
        }
        private void IG_GET_LEVEL_HALL_OF_FAME()
        {
            if (!Eucalypt.Config.GetBoolean("games.enabled"))
                return;
            // The wired int chooses which game's high scores go back in message 391.
            int gameId = mRequest.PopWiredInt();
            mResponse.Initalize(391);
            mResponse.Append(Games.GameManager.GetHighscore(gameId));
            SendResponse();
        }

        private void IG_ROOM_GAME_STATUS()
        {
            if (!Eucalypt.Config.GetBoolean("games.enabled"))
                return;
            if (mUser.Room == null || mUser.roomUser == null)
                return;
            // The joingame status value is the requested number followed by " 1/".
            mUser.statusManager.addStatus("joingame", mRequest.PopWiredInt() + " 1/");
        }

        private void IG_CREATE_GAME()
        {
            if (!Eucalypt.Config.GetBoolean("games.enabled"))
                return;
            // The game type comes as a string and goes through Int32.Parse.
            int gameType = Int32.Parse(mRequest.PopString());
            bool allowSpectators = mRequest.PopWiredBoolean();
            int level = mRequest.PopWiredInt();
            int itemCount = mRequest.PopWiredInt();
            // The item count can't be negative or exceed the content length, which limits the
            // array to the message's size: with 40 characters, a count of 41 is dropped.
            if (itemCount < 0 || itemCount > mRequest.Content.Length)
                return;
            int[] itemIds = new int[itemCount];
            for (int i = 0; i < itemCount; i++)
                itemIds[i] = mRequest.PopWiredInt();
            // All items, level and options go to GameManager, which creates the game for this
            // user.
            Games.GameManager.CreateGame(mUser, level, gameType, allowSpectators, itemIds);
        }

        private void IG_START_OBSERVING_GAME()
        {
            if (!Eucalypt.Config.GetBoolean("games.enabled"))
                return;
            int gameId = mRequest.PopWiredInt();
            Games.BattleballGame game = Games.GameManager.GetGame(gameId);
            // An unknown game id is ignored without a reply.
            if (game == null)
                return;
            mResponse.Initalize(417);
            mResponse.Append(game.ToFuseString());
            SendResponse();
        }

        private void IG_KICK_USER()
        {
            if (!Eucalypt.Config.GetBoolean("games.enabled"))
                return;
            // Only the player who owns the game may kick, and the kicked player is removed with
            // reason 1.
            if (mUser.GamePlayer == null || mUser.GamePlayer.Game.Owner != mUser.GamePlayer)
                return;
            int roomUid = mRequest.PopWiredInt();
            mUser.GamePlayer.Game.RemovePlayer(roomUid, 1);
        }

        private void IG_JOIN_GAME()
        {
            if (!Eucalypt.Config.GetBoolean("games.enabled"))
                return;
            int gameId = mRequest.PopWiredInt();
            int teamId = mRequest.PopWiredInt();
            // The game and team ids go to GameManager without checks here.
            Games.GameManager.AddUserToGame(mUser, gameId, teamId);
        }

        private void IG_LEAVE_GAME()
        {
            if (!Eucalypt.Config.GetBoolean("games.enabled"))
                return;
            // Leaving needs a current game player; the player is removed with reason -1, as in
            // IG_EXIT_GAME.
            if (mUser.GamePlayer == null)
                return;
            mUser.GamePlayer.Game.RemovePlayer(mUser.GamePlayer.roomUID, -1);
        }

        private void IG_START_GAME()
        {
            if (!Eucalypt.Config.GetBoolean("games.enabled"))
                return;
            // The game is looked up by the id sent.
            int gameId = mRequest.PopWiredInt();
            Games.BattleballGame game = Games.GameManager.GetGame(gameId);
            //only the game's owner starts it
            if (game == null || mUser.GamePlayer == null || game.Owner != mUser.GamePlayer)
                return;
            game.StartGame();
        }

        private void IG_STOP_OBSERVING_GAME()
        {
            if (!Eucalypt.Config.GetBoolean("games.enabled"))
                return;
        }

        private void IG_EXIT_GAME()
        {
            if (!Eucalypt.Config.GetBoolean("games.enabled"))
                return;
            // Same removal as IG_LEAVE_GAME.
            if (mUser.GamePlayer == null)
                return;
            mUser.GamePlayer.Game.RemovePlayer(mUser.GamePlayer.roomUID, -1);
        }

        private void GAME_CHAT()
        {
            if (!Eucalypt.Config.GetBoolean("games.enabled"))
                return;
            string str = mRequest.PopString();
            // Empty text, or a sender in no game, is dropped.
            if (str == "" || mUser.GamePlayer == null)
                return;
            // The chat goes to the game's participants with the sender's game room unit id, not to
            // the room.
            FuseBuilder response = new FuseBuilder(26);
            response.AppendWired(mUser.GamePlayer.roomUID);
            response.AppendString(str);
            mUser.GamePlayer.Game.SendMessage(response);
        }

        // INFOBUS

        private void Handler112()
        {
            // Answers "1" to "6" count at indexes 0 to 5 of the poll, so "3" increments index 2;
            // any other content is ignored.
            switch (mRequest.Content)
            {
                case "1":
                    mUser.Room.InfobusPoll_answers[0]++;
                    break;
                case "2":
                    mUser.Room.InfobusPoll_answers[1]++;
                    break;
                case "3":
                    mUser.Room.InfobusPoll_answers[2]++;
                    break;
                case "4":
                    mUser.Room.InfobusPoll_answers[3]++;
                    break;
                case "5":
                    mUser.Room.InfobusPoll_answers[4]++;
                    break;
                case "6":
                    mUser.Room.InfobusPoll_answers[5]++;
                    break;
                default:
                    break;
            }
        }


        private void MSG_ROOMDIMMER_CHANGE_STATE() {
            // Only the room owner or users with rights may use the dimmer handlers.
            if (!mUser._isOwner && !mUser._hasRights) return;

            // setSettings is called with false, zeros and a null colour, where SET_PRESET passes
            // true and the chosen values.
            Rooms.Items.moodlight.setSettings(mUser._roomID, false, 0, 0, null, 0);
        }

        private void MSG_ROOMDIMMER_GET_PRESETS()
        {
            if (!mUser._isOwner && !mUser._hasRights) return;

            // A null result sends no reply; otherwise the presets go back in message 365.
            string presets = Rooms.Items.moodlight.getSettings(mUser._roomID);

            if (presets != null) {
                mResponse.Initalize(365);

                mResponse.Append(presets);

                this.SendResponse();
            }
        }

        private void MSG_ROOMDIMMER_SET_PRESET()
        {
            if (!mUser._isOwner && !mUser._hasRights) return;

            // The fields are read in order: preset number, type, colour string and darkness.
            int presetNumber = mRequest.PopWiredInt();
            int presetType = mRequest.PopWiredInt();
            string presetColor = mRequest.PopString();
            int presetDarkness = mRequest.PopWiredInt();

            // Allowed values are preset 1 to 3, type 1 to 2, one of seven colour strings, and
            // darkness 77 to 255; darkness 76 or a colour outside the list fails.
            if (presetNumber > 3 || presetNumber < 1
                || presetType > 2 || presetType < 1
                || (presetColor != "#74F5F5" && presetColor != "#0053F7" && presetColor != "#E759DE" && presetColor != "#EA4532" && presetColor != "#F2F851" && presetColor != "#82F349" && presetColor != "#000000")
                || presetDarkness > 255 || presetDarkness < 77)
            {
                // Any value out of range disconnects the client through Disconnect(10000) and
                // saves nothing.
                Disconnect(10000);

                return;
            }

            // Valid settings are stored for the user's current room.
            Rooms.Items.moodlight.setSettings(mUser._roomID, true, presetNumber, presetType, presetColor, presetDarkness);
        }

    }
}
