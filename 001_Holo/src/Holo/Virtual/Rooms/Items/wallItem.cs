using System;
using Holo.Source.Virtual.Catalogue;

namespace Holo.Virtual.Rooms.Items
{
    /// <summary>
    /// An item on a wall of a room, at its wall position (":w=3,2 l=10,31 r").
    /// </summary>
    public class wallItem
    {
        public int ID;
        public int templateID;
        public string Sprite;
        public string wallPosition;
        public string Var;

        public wallItem(int ID, itemTemplate Template, string wallPosition, string Var)
        {
            this.ID = ID;
            this.templateID = Template.ID;
            this.Sprite = Template.Sprite;
            this.wallPosition = wallPosition;
            this.Var = Var;
        }

        /// <summary>
        /// id, sprite, a space, the position and the state, as the item update (85) sends them.
        /// </summary>
        public override string ToString()
        {
            return ID + "\t" + Sprite + "\t" + " " + wallPosition + "\t" + Var;
        }
    }
}
