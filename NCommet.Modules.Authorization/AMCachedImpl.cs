/*
 * Caches the access level resolved for each item and role pair in memory, in front of the
 * database-backed authorization manager it extends. Reads check the cache first and, on a miss,
 * ask the base class and store whatever it returns, including none. Writes, resets and deletions
 * go to the base class first and update the cache only after that call returns. The cache is an
 * insertion-ordered dictionary guarded by one lock and trimmed by size and age on every Set and
 * Get.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using log4net;
using NCommet.Core.Agents;
using NCommet.Core;
using NCommet.Core.Services;

namespace NCommet.Modules.Authorization
{
    /// <summary>
    /// Version of AccessLevel Manager with Memory-based buffering
    /// Memory is limited to a time window and a number of items.
    /// Objects are purged when
    /// - Memory exceeds
    /// - The key is older than a certain time
    /// </summary>
    public class AMCachedImpl : AuthorizationManagerImpl
    {
        /// <summary>
        /// Shared by every instance; used for debug tracing of cache hits, misses and purges and
        /// for errors that are logged before being rethrown.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger("AMCachedImpl");

        Cache cache;
        public AMCachedImpl()
        {
            int MaxDictionarySize;
            try
            {
                // A missing setting converts to 0 and a non-numeric one throws, so both end at
                // 1000; the floor also lifts small values, e.g. "500" becomes 1000 while "5000"
                // stays 5000.
                MaxDictionarySize = Math.Max(1000, Convert.ToInt32(ConfigurationManager.AppSettings["AMCachedImpl.MaxDictionarySize"]));
            }
            catch
            {
                MaxDictionarySize = 1000;
            }

            int MaxAgeMinutes;
            try
            {
                // Same pattern as the size limit with a floor of 10 minutes, e.g. "3" becomes 10
                // and "30" stays 30.
                MaxAgeMinutes = Math.Max(10, Convert.ToInt32(ConfigurationManager.AppSettings["AMCachedImpl.MaxAgeMinutes"]));
            }
            catch
            {
                MaxAgeMinutes = 10;
            }

            cache = new Cache(MaxDictionarySize, new TimeSpan(0, MaxAgeMinutes, 0));
        }

        #region internal cache 
        /// <summary>
        /// Serves both as the dictionary key and as the stored value, carrying the cached access
        /// level and its creation time alongside the identifying pair.
        /// </summary>
        struct CacheKey
        {
            private int itemId;
            public int ItemId { get { return itemId; } }
            private string role;
            public string Role { get { return role; } }
            private DateTime createdOn;
            private AccessLevel accessLevel;

            /// <summary>
            /// The creation time is taken here, so every new key is timestamped at construction,
            /// including the lookup keys built by Get and Remove.
            /// </summary>
            public CacheKey(int ItemId, string Role, AccessLevel AccessLevel)
            {
                this.itemId = ItemId;
                this.role = Role;
                this.accessLevel = AccessLevel;
                this.createdOn = DateTime.Now;
            }

            public CacheKey(int ItemId, string Role) : this(ItemId, Role, AccessLevel.none)
            { }

            public override bool Equals(object obj)
            {
                return (obj is CacheKey && this == (CacheKey)obj);
            }
            /// <summary>
            /// Role must not be null, since its hash is taken directly; the empty string used for
            /// the anonymous role is fine.
            /// </summary>
            public override int GetHashCode()
            {
                return itemId * 17 + role.GetHashCode();
            }

            /// <summary>
            /// Only item id and role decide equality, so a lookup key built with AccessLevel.none
            /// still matches a stored entry holding any level or timestamp.
            /// </summary>
            public static bool operator ==(CacheKey x, CacheKey y)
            {
                if (Object.ReferenceEquals(x, y))
                {
                    return true;
                }

                // check for nulls
                if ((object)x == null || (object)y == null)
                {
                    return false;
                }

                return x.itemId == y.itemId && x.role == y.role;
            }

            public static bool operator !=(CacheKey x, CacheKey y)
            {
                return !(x == y);
            }

            public DateTime CreatedOn
            {
                get
                {
                    return createdOn;
                }
            }
            public AccessLevel AccessLevel
            {
                get
                {
                    return accessLevel;
                }
            }

            public TimeSpan Age
            {
                get
                {
                    return DateTime.Now.Subtract(createdOn);
                }
            }

            public override string ToString()
            {
                return String.Format("Id = {0}, Role = {1}, AL = {2}, Age = {3}", itemId, role, accessLevel, Age);
            }

        }


        /// <summary>
        /// Stores a cached version of the access level mappings.
        /// this will help us save DB access.
        /// Currently the class is designed to use an OrderedDictionary, this is to save the
        /// time we have to spend for sorting when we want to purge. More optimal implementation
        /// treats it as a data structure (since the add time can also serve as sorting key)
        /// </summary>
        class Cache
        {
            /// <summary>
            /// Insertion order doubles as age order, which lets Purge inspect only the entry at
            /// index 0 instead of sorting.
            /// </summary>
            private OrderedDictionary map = new OrderedDictionary();
            /// <summary>
            /// Every public method takes this lock, and Purge runs only while it is held.
            /// </summary>
            private object locker = new object();

            public bool Exists(int ItemId, string role)
            {
                lock(locker)
                {
                    return map.Contains(new CacheKey(ItemId, role));
                }
            }

            public void Set(int ItemId, string role, AccessLevel accessLevel)
            {
                CacheKey key;

                lock(locker)
                {
                    key = new CacheKey(ItemId, role, accessLevel);
                    // Add throws on a duplicate key, so the old entry is removed first; re-adding
                    // also moves the pair to the end with a fresh timestamp, keeping insertion
                    // order equal to age order.
                    map.Remove(key);
                    map.Add(key, key);
                    Purge();
                }
            }

            public void Remove(int ItemId, string role)
            {
                lock (locker)
                {
                    map.Remove(new CacheKey(ItemId, role));
                }
            }

            /// <summary>
            /// Clears every cached entry, not just those for the given item.
            /// </summary>
            public void Remove(int ItemId)
            {
                lock (locker)
                {
                    map.Clear();
                }
            }

            /// <summary>
            /// Like the item overload, this empties the whole cache whatever role is passed.
            /// </summary>
            public void Remove(string role)
            {
                lock (locker)
                {
                    map.Clear();
                }
            }

            public AccessLevel? Get(int ItemId, string role)
            {
                CacheKey key;
                AccessLevel? result;

                lock(locker)
                {
                    key = new CacheKey(ItemId, role);
                    // The indexer yields null for an absent key, which the nullable cast and
                    // conditional access turn into a null result meaning "not cached".
                    result = ((CacheKey?)map[key])?.AccessLevel;
                    Purge();

                    return result;
                }
            }

            /// <summary>
            /// Deletes any old cached records
            /// </summary>
            void Purge()
            {
                DateTime now = DateTime.Now;

                // Stops at the first entry that is both within the size limit and young enough;
                // later entries are newer, so none of them can be expired either. Example: with a
                // limit of 1000 and 1001 entries, index 0 is removed once for size, then removal
                // continues only while the new index 0 is older than MaxAge.
                while (map.Count > 0 && (map.Count > MaxDictionarySize || now > ((CacheKey)map[0]).CreatedOn.Add(MaxAge)))
                {
                    CacheKey key = (CacheKey)map[0];
                    // The reason logged is Size whenever the count is still over the limit,
                    // otherwise Age.
                    log.DebugFormat("Purge. Item={0}, Role={1}. Reason={2}. Age={3}.", key.ItemId, key.Role, map.Count > MaxDictionarySize ? "Size" : "Age", key.Age);

                    map.RemoveAt(0);
                }
                log.DebugFormat("Cache state. Dictionary size: {0}.", map.Count);
            }
            public Cache(int MaxDictionarySize, TimeSpan MaxAge)
            {
                this.maxDictionarySize = MaxDictionarySize;
                this.maxAge = MaxAge;
            }

            int maxDictionarySize;
            public int MaxDictionarySize
            {
                get
                {
                    return maxDictionarySize;
                }
                set
                {
                    maxDictionarySize = value;
                }
            }
            TimeSpan maxAge;
            public TimeSpan MaxAge
            {
                get
                {
                    return maxAge;
                }
                set
                {
                    maxAge = value;
                }
            }

        }
        #endregion
        /// <summary>
        /// A null item yields none without touching the cache; on a miss the base class walks the
        /// ancestor path in the database and that result, even none, is cached.
        /// </summary>
        public override AccessLevel GetAccessLevel(Item item, string role)
        {
            if (item == null) return AccessLevel.none;

            AccessLevel accessLevel;

            try
            {
                AccessLevel? cached = cache.Get(item.Id, role);
                if (cached == null)
                {
                    log.DebugFormat("GetAccessLevel. Item={0}, role={1}. Asking DB.", item.Id, role);
                    // Assigns and caches in one expression so the value returned below is exactly
                    // what was stored.
                    cache.Set(item.Id, role, accessLevel = base.GetAccessLevel(item, role));
                }
                else
                {
                    log.DebugFormat("GetAccessLevel. Item={0}, role={1}. Asking Cache.", item.Id, role);
                    accessLevel = cached.Value;
                }
                return accessLevel;
            }
            catch (Exception e)
            {
                log.Error("GetAccessLevel", e);
                throw e;
            }
        }

        /// <summary>
        /// The database row is deleted before the cache entry, so if the base call throws the cache
        /// is left unchanged.
        /// </summary>
        public override void ResetAccessLevel(Item item, string role)
        {
            try
            {
                base.ResetAccessLevel(item, role);
                log.DebugFormat("ResetAccessLevel {0} {1}", item.Id, role);
                cache.Remove(item.Id, role);
            }
            catch (Exception e)
            {
                log.Error("ResetAccessLevel", e);
                throw e;
            }
        }

        /// <summary>
        /// Each role removal clears the entire cache, so after any deletion of one or more roles
        /// every later lookup goes back to the database.
        /// </summary>
        public override void RolesDeleted(string[] roles)
        {
            try
            {
                base.RolesDeleted(roles);
                log.DebugFormat("RolesDeleted, role count={0}", roles.Length);
                foreach (string role in roles) cache.Remove(role);
            }
            catch (Exception e)
            {
                log.Error("RolesDeleted", e);
                throw e;
            }
        }
        /// <summary>
        /// The cache is updated only after the database write succeeds, keeping it from holding a
        /// value that was never stored.
        /// </summary>
        public override void SetAccessLevel(Item item, string role, AccessLevel accessLevel)
        {
            try
            {
                base.SetAccessLevel(item, role, accessLevel);
                cache.Set(item.Id, role, accessLevel);
            }
            catch (Exception e)
            {
                log.Error("SetAccessLevel", e);
                throw e;
            }
        }

        /// <summary>
        /// An item has been deleted, remove the record from cache
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected override void Instance_ItemDeleted(object sender, ItemEventArgs e)
        {
            // Runs when the item-deleted event fires; the base handler removes the item's database
            // rows first, then the cache is cleared as a whole.
            try
            {
                base.Instance_ItemDeleted(sender, e);
                log.DebugFormat("Item Deleted {0}", e.Item.Id);
                //delete all access level records associated with this item and its children
                cache.Remove(e.Item.Id);
            }
            catch (Exception ex)
            {
                log.Error("ItemDeleted", ex);
                throw ex;
            }
        }
    }
}
