using System;

namespace Holo.Source.Virtual.Catalogue
{
    /// <summary>
    /// One part of a deal: so many items of a template.
    /// </summary>
    public class catalogueDeal
    {
        public int mTemplateID;
        public int mItemCount;
    }
}
