using System;

namespace Holo.Source.Virtual.Catalogue
{
    /// <summary>
    /// A catalogue page, shown from MinRank up.
    /// </summary>
    public class cataloguePage
    {
        public int IndexID;
        public byte MinRank;
        public string Name;
    }
}
