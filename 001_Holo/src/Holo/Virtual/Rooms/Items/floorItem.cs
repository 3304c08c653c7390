using System;
using System.Globalization;
using Holo.Source.Virtual.Catalogue;

namespace Holo.Virtual.Rooms.Items
{
    /// <summary>
    /// An item on the floor of a room. Z is its rotation (0-7), H the height it stands at.
    /// </summary>
    public class floorItem
    {
        public int ID;
        public int templateID;
        public int X;
        public int Y;
        public int Z;
        public double H;
        public string Var;
        public itemTemplate Template;

        public floorItem(int ID, itemTemplate Template, int X, int Y, int Z, double H, string Var)
        {
            this.ID = ID;
            this.templateID = Template.ID;
            this.Template = Template;
            this.X = X;
            this.Y = Y;
            this.Z = Z;
            this.H = H;
            this.Var = Var;
        }

        public string Sprite { get { return Template.Sprite; } }
        public byte TypeID { get { return Template.TypeID; } }
        public double Top { get { return Template.Top; } }
        /// <summary>
        /// The tiles across x and y; turned a quarter (2 or 6) they swap.
        /// </summary>
        public int lengthX { get { return Z == 2 || Z == 6 ? Template.Width : Template.Length; } }
        public int lengthY { get { return Z == 2 || Z == 6 ? Template.Length : Template.Width; } }

        public override string ToString()
        {
            return ID + Convert.ToChar(2).ToString() + Sprite + Convert.ToChar(2) + Encoding.encodeVL64(X) + Encoding.encodeVL64(Y) + Encoding.encodeVL64(Template.Length) + Encoding.encodeVL64(Template.Width) + Encoding.encodeVL64(Z)
                + H.ToString(CultureInfo.InvariantCulture) + Convert.ToChar(2) + Template.Colour + Convert.ToChar(2) + Var + Convert.ToChar(2);
        }
    }
}
