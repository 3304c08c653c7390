/*
 * Holds a logged-in user's account fields, room state, trade offer and hand page. Most refresh
 * methods read the user's rows by ID and send one message through Client; refreshValueables can
 * send up to three messages, and refreshTradeBoxes also reads the partner's offered items.
 * refreshHand keeps _handPage between calls, so "next" and "prev" move from the page last sent.
 * The trade methods reach the partner through Room.getUser(_tradePartnerUID), and abortTrade
 * resets both sides. useTeleporter blocks its caller for one second before it moves the unit or
 * tells the client to change rooms.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using Holo.Managers;
using Holo.Source.Virtual;
using Holo.Source.Virtual.Games;
using Holo.Source.Virtual.Users;
using Holo.Virtual.Rooms;
using Holo.Virtual.Rooms.Items;
using Holo.Virtual.Users.Items;
using Holo.Virtual.Users.Messenger;
using Ion.Storage;

namespace Holo.Virtual.Users
{
    /// <summary>
    /// The logged in user: the account row, the room the user is in, trading and the hand.
    /// </summary>
    public partial class virtualUser
    {
        /// <summary>
        /// Its signature matches useTeleporter, so an instance can point at that method.
        /// </summary>
        public delegate void TeleporterUsageSleep(floorItem door, int entryid, int roomid);

        #region Account
        public int ID;
        /// <summary>
        /// Returns ID under a second name.
        /// </summary>
        public int userID { get { return ID; } }
        public string _Username;
        public string _Figure;
        public string _Sex;
        public string _Mission;
        /// <summary>
        /// Starts empty, and the room unit's details add the "p:" field only when this is not
        /// empty.
        /// </summary>
        public string _figureSwim = "";
        public byte _Rank;
        public int _Credits;
        public int _Tickets;
        public int _Film;
        public int UserSearchID;
        public GameClient Client;
        public virtualMessenger Messenger;
        #endregion

        #region Room
        public int _roomID;
        public bool _inPublicroom;
        public int _teleporterID;
        public bool _ROOMACCESS_PRIMARY_OK;
        public bool _ROOMACCESS_SECONDARY_OK;
        public bool _isOwner;
        public bool _hasRights;
        public virtualRoom Room;
        public virtualRoomUser roomUser;
        /// <summary>
        /// Valid only while roomUser is set; reading it otherwise dereferences null.
        /// </summary>
        public virtualRoomUserStatusManager statusManager { get { return roomUser.statusManager; } }
        /// <summary>
        /// refreshIgnoreList replaces this whole list with the names read from the rows.
        /// </summary>
        public List<string> _ignoredUsers = new List<string>();
        public virtualSongEditor songEditor;
        public GamePlayer GamePlayer;
        #endregion

        #region Trading and hand
        /// <summary>
        /// A value of -1 means there is no trade partner; abortTrade sets it back to -1.
        /// </summary>
        public int _tradePartnerUID = -1;
        public bool _tradeAccept;
        /// <summary>
        /// Has a fixed 65 slots, and only the first _tradeItemCount of them are offered items.
        /// </summary>
        public int[] _tradeItems = new int[65];
        public int _tradeItemCount;
        /// <summary>
        /// The page last sent, kept so that later refreshHand modes move relative to it.
        /// </summary>
        private int _handPage;
        #endregion

        /// <summary>
        /// Never null: an unknown ticket gives a user whose ID is 0.
        /// </summary>
        public static virtualUser loadByTicket(string ticket)
        {
            virtualUser User = new virtualUser();
            DataRow row;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("ticket", ticket);
                row = dbClient.ReadDataRow("SELECT id,name,rank,credits,tickets,film FROM users WHERE ticket_sso = @ticket AND ticket_sso <> ''");
            }
            // With no row the user keeps ID 0 and default fields, so callers tell a failed login
            // apart by ID.
            if (row != null)
            {
                User.ID = Convert.ToInt32(row["id"]);
                User._Username = row["name"].ToString();
                User._Rank = Convert.ToByte(row["rank"]);
                User._Credits = Convert.ToInt32(row["credits"]);
                User._Tickets = Convert.ToInt32(row["tickets"]);
                User._Film = Convert.ToInt32(row["film"]);
                // Only the look is loaded here. The refreshSettings and refreshRoom flags are
                // false, so nothing is sent through Client, which is not set on this new object
                // yet.
                User.refreshAppearance(true, false, false);
            }
            return User;
        }

        /// <summary>
        /// Sends a ready packet: its base64 header, then its content.
        /// </summary>
        public void sendData(string Data)
        {
            // Char 1 is appended to end the frame, and the text is turned into bytes with
            // Encoding.Default.
            Client.Send(System.Text.Encoding.Default.GetBytes(Data + Convert.ToChar(1)));
        }

        /// <summary>
        /// Called when the connection ends: leaves the game, the room and the user list.
        /// </summary>
        public void Disponse()
        {
            // Each step is guarded by its own null check, so a user who never joined a game or
            // room is still removed from the user list.
            if (GamePlayer != null)
                GamePlayer.Game.RemovePlayer(GamePlayer.roomUID, -1);
            if (Room != null && roomUser != null)
                Room.removeUser(roomUser.roomUID, false);
            userManager.removeUser(this);
        }

        #region Refreshes
        /// <summary>
        /// Reads the look from the row, sends the user object to the user, and the new look to the room.
        /// </summary>
        public void refreshAppearance(bool reloadFromDB, bool refreshSettings, bool refreshRoom)
        {
            if (reloadFromDB)
            {
                DataRow row;
                using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                    row = dbClient.ReadDataRow("SELECT figure,sex,mission,figure_swim FROM users WHERE id = '" + ID + "'");
                _Figure = row["figure"].ToString();
                _figureSwim = row["figure_swim"].ToString();
                _Sex = row["sex"].ToString();
                _Mission = row["mission"].ToString();
            }
            if (refreshSettings)
            {
                // Message 5 carries the id, name, figure, sex and mission as strings, then tickets
                // and film as wired numbers; credits are not part of it.
                FuseBuilder Message = new FuseBuilder(5);
                Message.AppendString(ID);
                Message.AppendString(_Username);
                Message.AppendString(_Figure);
                Message.AppendString(_Sex);
                Message.AppendString(_Mission);
                Message.AppendWired(_Tickets);
                Message.AppendWired(_Film);
                Client.SendMessage(Message);
            }
            // Sent only while the user is in a room, and the roomUID tells the other clients which
            // unit changed its look.
            if (refreshRoom && Room != null && roomUser != null)
            {
                FuseBuilder Message = new FuseBuilder(266);
                Message.AppendWired(roomUser.roomUID);
                Message.AppendString(_Figure);
                Message.AppendString(_Sex);
                Message.AppendString(_Mission);
                Room.SendMessage(Message);
            }
        }

        public void refreshValueables(bool refreshCredits, bool refreshTickets, bool refreshFilm)
        {
            // One builder is reused, and each chosen value is sent as its own message. For
            // example, credits and film both set gives message 6, then message 4.
            FuseBuilder Message = new FuseBuilder();
            if (refreshCredits)
            {
                Message.Initalize(6);
                Message.Append(_Credits);
                Client.SendMessage(Message);
            }
            if (refreshTickets)
            {
                Message.Initalize(124);
                Message.Append(_Tickets);
                Client.SendMessage(Message);
            }
            if (refreshFilm)
            {
                Message.Initalize(4);
                Message.Append(_Film);
                Client.SendMessage(Message);
            }
        }

        /// <summary>
        /// The club subscription: days left, months passed and months paid ahead.
        /// </summary>
        public void refreshClub()
        {
            DataRow row;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                row = dbClient.ReadDataRow("SELECT days_left,months_expired,months_left FROM users_club WHERE userid = '" + ID + "'");
            FuseBuilder Message = new FuseBuilder(7);
            Message.AppendString("club");
            // With no club row, all three numbers are 0 and the trailing boolean is false.
            Message.AppendWired(row == null ? 0 : row["days_left"]);
            Message.AppendWired(row == null ? 0 : row["months_expired"]);
            Message.AppendWired(row == null ? 0 : row["months_left"]);
            Message.AppendBoolean(row != null);
            Client.SendMessage(Message);
        }

        /// <summary>
        /// All badges of the user, then the badges worn with their slots.
        /// </summary>
        public void refreshBadges()
        {
            List<userBadge> Badges = new List<userBadge>();
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                foreach (DataRow row in dbClient.ReadDataTable("SELECT badgeid,slotid FROM users_badges WHERE userid = '" + ID + "' ORDER BY badgeid").Rows)
                    Badges.Add(userBadge.Parse(row));

            FuseBuilder Message = new FuseBuilder(229);
            // Sends the count and every badge id in badgeid order, then a slot and id pair for
            // each badge with a slot above 0. Badge ADM in slot 1 and HC1 in slot 0 give 2, ADM,
            // HC1, then 1, ADM.
            Message.AppendWired(Badges.Count);
            foreach (userBadge Badge in Badges)
                Message.AppendString(Badge.badgeID);
            foreach (userBadge Badge in Badges)
            {
                if (Badge.slotID > 0)
                {
                    Message.AppendWired(Badge.slotID);
                    Message.AppendString(Badge.badgeID);
                }
            }
            Client.SendMessage(Message);
        }

        /// <summary>
        /// The group the user is in and the user's status in it.
        /// </summary>
        public void refreshGroupStatus()
        {
            DataRow row;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                row = dbClient.ReadDataRow("SELECT groupid,group_status FROM users WHERE id = '" + ID + "'");
            FuseBuilder Message = new FuseBuilder(310);
            Message.AppendWired(row["groupid"]);
            Message.AppendWired(row["group_status"]);
            Client.SendMessage(Message);
        }

        /// <summary>
        /// The names ignored, from the rows, sent as a count and each name (420).
        /// </summary>
        public void refreshIgnoreList()
        {
            List<string> Ignored = new List<string>();
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                foreach (DataRow row in dbClient.ReadDataTable("SELECT ignoredname FROM users_ignores WHERE userid = '" + ID + "' ORDER BY ignoredname").Rows)
                    Ignored.Add(row["ignoredname"].ToString());
            // The in-memory list is replaced by exactly the names that were sent.
            _ignoredUsers = Ignored;
            FuseBuilder Message = new FuseBuilder(420);
            Message.AppendWired(Ignored.Count);
            foreach (string Name in Ignored)
                Message.AppendString(Name);
            Client.SendMessage(Message);
        }

        /// <summary>
        /// One page (9 items) of the hand (140): "new" the first, "next", "prev", "last", and
        /// "update" the same page again. Each item is "SI", id, place, S or I, id, sprite, then
        /// size and state; the total count ends it.
        /// </summary>
        public void refreshHand(string Mode)
        {
            DataTable Items;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                Items = dbClient.ReadDataTable("SELECT id,tid,var FROM furniture WHERE ownerid = '" + ID + "' AND roomid = '0' ORDER BY id");
            // Uses integer division: 20 items give 19/9 = 2, so pages 0 to 2. With 0 items, -1/9
            // truncates to 0, so the last page is 0.
            int lastPage = Math.Max(0, (Items.Rows.Count - 1) / 9);
            if (Mode == "new") _handPage = 0;
            else if (Mode == "next") _handPage++;
            else if (Mode == "prev") _handPage--;
            else if (Mode == "last") _handPage = lastPage;
            // Keeps the page in range, so "prev" on page 0 stays on 0 and "next" past the end
            // stays on the last page. "update" or any other mode keeps the current page, clamped
            // in case the number of items shrank.
            _handPage = Math.Max(0, Math.Min(_handPage, lastPage));

            FuseBuilder Message = new FuseBuilder(140);
            // Page 2 of 20 items covers i = 18 and 19. The place sent is this absolute index, not
            // the position on the page.
            for (int i = _handPage * 9; i < Items.Rows.Count && i < _handPage * 9 + 9; i++)
                Message.Append(handItem(Items.Rows[i], i));
            // Char 13 closes the item list, and the total item count follows it.
            Message.AppendChar(13);
            Message.Append(Items.Rows.Count);
            Client.SendMessage(Message);
        }
        private static string handItem(DataRow row, int Place)
        {
            char c = Convert.ToChar(30);
            Holo.Source.Virtual.Catalogue.itemTemplate Template = catalogueManager.getItem(Convert.ToInt32(row["tid"]));
            // A template with TypeID 0 gives "I" and no size fields; any other gives "S" plus
            // Length and Width. Each field ends with char 30, and the item ends with "/".
            return "SI" + c + row["id"] + c + Place + c + (Template.TypeID == 0 ? "I" : "S") + c + row["id"] + c + Template.Sprite + c
                + (Template.TypeID == 0 ? "" : Template.Length.ToString() + c + Template.Width + c) + row["var"] + c + "/";
        }

        /// <summary>
        /// Both offers and both accept states (108): each side is its name, accepted, then its items.
        /// </summary>
        public void refreshTradeBoxes()
        {
            // Nothing is sent when the user is not in a room or the partner is no longer in it.
            if (Room == null || !Room.containsUser(_tradePartnerUID))
                return;
            virtualUser Partner = Room.getUser(_tradePartnerUID);
            FuseBuilder Message = new FuseBuilder(108);
            // The user's own side comes first, then the partner's.
            foreach (virtualUser Side in new virtualUser[] { this, Partner })
            {
                Message.AppendString(Side._Username, 9);
                Message.AppendString(Side._tradeAccept.ToString().ToLower(), 9);
                using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                    for (int i = 0; i < Side._tradeItemCount; i++)
                        foreach (DataRow row in dbClient.ReadDataTable("SELECT id,tid,var FROM furniture WHERE id = '" + Side._tradeItems[i] + "'").Rows)
                            Message.Append(handItem(row, i));
                Message.AppendChar(13);
            }
            Client.SendMessage(Message);
        }

        /// <summary>
        /// Ends the trade for both sides (110): the offers go, the trd status goes, the hands are sent again.
        /// </summary>
        public void abortTrade()
        {
            List<virtualUser> Sides = new List<virtualUser>();
            Sides.Add(this);
            // The partner is reset only while still in the same room; otherwise only this side is
            // reset.
            if (Room != null && Room.containsUser(_tradePartnerUID))
                Sides.Add(Room.getUser(_tradePartnerUID));
            foreach (virtualUser Side in Sides)
            {
                Side._tradePartnerUID = -1;
                Side._tradeAccept = false;
                // A fresh array is used, so no old ids stay behind the zero count.
                Side._tradeItems = new int[65];
                Side._tradeItemCount = 0;
                if (Side.roomUser != null)
                {
                    Side.statusManager.removeStatus("trd");
                    Side.roomUser.Refresh();
                }
                // Each side is sent message 110 and then its hand again, with "update" keeping the
                // page it was on.
                Side.Client.SendMessage(new FuseBuilder(110));
                Side.refreshHand("update");
            }
        }

        /// <summary>
        /// After the door's animation: to the linked teleporter in this room, or told (62) to go
        /// to its room, which GOVIADOOR then enters.
        /// </summary>
        public void useTeleporter(floorItem Door, int entryID, int roomID)
        {
            // Local copies are checked once, so the method keeps using the same room and unit even
            // if the fields change while it sleeps.
            virtualRoom Room = this.Room;
            virtualRoomUser roomUser = this.roomUser;
            if (Room == null || roomUser == null)
                return;
            // walkLock stays true during the one-second sleep, and the sleep blocks the calling
            // thread.
            roomUser.walkLock = true;
            Thread.Sleep(1000);
            roomUser.walkLock = false;
            // In the same room with the entry item present, the unit moves onto the item's square.
            // Otherwise _teleporterID is stored and message 62 sends "entryID/roomID", for example
            // "55/12".
            if (roomID == _roomID && Room.floorItemManager.containsItem(entryID))
            {
                floorItem Entry = Room.floorItemManager.getItem(entryID);
                Room.moveUser(roomUser, Entry.X, Entry.Y, false, true);
                return;
            }
            _teleporterID = entryID;
            FuseBuilder Message = new FuseBuilder(62);
            Message.Append(entryID + "/" + roomID);
            Client.SendMessage(Message);
        }
        #endregion
    }
}
