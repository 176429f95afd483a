/*
 * Turns NHibernate session hooks into item events for registered listeners and keeps content's
 * serialized data current during flushes. Saves and dirty flushes record the entity in a pending
 * list and raise ItemSaving. PostFlush then raises ItemSaved once per item for the entities still
 * pending and empties the list, while deletes raise ItemDeleted at once. Enabled switches all of
 * this off, and InsideDelete suppresses only the flush-time part.
 */
namespace NCommet.Modules.Dao
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Reflection;
	
	using log4net;
	using NHibernate;
	using NHibernate.SqlCommand;
	using NHibernate.Type;
	
	using NCommet.Core;
	using NCommet.Core.Agents;
	
	public class DaoInterceptor : IDaoEventsSink, NHibernate.IInterceptor
	{
		private bool insideDelete = false;
		private bool enabled = true;
		/// <summary>
		/// Holds the entities seen by OnSave or OnFlushDirty until PostFlush; the Contains checks
		/// keep each entity in it at most once.
		/// </summary>
		private ArrayList lstSaving = new ArrayList();
		
		private static readonly ILog log = LogManager.GetLogger("DaoInterceptor");
		
		/// <summary>
		/// Registers the new instance with the session manager's interceptors as part of
		/// construction.
		/// </summary>
		public DaoInterceptor()
		{
			NHibernateSessionManager.Instance.AddInterceptor(this);
		}
		
		public bool Enabled
		{
			get { return enabled; }
			set { enabled = value; }
		}
		
		internal bool InsideDelete
		{
			get { return insideDelete; }
			set { insideDelete = value; }
		}
		
		public int[] FindDirty(object entity, object id, object[] currentState, object[] previousState, string[] propertyNames, IType[] types)
		{
			return null;
		}
		
		public object Instantiate(string entityName, object id)
		{
			return null;
		}
		
		public  bool? IsTransient(object entity)
		{
			return null;
		}
		
		public string GetEntityName(object entity)
		{
			return null;
		}
		
		public object GetEntity(string entityName, object id)
		{
			return null;
		}
		
		public SqlString OnPrepareStatement(SqlString sql)
		{
			return sql;
		}
		
		public void OnCollectionRecreate(object collection, object key)
		{
		}
		
		public void OnCollectionRemove(object collection, object key)
		{
		}
		
		public void OnCollectionUpdate(object collection, object key)
		{
		}
		
		public  void OnDelete(object entity, object id, object[] state, string[] propertyNames, IType[] types)
		{
			if (!Enabled)
				return;
			log.DebugFormat("OnDelete id={0} type={1}", id, entity.GetType());
			if (entity is Item)
				NotifyItemDeleted((Item)entity);
		}

		public bool OnFlushDirty(object entity, object id, object[] currentState, object[] previousState, string[] propertyNames, IType[] types)
		{
			// While InsideDelete is set, dirty entities are neither recorded nor announced, and
			// their state is left alone.
			if (!Enabled || InsideDelete)
				return false;
			if (!lstSaving.Contains(entity))
				lstSaving.Add(entity);
			log.DebugFormat("OnFlushDirty id={0} type={1}", id, entity.GetType());

			if (entity is Item)
			{
				NotifyItemSaving((Item)entity);
			}
			else if (entity is ContentBase)
			{
				NotifyItemSaving(((ContentBase)entity).Container);
				for (int i=0; i<propertyNames.Length; i++)
				{
					// Only the SerializedData column is examined, and the loop breaks after it
					// whether or not the value differed.
					if (propertyNames[i]=="SerializedData")
					{
						log.DebugFormat("OnFlushDirty property={0}, curr={1}", propertyNames[i], currentState[i]);
						// The serialized value is read from the live object, whose property may
						// hold a newer string than the snapshot NHibernate put in currentState.
						PropertyInfo pi = entity.GetType().GetProperty("SerializedData", BindingFlags.NonPublic | BindingFlags.Instance);
						if (pi!=null)
						{
							log.DebugFormat("OnFlushDirty ela to xoyme");
							string serializedData = pi.GetValue(entity, null) as string;
							string serFromState = currentState[i] as string;
							// Example: the snapshot holds an older string and the property now
							// yields a newer one. The newer string is written into currentState,
							// and returning true tells NHibernate the state array was changed, so
							// the update stores the newer value. Equal strings leave the state
							// untouched and fall through to return false.
							if (serializedData != serFromState)
							{
								log.DebugFormat("OnFlushDirty will return true");
								currentState[i] = serializedData;
								return true;
							}
						}
						break;
					}
				}				
			}
			
			return false;
		}
		
		public bool OnLoad(object entity, object id, object[] state, string[] propertyNames, IType[] types)
		{
			return false;//do nothing means load is straight forward
		}
		
		/// <summary>
		/// This always returns false because the state is never modified here; it only records the
		/// entity and announces new items.
		/// </summary>
		public bool OnSave(object entity, object id, object[] state, string[] propertyNames, IType[] types)
		{
			if (!Enabled)
				return false;
			if (!lstSaving.Contains(entity))
				lstSaving.Add(entity);
			log.DebugFormat("OnSave id={0} type={1}", id, entity.GetType());
			if (entity is Item)
				NotifyItemSaving((Item)entity);

			return false;
		}
		
		/// <summary>
		/// Returns null when the type has no public Id property; the result is used only for
		/// logging.
		/// </summary>
		private object GetId(object o)
		{
			PropertyInfo pi = o.GetType().GetProperty("Id");
			if (pi != null)
				return pi.GetValue(o, null);
			return null;
		}
		
		public void PostFlush(System.Collections.ICollection entities)
		{
			if (!Enabled || InsideDelete)
				return;
			log.DebugFormat("PostFlush count={0}", entities.Count);
			foreach (object entity in entities)
			{
				if (lstSaving.Contains(entity))
				{
					lstSaving.Remove(entity);
					log.DebugFormat("PostFlush type={0} id={1}", entity.GetType(), GetId(entity));

					if (entity is Item)
					{
						NotifyItemSaved((Item)entity);
						lstSaving.Remove(((Item)entity).Content);
					}
					else if (entity is ContentBase)
					{
						NotifyItemSaved(((ContentBase)entity).Container);
						lstSaving.Remove(((ContentBase)entity).Container);
					}					
				}
			}
			// Anything recorded but absent from this flush's collection is discarded and never
			// gets an ItemSaved.
			lstSaving.Clear();
		}
		
		public void PreFlush(System.Collections.ICollection entities)
		{
			
		}
		
		public void AfterTransactionBegin(ITransaction tx)
		{
			
		}
		
		public void AfterTransactionCompletion(ITransaction tx)
		{
		}
		
		public void BeforeTransactionCompletion(ITransaction tx)
		{
		}

		public void SetSession(ISession session)
		{
		}		       
		                        
		#region Notifiers
        private void NotifyItemSaved(Item item)
        {
            foreach (IDaoEventsListener listener in listeners)
            {
                listener.ItemSaved(item);
            }
        }
        
        private void NotifyItemDeleted(Item item)
        {
            foreach (IDaoEventsListener listener in listeners)
            {
                listener.ItemDeleted(item);
            }
        }
		
		private void NotifyItemSaving(Item item)
		{
			foreach (IDaoEventsListener listener in listeners)
            {
                listener.ItemSaving(item);
            }
		}
        #endregion		                               
        #region IDaoEventSink implementation
        
        /// <summary>
        /// Listeners are called synchronously in the order they were added, inside NHibernate's
        /// hooks, so an exception thrown by a listener propagates out of the hook.
        /// </summary>
        IList<IDaoEventsListener> listeners = new List<IDaoEventsListener>();
        
        /// <summary>
        /// The explicit interface members and the public ones below share this same list.
        /// </summary>
        void IDaoEventsSink.AddDaoEventsListener(IDaoEventsListener listener)
        {
        	listeners.Add(listener);
        }
        
        void IDaoEventsSink.RemoveDaoEventsListener(IDaoEventsListener listener)
        {
        	listeners.Remove(listener);
        }
        
        public void AddDaoEventsListener(IDaoEventsListener listener)
        {
        	listeners.Add(listener);
        }

        public void RemoveDaoEventsListener(IDaoEventsListener listener)
        {
        	listeners.Remove(listener);
        }
		
		/// <summary>
		/// Read through the interface, Enabled is always true, regardless of the class's own
		/// Enabled property.
		/// </summary>
		bool IDaoEventsSink.Enabled
		{
			get { return true; }
			set { throw new Exception("The method or operation is not implemented.");}
		}
		
		#endregion
	}
}
