/*
 * Keeps the ItemIndex table in step with item content so that items can be ordered in SQL. Save
 * and delete events push item ids into an IdleQueue, which releases them only after no id has been
 * pushed for the queue's offset. A background thread started by InitModule polls that queue,
 * deletes each item's old index rows and, if the item still exists, writes one row per indexable
 * property of its content. ItemIndexCatalog records which value type each sort key holds; the
 * first item that uses a key sets it, and every later item is checked against it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using NCommet.Core;
using NCommet.Core.Agents;
using System.Reflection;
using NCommet.Core.Services;
using System.Data.SqlTypes;
using NCommet.Modules.Dao;

namespace NCommet.Modules.DBSorter
{
	/// <summary>
	/// Queue that skips ids already waiting and releases nothing until no Enqueue has happened for
	/// Offset, so a burst of saves on one item leads to a single reindex.
	/// </summary>
	internal class IdleQueue<T>
	{
		private log4net.ILog MyLog
		{
			get { return log4net.LogManager.GetLogger("DBIndexer"); }
		}

		private Queue<T> q = new Queue<T>();

		private object monitor = new object();

		/// <summary>
		/// Moment after which dequeuing is allowed; MaxValue keeps ReadyToDequeue false until the
		/// first Enqueue.
		/// </summary>
		private DateTime lastPush = DateTime.MaxValue;

		private TimeSpan offset;

		public IdleQueue(TimeSpan offset)
		{
			this.offset = offset;
		}

		public TimeSpan Offset
		{
			get { return offset; }
			set { offset = value; }
		}

		public void Enqueue(T item)
		{
			lock (monitor)
			{
				// Every push, duplicate or not, moves the deadline, so a steady stream of events
				// keeps the whole queue waiting; e.g. with a 10s offset, pushes at 0s and 7s
				// release nothing before 17s.
				lastPush = DateTime.Now.Add(offset);				

				if (!q.Contains(item))
					q.Enqueue(item);
				else
					MyLog.Debug("Already in-queue, ignoring");
			}
		}		

		public T Dequeue()
		{
			lock (monitor)
			{
				return q.Dequeue();
			}
		}

		public bool Empty
		{
			get
			{
				lock (monitor)
				{
					return q.Count <= 0;
				}
			}
		}

		public int Count
		{
			get
			{
				lock (monitor)
				{
					return q.Count;
				}
			}
		}

		/// <summary>
		/// Once the deadline has passed it stays passed until the next Enqueue, so the consumer
		/// then drains all queued ids back to back without sleeping.
		/// </summary>
		public bool ReadyToDequeue()
		{
			lock (monitor)
			{
				return q.Count > 0 && lastPush < DateTime.Now;
			}
		}
	}

	public class DBIndexer : IModule
	{
		private log4net.ILog MyLog
		{
			get { return log4net.LogManager.GetLogger("DBIndexer"); }
		}

		/// <summary>
		/// Ten seconds of quiet after the last save or delete before indexing starts.
		/// </summary>
		IdleQueue<int> q = new IdleQueue<int>(TimeSpan.FromSeconds(10));

		bool disabled = false;

		private void Push(int ItemId)
		{
			MyLog.DebugFormat("Push {0}", ItemId);
			q.Enqueue(ItemId);
		}

		private void Run()
		{
			// Runs for the life of the thread. A failure is logged and the loop moves on to the
			// next id, but the id that failed has already been removed from the queue.
			while (true)
			{
				try
				{
					while (!q.ReadyToDequeue())
					{
						// wait a little longer
						System.Threading.Thread.Sleep(1000);
					}

					if (!q.Empty)
					{
						int itemId = q.Dequeue();

						MyLog.DebugFormat("Will process {0}", itemId);

						// get the session
						NCommet.Core.Services.NCommetContainer.Instance.Persister.RequestExplicitSession();

						Item item = Item.Get(itemId, true);

						// Old rows are removed whether or not the item still exists. A deleted
						// item therefore ends with no index rows, and a saved one gets a fresh set
						// rather than duplicates.
						DeleteIndex(itemId);

						// process item
						if (item != null)
						{
							GenerateIndex(item);
						}
					}
				}
				catch (Exception e)
				{
					MyLog.Error("Error", e);
				}
			}
		}

		private void StartThread()
		{
			System.Threading.Thread t = new System.Threading.Thread(Run);
			t.Start();
		}

		#region IModule Members

		public void InitModule()
		{
			StartThread();
			// Saves and deletes share one queue; Run tells them apart only by whether Item.Get
			// still finds the item.
			EventSink.Instance.ItemSaved += new ItemHandler(Instance_ItemSaved);
			EventSink.Instance.ItemDeleted += new ItemHandler(Instance_ItemDeleted);
		}

		void Instance_ItemDeleted(object sender, ItemEventArgs e)
		{
			if (!disabled)
				Push(e.Item.Id);
		}

		void Instance_ItemSaved(object sender, ItemEventArgs e)
		{
			// Null events, null items and ids of zero or less are not queued.
			if (!disabled && e != null && e.Item != null && e.Item.Id > 0)
					Push(e.Item.Id);
		}

		#endregion

		private bool IsTypeSupported(Type t)
		{
			return t == typeof(string) || t == typeof(DateTime) || t == typeof(int);
		}

		private SupportedTypes GetSupportedType(Type t)
		{
			if (t == typeof(string))
				return SupportedTypes.String;
			if (t == typeof(DateTime))
				return SupportedTypes.DateTime;
			if (t == typeof(int))
				return SupportedTypes.Int;

			throw new ArgumentException("Type " + t + " is not supported");
		}

		/// <summary>
		/// Reads the public properties of the item's content. Each property marked with exactly one
		/// IndexableAttribute yields one ItemIndex row under the attribute's Key. A marked property
		/// of any type other than string, DateTime or int throws, which stops indexing the rest of
		/// that item after Run has already deleted its old rows.
		/// </summary>
		private void GenerateIndex(Item item)
		{
			MyLog.DebugFormat("GenerateIndex for {0}", item.Id);
			ContentBase c = item.Content;
			if (c == null)
				return;
			Type t = c.GetType();
			PropertyInfo[] properties = t.GetProperties();

			foreach (PropertyInfo p in properties)
			{
				if (!p.CanRead)
					continue;

				if (p.IsDefined(typeof(IndexableAttribute), false))
				{
					object[] attribs = p.GetCustomAttributes(typeof(IndexableAttribute), false);
					if (attribs == null || attribs.Length != 1)
						continue;

					IndexableAttribute attrib = attribs[0] as IndexableAttribute;
					if (attrib == null)
						continue;

					if (!IsTypeSupported(p.PropertyType))
						throw new Exception("Property is not currently supported");

					int propertyCatalogKey = attrib.Key;

					SupportedTypes? catalogPropertyType = GetSupportedTypeFromCatalog(propertyCatalogKey);

					SupportedTypes actualPropertyType = GetSupportedType(p.PropertyType);

					// A key keeps the type it was first catalogued with; e.g. a key first seen on
					// an int property throws here when a string property later uses it.
					if (catalogPropertyType.HasValue && catalogPropertyType.Value != actualPropertyType)
						throw new Exception("Invalid property type. Catalog property is " + catalogPropertyType + ", actual property was " + actualPropertyType);

                    if (!catalogPropertyType.HasValue)
						SetSupportedTypeInCatalog(propertyCatalogKey, actualPropertyType);

					object o = p.GetGetMethod().Invoke(c, null);

					MyLog.DebugFormat("ItemId={0}, property={1}, value={2}", item.Id, p.Name, o); 

					// The runtime value picks the column, and a null value falls to the string
					// branch.
					if (o is int)
						InsertIndex(item, propertyCatalogKey, (int)o);
					else if (o is DateTime)
						InsertIndex(item, propertyCatalogKey, (DateTime)o);
					else
						InsertIndex(item, propertyCatalogKey, Convert.ToString(o));
				}
			}
			
		}

		/// <summary>
		/// Every helper opens its own connection from the MySqlConnection entry in the application
		/// config and disposes it, so each catalog lookup and each row write is a separate round
		/// trip.
		/// </summary>
		private static SqlConnection GetConnection()
		{
			ConnectionStringSettings cs = ConfigurationManager.ConnectionStrings["MySqlConnection"];
			if (cs == null)
				throw new Exception("Connection not declared");
			if (string.IsNullOrEmpty(cs.ConnectionString))
				throw new Exception("Empty connection string");

			return new SqlConnection(cs.ConnectionString);
		}

		/// <summary>
		/// Returns the DataType of the first catalog row for the key, cast to SupportedTypes, or
		/// null if the key has none. DBSorter also uses it to choose the column it orders by.
		/// </summary>
		internal static SupportedTypes? GetSupportedTypeFromCatalog(int sortKey)
		{
			using (SqlConnection conn = GetConnection())
			{
				conn.Open();
				using (SqlCommand cmd = conn.CreateCommand())
				{
					cmd.CommandText = "SELECT DataType FROM ItemIndexCatalog WHERE SortKey=@sortKey";
					cmd.Parameters.Add("sortKey", SqlDbType.Int).Value = sortKey;
					using (SqlDataReader reader = cmd.ExecuteReader())
					{
						while (reader.Read())
						{							
							return ((SupportedTypes)reader.GetInt32(0));
						}
					}
				}
			}

			return null;
		}

		private void SetSupportedTypeInCatalog(int sortKey, SupportedTypes supportedType)
		{
			using (SqlConnection conn = GetConnection())
			{
				conn.Open();
				using (SqlCommand cmd = conn.CreateCommand())
				{
					cmd.CommandText = "INSERT INTO ItemIndexCatalog (SortKey,DataType) VALUES (@sortKey,@dataType)";
					cmd.Parameters.Add("sortKey", SqlDbType.Int).Value = sortKey;
					cmd.Parameters.Add("dataType", SqlDbType.Int).Value = (int)supportedType;
					cmd.ExecuteNonQuery();
				}
			}
		}

		private void DeleteIndex(int id)
		{
			using (SqlConnection conn = GetConnection())
			{
				conn.Open();
				SqlCommand cmd = conn.CreateCommand();
				cmd.CommandText = "DELETE FROM ItemIndex WHERE ID=@id";
				cmd.Parameters.Add("id", SqlDbType.Int).Value = id;
				cmd.ExecuteNonQuery();
			}
		}

		private void InsertIndex(Item item, int sortKey, string sortValue)
		{
			using (SqlConnection conn = GetConnection())
			{
				conn.Open();
				using (SqlCommand cmd = conn.CreateCommand())
				{
					cmd.CommandText = "INSERT INTO ItemIndex (ID,SortKey,SortValueStr) VALUES (@id,@sortKey,@sortValue)";
					cmd.Parameters.Add("id", SqlDbType.Int).Value = item.Id;
					cmd.Parameters.Add("sortKey", SqlDbType.Int).Value = sortKey;
					cmd.Parameters.Add("sortValue", SqlDbType.NVarChar).Value = sortValue;
					cmd.ExecuteNonQuery();
				}
			}
		}

		private void InsertIndex(Item item, int sortKey, DateTime sortValue)
		{
			// SQL datetime only spans the years 1753 to 9999, so out-of-range values are clamped;
			// e.g. DateTime.MinValue is stored as 1 January 1753.
			if (sortValue < SqlDateTime.MinValue.Value)
				sortValue = SqlDateTime.MinValue.Value;
			else if (sortValue > SqlDateTime.MaxValue.Value)
				sortValue = SqlDateTime.MaxValue.Value;			

			using (SqlConnection conn = GetConnection())
			{
				conn.Open();
				using (SqlCommand cmd = conn.CreateCommand())
				{
					cmd.CommandText = "INSERT INTO ItemIndex (ID,SortKey,SortValueDate) VALUES (@id,@sortKey,@sortValue)";
					cmd.Parameters.Add("id", SqlDbType.Int).Value = item.Id;
					cmd.Parameters.Add("sortKey", SqlDbType.Int).Value = sortKey;
					cmd.Parameters.Add("sortValue", SqlDbType.DateTime).Value = sortValue;
					cmd.ExecuteNonQuery();
				}
			}
		}

		private void InsertIndex(Item item, int sortKey, int sortValue)
		{
			using (SqlConnection conn = GetConnection())
			{
				conn.Open();
				using (SqlCommand cmd = conn.CreateCommand())
				{
					cmd.CommandText = "INSERT INTO ItemIndex (ID,SortKey,SortValueInt) VALUES (@id,@sortKey,@sortValue)";
					cmd.Parameters.Add("id", SqlDbType.Int).Value = item.Id;
					cmd.Parameters.Add("sortKey", SqlDbType.Int).Value = sortKey;
					cmd.Parameters.Add("sortValue", SqlDbType.Int).Value = sortValue;
					cmd.ExecuteNonQuery();
				}
			}
		}
	}
}
