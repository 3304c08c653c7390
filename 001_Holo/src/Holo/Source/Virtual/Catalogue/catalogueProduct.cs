using System;

namespace Holo.Source.Virtual.Catalogue
{
    /// <summary>
    /// What a page sells: an item template, or a deal of several, for its cost in credits.
    /// </summary>
    public class catalogueProduct
    {
        public int mID;
        public int mTemplateID;
        public int mCost;
    }
}
