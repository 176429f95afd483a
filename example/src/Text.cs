using System;
using NCommet.Core;

namespace NCommet.Example
{
    /// <summary>
    /// The content of the example's items, indexed for sorting by title (1), rank (2) and
    /// creation date (3).
    /// </summary>
    public class Text : ContentBase
    {
        [Indexable(1)]
        public virtual string Title { get; set; }

        [Indexable(2)]
        public virtual int Rank { get; set; }

        [Indexable(3)]
        public virtual DateTime Created { get; set; }
    }
}
