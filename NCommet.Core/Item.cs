using System;
using System.Collections.Generic;
using NCommet.Core.Services;

namespace NCommet.Core
{
    /// <summary>
    /// A node of the content tree: it has a type, a parent, children and one content.
    /// </summary>
    public class Item
    {
        private ContentBase content;

        public virtual int Id { get; protected set; }
        public virtual string Name { get; set; }
        public virtual string ItemType { get; set; }
        public virtual Item Parent { get; set; }
        public virtual IList<Item> Children { get; protected set; } = new List<Item>();

        /// <summary>
        /// The content that this item holds; the item becomes the content's container.
        /// </summary>
        public virtual ContentBase Content
        {
            get { return content; }
            set
            {
                content = value;
                if (value != null)
                    value.Container = this;
            }
        }

        /// <summary>
        /// Loads an item through the container's persister. An unknown id gives null when
        /// returnNullIfMissing is set, else an ArgumentException.
        /// </summary>
        public static Item Get(int id, bool returnNullIfMissing)
        {
            Item item = NCommetContainer.Instance.Persister.Get<Item>(id);
            if (item == null && !returnNullIfMissing)
                throw new ArgumentException("No item with id " + id);
            return item;
        }

        public static IList<int> ToIntList(IEnumerable<Item> items)
        {
            List<int> ids = new List<int>();
            foreach (Item item in items)
                ids.Add(item.Id);
            return ids;
        }
    }
}
