using System;
using Holo.Virtual.Rooms;

namespace Holo.Virtual.Users
{
    /// <summary>
    /// A user standing in a room: position, goal, rotation and statuses.
    /// </summary>
    public class virtualRoomUser
    {
        public virtualUser User;
        public virtualRoom Room;
        public int roomUID;
        public int X;
        public int Y;
        public double H;
        public int Z1;
        public int Z2;
        public int goalX = -1;
        public int goalY = -1;
        public bool walkLock;
        public bool walkDoor;
        public bool hasLidoVoted;
        public virtualRoomUserStatusManager statusManager;

        public virtualRoomUser(virtualUser User, virtualRoom Room, int roomUID)
        {
            this.User = User;
            this.Room = Room;
            this.roomUID = roomUID;
            this.statusManager = new virtualRoomUserStatusManager(this);
        }

        /// <summary>
        /// The unit as the user list shows it.
        /// </summary>
        public string detailsString
        {
            get
            {
                return "i:" + roomUID + "\r" + "a:" + User.ID + "\r" + "n:" + User._Username + "\r" + "f:" + User._Figure + "\r" + "s:" + User._Sex + "\r"
                    + "l:" + X + " " + Y + " " + H.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\r" + "c:" + User._Mission + "\r"
                    + (User._figureSwim != "" ? "p:" + User._figureSwim + "\r" : "");
            }
        }
        /// <summary>
        /// roomUID x,y,h,head,body/status value/..., ended by char 13.
        /// </summary>
        public string statusString
        {
            get { return roomUID + " " + X + "," + Y + "," + H.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + Z1 + "," + Z2 + "/" + statusManager.ToString() + Convert.ToChar(13); }
        }

        /// <summary>
        /// Sends this unit's status to the room.
        /// </summary>
        public void Refresh()
        {
            FuseBuilder Message = new FuseBuilder(34);
            Message.Append(statusString);
            Room.SendMessage(Message);
        }
    }
}
