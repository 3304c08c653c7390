using System;
using System.Data;
using Holo.Catalogue.Marketplace;

namespace Holo.Source.Virtual.Catalogue
{
    /// <summary>
    /// A kind of item, from its catalogue_items row. TypeID 0 is a wall item; floor items are 1
    /// solid, 2 seat, 3 bed, 4 walkable and 5 door.
    /// </summary>
    public class itemTemplate
    {
        public int ID;
        public string Sprite;
        public byte TypeID;
        public int Length;
        public int Width;
        public double Top;
        public string Colour;
        public bool Tradeable;
        /// <summary>
        /// The words of the sprite name; the first tells wallpaper and landscape.
        /// </summary>
        public string[] posterString;

        public itemTemplate(DataRow row)
        {
            Marketplace Item = Marketplace.Parse(row);
            ID = Item.TemplateID;
            Sprite = Item.CCTName;
            TypeID = (byte)Item.TypeID;
            Length = Item.Length;
            Width = Item.Width;
            Top = Item.Height;
            Colour = row["colour"].ToString();
            Tradeable = Convert.ToInt32(row["tradeable"]) == 1;
            posterString = Sprite.Split(' ');
        }

        public bool SoundMachine { get { return Sprite.StartsWith("sound_machine"); } }
        public bool Jukebox { get { return Sprite.StartsWith("jukebox"); } }
    }
}
