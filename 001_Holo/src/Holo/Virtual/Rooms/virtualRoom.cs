/*
 * Holds one loaded room: it reads the model's heightmap into per-tile arrays, builds the floor and
 * wall item managers, computes collision, then starts a background thread that steps walking units
 * every 470 milliseconds. Users enter with addUser and leave with removeUser, and the last one out
 * removes the room from roomManager and stops that thread. The _Users dictionary and the sqUNIT
 * occupancy grid change together under a lock on _Users. Senders loop over the Units copy, so they
 * do not hold that lock while sending. A walk runs from moveUser, which sets a goal, to
 * cycleUsers, which calls walkUser for one pathfinder step and arriveUser at the goal.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using System.Threading;
using Holo.Managers;
using Holo.Virtual.Rooms.Items;
using Holo.Virtual.Rooms.Pathfinding;
using Holo.Virtual.Users;
using Ion.Storage;

namespace Holo.Virtual.Rooms
{
    /// <summary>
    /// A room in memory while someone is inside: its model, items and units (by roomUID), and the
    /// walking cycle that moves each unit one step a cycle.
    /// </summary>
    public class virtualRoom
    {
        public int roomID;
        public bool isPublicroom;
        public string Heightmap;
        public string PublicroomItems;
        /// <summary>
        /// The entry tile and the direction (Z) a user faces there, from the room model.
        /// </summary>
        public int doorX, doorY, doorZ;
        private bool hasDivingBoard;
        /// <summary>
        /// Tile states for the pathfinder: 0 blocked, 1 free, 2 only as a goal (seats, beds, teleporters).
        /// </summary>
        public byte[,] sqSTATE;
        /// <summary>
        /// True on a tile where a unit stands. It is set and cleared under the _Users lock and
        /// passed to every Path call.
        /// </summary>
        public bool[,] sqUNIT;
        /// <summary>
        /// Heights from the heightmap digits only; refreshCollision starts each rebuild from these.
        /// </summary>
        public double[,] sqFLOORHEIGHT;
        /// <summary>
        /// Floor heights after floor items have changed them, rebuilt by refreshCollision; a unit's
        /// H is read from here.
        /// </summary>
        public double[,] sqHEIGHT;
        public Dictionary<int, virtualRoomUser> _Users = new Dictionary<int, virtualRoomUser>();
        public floorItemManager floorItemManager;
        public wallItemManager wallItemManager;
        /// <summary>
        /// The unit on the diving board, set in arriveUser and cleared when that unit leaves.
        /// </summary>
        public virtualRoomUser Diver;
        public List<int> divingVotes = new List<int>();
        public int[] InfobusPoll_answers = new int[6];
        private IHIPathfinder Pathfinder = new IHIPathfinder();
        /// <summary>
        /// Set when the last user leaves; the walking loop ends at its next check.
        /// </summary>
        private bool mClosed;

        public virtualRoom(int roomID, bool isPublicroom)
        {
            this.roomID = roomID;
            this.isPublicroom = isPublicroom;
            DataRow Model;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("roomid", roomID);
                Model = dbClient.ReadDataRow("SELECT room_models.* FROM room_models,rooms WHERE rooms.id = @roomid AND room_models.model = rooms.model");
            }
            Heightmap = Model["heightmap"].ToString();
            PublicroomItems = Model["publicroom_items"].ToString();
            doorX = Convert.ToInt32(Model["door_x"]);
            doorY = Convert.ToInt32(Model["door_y"]);
            doorZ = Convert.ToInt32(Model["door_z"]);
            hasDivingBoard = Convert.ToInt32(Model["divingboard"]) == 1;

            // Rows are split on char 13 with empty entries dropped. The width comes from the first
            // row and the height from the row count: rows "x00" and "011" give a 3 by 2 grid in
            // which tile (1,1) has floor height 1 and the 'x' tile keeps 0.
            string[] Rows = Heightmap.Split(new char[] { Convert.ToChar(13) }, StringSplitOptions.RemoveEmptyEntries);
            int maxX = Rows[0].Length, maxY = Rows.Length;
            sqSTATE = new byte[maxX, maxY];
            sqUNIT = new bool[maxX, maxY];
            sqFLOORHEIGHT = new double[maxX, maxY];
            sqHEIGHT = new double[maxX, maxY];
            for (int y = 0; y < maxY; y++)
            {
                // A row shorter than the first leaves its remaining tiles at height 0.
                for (int x = 0; x < maxX && x < Rows[y].Length; x++)
                {
                    char Tile = Rows[y][x];
                    if (char.IsDigit(Tile))
                        sqFLOORHEIGHT[x, y] = Tile - '0';
                }
            }
            // The item managers need the arrays above, and refreshCollision needs
            // floorItemManager, so this order is required.
            floorItemManager = new floorItemManager(this);
            wallItemManager = new wallItemManager(this);
            refreshCollision();

            // As a background thread it does not keep the process alive.
            Thread walkThread = new Thread(cycleUsers);
            walkThread.IsBackground = true;
            walkThread.Start();
        }

        /// <summary>
        /// Builds the tile states and heights from the heightmap and the floor items, for walking.
        /// </summary>
        public void refreshCollision()
        {
            string[] Rows = Heightmap.Split(new char[] { Convert.ToChar(13) }, StringSplitOptions.RemoveEmptyEntries);
            // New arrays are filled first and assigned to sqSTATE and sqHEIGHT only once complete.
            byte[,] State = new byte[sqSTATE.GetLength(0), sqSTATE.GetLength(1)];
            float[,] Height = new float[State.GetLength(0), State.GetLength(1)];
            for (int y = 0; y < State.GetLength(1); y++)
                for (int x = 0; x < State.GetLength(0) && x < Rows[y].Length; x++)
                    State[x, y] = (byte)(char.IsDigit(Rows[y][x]) ? 1 : 0);
            // Cloned, so the heights that items add never overwrite the plain floor heights in
            // sqFLOORHEIGHT.
            double[,] ItemHeight = (double[,])sqFLOORHEIGHT.Clone();
            floorItemManager.applyCollision(State, ItemHeight);
            for (int y = 0; y < State.GetLength(1); y++)
                for (int x = 0; x < State.GetLength(0); x++)
                    Height[x, y] = (float)ItemHeight[x, y];
            sqSTATE = State;
            sqHEIGHT = ItemHeight;
            // The pathfinder receives its own float copy of the heights.
            Pathfinder.ApplyCollisionMap(State, Height);
        }

        #region Users
        /// <summary>
        /// Places the user at the door (or at the teleporter the user arrives by) and tells the room.
        /// </summary>
        public void addUser(virtualUser User)
        {
            virtualRoomUser roomUser;
            lock (_Users)
            {
                // Takes the lowest free id from 1: with units 1, 2 and 4 inside, the new one gets
                // 3.
                int roomUID = 1;
                while (_Users.ContainsKey(roomUID)) roomUID++;
                roomUser = new virtualRoomUser(User, this, roomUID);
                roomUser.X = doorX;
                roomUser.Y = doorY;
                roomUser.Z1 = roomUser.Z2 = doorZ;
                // A user who arrives by a teleporter that is in this room starts on it with its
                // direction; otherwise the door is used.
                if (User._teleporterID > 0 && floorItemManager.containsItem(User._teleporterID))
                {
                    floorItem Teleporter = floorItemManager.getItem(User._teleporterID);
                    roomUser.X = Teleporter.X;
                    roomUser.Y = Teleporter.Y;
                    roomUser.Z1 = roomUser.Z2 = Teleporter.Z;
                }
                // Reset in every case, so a later entry without a teleporter starts at the door.
                User._teleporterID = 0;
                roomUser.H = sqHEIGHT[roomUser.X, roomUser.Y];
                _Users.Add(roomUID, roomUser);
                sqUNIT[roomUser.X, roomUser.Y] = true;
            }
            User.roomUser = roomUser;
            // Rights add the flatctrl status, with the value "useradmin" for the owner.
            if (User._hasRights)
                roomUser.statusManager.addStatus("flatctrl", User._isOwner ? "useradmin" : "");
            // Runs after the add, so visitors_now includes the new user.
            updateVisitors(User.ID, roomID);

            // 28 with the new unit's details goes to everyone, the new user included. The same
            // builder is then reset to 34 for the statuses of all units and sent to the new user
            // only; reusing it works because SendMessage turns the builder into text at the call.
            FuseBuilder Message = new FuseBuilder(28);
            Message.Append(roomUser.detailsString);
            SendMessage(Message);
            Message.Initalize(34);
            foreach (virtualRoomUser Unit in Units)
                Message.Append(Unit.statusString);
            User.Client.SendMessage(Message);
        }

        /// <summary>
        /// Takes the unit out of the room; with Kicked the user is sent back to the hotel view (18).
        /// </summary>
        public void removeUser(int roomUID, bool Kicked)
        {
            virtualRoomUser roomUser;
            lock (_Users)
            {
                // A unit already removed returns here, so a second call has no effect.
                if (!_Users.TryGetValue(roomUID, out roomUser))
                    return;
                _Users.Remove(roomUID);
                sqUNIT[roomUser.X, roomUser.Y] = false;
                if (Diver == roomUser)
                    Diver = null;
            }
            virtualUser User = roomUser.User;
            // -1 means no trade; an open trade is aborted before the user's room links are
            // cleared.
            if (User._tradePartnerUID != -1)
                User.abortTrade();
            User.Room = null;
            User.roomUser = null;
            User.songEditor = null;
            User._ROOMACCESS_SECONDARY_OK = false;
            User._isOwner = false;
            User._hasRights = false;
            // Runs after the removal, so visitors_now no longer counts the user, and the user's
            // room id becomes 0.
            updateVisitors(User.ID, 0);
            if (Kicked)
                User.Client.SendMessage(new FuseBuilder(18));

            // 29 with the roomUID tells the users still inside.
            FuseBuilder Message = new FuseBuilder(29);
            Message.Append(roomUID);
            SendMessage(Message);

            lock (_Users)
            {
                // The empty check is made under the lock. The last one out unregisters the room
                // and stops cycleUsers at its next check.
                if (_Users.Count == 0)
                {
                    roomManager.removeRoom(roomID);
                    mClosed = true;
                }
            }
        }

        private void updateVisitors(int userID, int userRoomID)
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("roomid", roomID);
                // The count is whatever the dictionary holds at the time of the call; a userRoomID
                // of 0 marks the user as in no room.
                dbClient.AddParamWithValue("visitors", _Users.Count);
                dbClient.AddParamWithValue("userid", userID);
                dbClient.AddParamWithValue("userroomid", userRoomID);
                dbClient.ExecuteQuery("UPDATE rooms SET visitors_now = @visitors WHERE id = @roomid");
                dbClient.ExecuteQuery("UPDATE users SET roomid = @userroomid WHERE id = @userid");
            }
        }

        /// <summary>
        /// A copy of the units, safe to walk through while others come and go.
        /// </summary>
        public List<virtualRoomUser> Units
        {
            // Built under the lock, so callers can loop and send without holding it.
            get { lock (_Users) return new List<virtualRoomUser>(_Users.Values); }
        }
        public bool containsUser(int roomUID)
        {
            lock (_Users) return _Users.ContainsKey(roomUID);
        }
        public virtualUser getUser(int roomUID)
        {
            // Throws when the roomUID is absent; containsUser checks for that first.
            lock (_Users) return _Users[roomUID].User;
        }
        public virtualRoomUser getRoomUser(string userName)
        {
            // An exact, case-sensitive name match over a copy of the units; null when none
            // matches.
            foreach (virtualRoomUser Unit in Units)
                if (Unit.User._Username == userName)
                    return Unit;
            return null;
        }

        /// <summary>
        /// The user list (28) of everyone inside.
        /// </summary>
        public string dynamicUnits
        {
            get
            {
                StringBuilder Units = new StringBuilder();
                foreach (virtualRoomUser Unit in this.Units)
                    Units.Append(Unit.detailsString);
                return Units.ToString();
            }
        }
        public string Flooritems { get { return floorItemManager.ToString(); } }
        #endregion

        #region Walking
        /// <summary>
        /// walk: set the tile as the goal; otherwise put the unit on the tile at once.
        /// </summary>
        public void moveUser(virtualRoomUser roomUser, int X, int Y, bool walk, bool refresh)
        {
            // Walking only sets the goal, and cycleUsers then moves the unit one step per cycle.
            // Otherwise the unit is placed at once: the occupancy moves with it, its height
            // follows the new tile, and any walk status is dropped.
            if (walk)
            {
                roomUser.goalX = X;
                roomUser.goalY = Y;
                return;
            }
            lock (_Users)
            {
                sqUNIT[roomUser.X, roomUser.Y] = false;
                roomUser.X = X;
                roomUser.Y = Y;
                roomUser.H = sqHEIGHT[X, Y];
                sqUNIT[X, Y] = true;
            }
            roomUser.statusManager.removeStatus("mv");
            if (refresh)
                roomUser.Refresh();
        }

        private void cycleUsers()
        {
            while (!mClosed)
            {
                // Each unit's exceptions are caught and logged, so one failing unit does not stop
                // the others or end the thread.
                Thread.Sleep(470);
                foreach (virtualRoomUser Unit in Units)
                {
                    try { walkUser(Unit); }
                    catch (Exception ex) { Out.WriteError(ex.ToString()); }
                }
            }
        }

        private void walkUser(virtualRoomUser Unit)
        {
            // A goalX of -1 means no goal; walkLock holds the unit in place, as for the diver.
            if (Unit.goalX == -1 || Unit.walkLock)
                return;
            if (Unit.X == Unit.goalX && Unit.Y == Unit.goalY)
            {
                Unit.goalX = -1;
                Unit.statusManager.removeStatus("mv");
                arriveUser(Unit);
                return;
            }
            int[] Next;
            // The goal is checked against the map bounds before the pathfinder is asked, and a
            // goal off the map counts as no path. Next holds the x and y of the next tile.
            lock (_Users)
                Next = Unit.goalX < sqSTATE.GetLength(0) && Unit.goalY < sqSTATE.GetLength(1) && Unit.goalX >= 0 && Unit.goalY >= 0 ? Pathfinder.Path((byte)Unit.X, (byte)Unit.Y, (byte)Unit.goalX, (byte)Unit.goalY, sqUNIT) : new int[0];
            // With no path the goal is dropped, and a refresh is sent only if the unit was shown
            // walking.
            if (Next.Length == 0)
            {
                Unit.goalX = -1;
                if (Unit.statusManager.containsStatus("mv"))
                {
                    Unit.statusManager.removeStatus("mv");
                    Unit.Refresh();
                }
                return;
            }
            // The facing comes from the step: from (5,5) to (6,4) gives 1.
            Unit.Z1 = Unit.Z2 = Rotation(Unit.X, Unit.Y, Next[0], Next[1]);
            Unit.statusManager.removeStatus("sit");
            Unit.statusManager.removeStatus("lay");
            // The mv status names the next tile and its height in invariant culture, so 1.5 stays
            // "1.5" rather than "1,5", which would clash with the comma separators. The refresh
            // goes out while X and Y still hold the old tile; the unit is moved onto the next tile
            // afterwards.
            Unit.statusManager.addStatus("mv", Next[0] + "," + Next[1] + "," + sqHEIGHT[Next[0], Next[1]].ToString(CultureInfo.InvariantCulture));
            Unit.Refresh();
            lock (_Users)
            {
                sqUNIT[Unit.X, Unit.Y] = false;
                Unit.X = Next[0];
                Unit.Y = Next[1];
                Unit.H = sqHEIGHT[Unit.X, Unit.Y];
                sqUNIT[Unit.X, Unit.Y] = true;
            }
        }

        /// <summary>
        /// On the goal: sit or lie on a seat, leave by the door, or climb the diving board.
        /// </summary>
        private void arriveUser(virtualRoomUser Unit)
        {
            // Only a unit walking out by the door leaves here, and its removal counts as a kick,
            // so message 18 is sent.
            if (Unit.walkDoor && Unit.X == doorX && Unit.Y == doorY)
            {
                removeUser(Unit.roomUID, true);
                return;
            }
            // On a seat the unit takes the seat's direction; type 3 gives lay and any other type
            // sit, with the height Seat.H plus Seat.Top.
            floorItem Seat = floorItemManager.getSeat(Unit.X, Unit.Y);
            if (Seat != null)
            {
                Unit.Z1 = Unit.Z2 = Seat.Z;
                Unit.statusManager.addStatus(Seat.TypeID == 3 ? "lay" : "sit", (Seat.H + Seat.Top).ToString(CultureInfo.InvariantCulture));
            }
            // On this fixed tile in a room with a diving board the unit becomes the diver, stays
            // put while walkLock is set, and the camera follows it, for example "cam1 targetcamera
            // 3".
            if (hasDivingBoard && Unit.X == 26 && Unit.Y == 3)
            {
                Diver = Unit;
                Unit.walkLock = true;
                sendSpecialCast("cam1", "targetcamera " + Unit.roomUID);
            }
            Unit.Refresh();
        }

        /// <summary>
        /// The direction (0 north, clockwise to 7) from one tile to the next.
        /// </summary>
        public static int Rotation(int X1, int Y1, int X2, int Y2)
        {
            // Only the signs count, so any distance in one direction gives the same value. From
            // (5,5) to (4,5) gives 6, and two equal tiles give 4.
            int dX = Math.Sign(X2 - X1), dY = Math.Sign(Y2 - Y1);
            if (dX == 0) return dY < 0 ? 0 : 4;
            if (dX > 0) return dY < 0 ? 1 : (dY == 0 ? 2 : 3);
            return dY > 0 ? 5 : (dY == 0 ? 6 : 7);
        }
        #endregion

        #region Sending
        public void SendMessage(FuseBuilder Message)
        {
            sendData(Message.ToString());
        }
        /// <summary>
        /// The text is taken now and sent after Delay milliseconds.
        /// </summary>
        public void SendMessage(FuseBuilder Message, int Delay)
        {
            // The text is fixed now, but the recipients are the users inside when the delay ends.
            // Each call starts its own thread.
            string Data = Message.ToString();
            new Thread(() => { Thread.Sleep(Delay); sendData(Data); }).Start();
        }
        public void SendMessageToRights(FuseBuilder Message)
        {
            // Only units whose users hold rights receive it.
            foreach (virtualRoomUser Unit in Units)
                if (Unit.User._hasRights)
                    Unit.User.Client.SendMessage(Message);
        }
        /// <summary>
        /// Chat, shout or whisper: not sent to the users that ignore the speaker.
        /// </summary>
        public void sendChat(virtualUser Speaker, FuseBuilder Message, string Receiver)
        {
            // A null Receiver sends to everyone; otherwise only the speaker and the receiver get
            // it. Users who ignore the speaker are skipped in both cases.
            foreach (virtualRoomUser Unit in Units)
                if (!Unit.User._ignoredUsers.Contains(Speaker._Username) && (Receiver == null || Unit.User == Speaker || Unit.User._Username == Receiver))
                    Unit.User.Client.SendMessage(Message);
        }
        /// <summary>
        /// A command for an object of a public room, e.g. the pool's camera.
        /// </summary>
        public void sendSpecialCast(string Emitter, string Cast)
        {
            // 71 carries the emitter and the command separated by a space.
            FuseBuilder Message = new FuseBuilder(71);
            Message.Append(Emitter + " " + Cast);
            SendMessage(Message);
        }
        private void sendData(string Data)
        {
            // Sent as text to each user in a copy of the unit list.
            foreach (virtualRoomUser Unit in Units)
                Unit.User.sendData(Data);
        }
        #endregion

        /// <summary>
        /// A jukebox plays the play list stored for it, as a sound machine does.
        /// </summary>
        public string getJukeboxPlaylist()
        {
            // Uses the sound machine id that the floor item manager holds.
            return soundMachineManager.getMachinePlaylist(floorItemManager.soundMachineID);
        }
    }
}
