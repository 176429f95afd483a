/*
 * Orders a list of item ids by one sort key, using the rows that DBIndexer writes to ItemIndex.
 * The key's catalog type picks which value column to order by, and an NHibernate SQL query loads
 * the matching items already in that order.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using NCommet.Core;
using NCommet.Core.Agents;
using System.Text;
using NHibernate;
using NCommet.Modules.Dao;

namespace NCommet.Modules.DBSorter
{
	/// <summary>
	/// These numbers are stored in ItemIndexCatalog.DataType, so existing values must not change.
	/// </summary>
	public enum SupportedTypes
	{
		String = 1,
		DateTime = 2,
		Int = 3
	}	

	public class DBSorter : ISorter
	{
		private log4net.ILog MyLog
		{
			get { return log4net.LogManager.GetLogger(typeof(DBSorter)); }
		}

        private ISession session
        {
            get
            {
                return NHibernateSessionManager.Instance.GetSession();
            }
        }

		#region ISorter Members
        
        public IEnumerable<NCommet.Core.Item> Sort(IList<int> ItemsToSort, int Key)
        {
            // Returning early also keeps the Remove below from running on an empty builder.
            if (ItemsToSort == null || ItemsToSort.Count <= 0 )
                return new List<Item>();


			MyLog.DebugFormat("Sorting {0} ids using by sortKey {1}", ItemsToSort.Count, Key);

			SupportedTypes? catalogType = DBIndexer.GetSupportedTypeFromCatalog(Key);
			// The string column is the default, used when the catalog has no entry for the key.
			string field = "SortValueStr";
			
			if (catalogType != null) {
				switch(catalogType.Value) {
				case SupportedTypes.Int:
					field = "SortValueInt";
					break;

                case SupportedTypes.DateTime:
					field = "SortValueDate";
					break;
				}
			}
    		

			// Generate IN part
			StringBuilder sb = new StringBuilder();
			foreach(int i in ItemsToSort) {
				sb.Append(i).Append(", ");
			}
			// Drops the trailing separator; e.g. ids 5 and 9 give "5, 9".
			sb.Remove(sb.Length - 2, 2);


			// The left join keeps items that have no index row for this key in the result; ids
			// with no Item row are simply absent.
			string sql = "SELECT {a.*} FROM Item {a} LEFT JOIN (SELECT * FROM ItemIndex WHERE SortKey=:sortKey) b ON a.ID=b.ID WHERE a.ID IN (" + sb.ToString() + ") ORDER BY b." + field;

            IList<Item> items = session.CreateSQLQuery(sql)
                .AddEntity("a",typeof(Item))
                .SetParameter("sortKey", Key)
                .List<Item>();			
            
			MyLog.Debug("Sorting complete");

			return items;			
		}

		public IList<int> SortToIds(IList<int> IdsToSort, int Key)
		{
            // The sorted items are copied into a list before being turned back into ids.
            List<Item> items = new List<Item>(Sort(IdsToSort, Key));
            return Item.ToIntList(items);
		}

		#endregion
	}
}
