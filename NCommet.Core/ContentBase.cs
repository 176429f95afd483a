using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace NCommet.Core
{
    /// <summary>
    /// The content of an item. A subclass's public read/write properties are stored together in
    /// SerializedData.
    /// </summary>
    public abstract class ContentBase
    {
        public virtual int Id { get; protected set; }
        public virtual Item Container { get; set; }

        /// <summary>
        /// The subclass's public read/write properties as name=value pairs joined by '&amp;', each
        /// value in its invariant form and escaped; a null value is left out. Setting it reads the
        /// properties back.
        /// </summary>
        protected virtual string SerializedData
        {
            get
            {
                List<string> pairs = new List<string>();
                foreach (PropertyInfo p in GetType().GetProperties())
                {
                    object value = p.DeclaringType != typeof(ContentBase) && p.CanWrite ? p.GetValue(this, null) : null;
                    if (value != null)
                        pairs.Add(p.Name + "=" + Uri.EscapeDataString(TypeDescriptor.GetConverter(p.PropertyType).ConvertToInvariantString(value)));
                }
                return string.Join("&", pairs.ToArray());
            }
            set
            {
                foreach (string pair in (value ?? "").Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] parts = pair.Split('=');
                    PropertyInfo p = GetType().GetProperty(parts[0]);
                    if (p != null && p.CanWrite)
                        p.SetValue(this, TypeDescriptor.GetConverter(p.PropertyType).ConvertFromInvariantString(Uri.UnescapeDataString(parts[1])), null);
                }
            }
        }
    }
}
