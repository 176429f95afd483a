using System;

namespace NCommet.Core
{
    /// <summary>
    /// What a role may do with an item.
    /// </summary>
    [Flags]
    public enum AccessLevel
    {
        none = 0,
        read = 1,
        write = 2,
        all = read | write
    }

    public class ItemEventArgs : EventArgs
    {
        public ItemEventArgs(Item item)
        {
            Item = item;
        }

        public Item Item { get; private set; }
    }

    public delegate void ItemHandler(object sender, ItemEventArgs e);

    /// <summary>
    /// Marks a content property whose value is indexed under the given sort key.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class IndexableAttribute : Attribute
    {
        public IndexableAttribute(int key)
        {
            Key = key;
        }

        public int Key { get; private set; }
    }
}
