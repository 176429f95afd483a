/*
 * Chains any number of NHibernate interceptors behind a single one, so one session can carry
 * several. Hooks that return nothing are passed to every registered interceptor in the order they
 * were added. Hooks that return a value ask each interceptor in turn and stop at the first
 * non-null or true answer, so later interceptors are not called for that entity. With nothing
 * registered, these hooks return null or false, but OnPrepareStatement keeps the statement.
 */
namespace NCommet.Modules.Dao
{
	using System;
	using System.Collections.Generic;
	
	using NHibernate;
	using NHibernate.SqlCommand;
	using NHibernate.Type;
	
	public class CompositeInterceptor : IInterceptor
	{
		/// <summary>
		/// The list accepts duplicates, so adding the same interceptor twice makes every broadcast
		/// reach it twice.
		/// </summary>
		public void AddInterceptor(IInterceptor interceptor)
		{
			interceptors.Add(interceptor);
		}

		/// <summary>
		/// Only the first matching entry is removed, and removing one that was never added does
		/// nothing.
		/// </summary>
		public void RemoveInterceptor(IInterceptor interceptor)
		{
			interceptors.Remove(interceptor);
		}
	
		public void AfterTransactionBegin(ITransaction tx)
		{
			foreach (IInterceptor interceptor in interceptors)
				interceptor.AfterTransactionBegin(tx);
		}
		
		public void AfterTransactionCompletion(ITransaction tx)
		{
			foreach (IInterceptor interceptor in interceptors)
				interceptor.AfterTransactionCompletion(tx);
		}
		
		public void BeforeTransactionCompletion(ITransaction tx)
		{
			foreach (IInterceptor interceptor in interceptors)
				interceptor.BeforeTransactionCompletion(tx);
		}
		
		public void SetSession(ISession session)
		{
			foreach (IInterceptor interceptor in interceptors)
				interceptor.SetSession(session);
		}
		
		/// <summary>
		/// The first interceptor that returns a non-null array decides which properties are dirty.
		/// If every interceptor returns null, the decision is left to NHibernate's own dirty check.
		/// </summary>
		public int[] FindDirty(object entity, object id, object[] currentState, object[] previousState, string[] propertyNames, IType[] types)
		{
			int[] indexes = null;
			foreach (IInterceptor interceptor in interceptors)
			{
				indexes = interceptor.FindDirty(entity, id, currentState, previousState, propertyNames, types);
				if (indexes != null)
					break;
			}
			return indexes;
		}
		
		public object Instantiate(string entityName, object id)
		{
			object instance = null;
			foreach (IInterceptor interceptor in interceptors)
			{
				instance = interceptor.Instantiate(entityName, id);
				if (instance != null)
					break;
			}
			return instance;
		}
		
		public bool? IsTransient(object entity)
		{
			bool? transient = null;
			foreach (IInterceptor interceptor in interceptors)
			{
				transient = interceptor.IsTransient(entity);
				if (transient != null)
					break;
			}
			return transient;
		}
		
		public string GetEntityName(object entity)
		{
			string entityName = null;
			foreach (IInterceptor interceptor in interceptors)
			{
				entityName = interceptor.GetEntityName(entity);
				if (entityName != null)
					break;
			}
			return entityName;
		}
		
		public object GetEntity(string entityName, object id)
		{
			object entity = null;
			foreach (IInterceptor interceptor in interceptors)
			{
				entity = interceptor.GetEntity(entityName, id);
				if (entity != null)
					break;
			}
			return entity;
		}
		
		/// <summary>
		/// The first non-null answer is the statement; without one, NHibernate's own stands.
		/// </summary>
		public SqlString OnPrepareStatement(SqlString sql)
		{
			SqlString prepared = null;
			foreach (IInterceptor interceptor in interceptors)
			{
				prepared = interceptor.OnPrepareStatement(sql);
				if (prepared != null)
					break;
			}
			return prepared ?? sql;
		}
		
		public void OnCollectionRecreate(object collection, object key)
		{
			foreach (IInterceptor interceptor in interceptors)
				interceptor.OnCollectionRecreate(collection, key);
		}
		
		public void OnCollectionRemove(object collection, object key)
		{
			foreach (IInterceptor interceptor in interceptors)
				interceptor.OnCollectionRemove(collection, key);
		}
		
		public void OnCollectionUpdate(object collection, object key)
		{
			foreach (IInterceptor interceptor in interceptors)
				interceptor.OnCollectionUpdate(collection, key);
		}
		
		public void OnDelete(object entity, object id, object[] state, string[] propertyNames, IType[] types)
		{
			foreach (IInterceptor interceptor in interceptors)
				interceptor.OnDelete(entity, id, state, propertyNames, types);
		}
		
		/// <summary>
		/// The loop stops at the first interceptor that reports it changed the state, so one
		/// registered later never sees this entity in this flush. The order of AddInterceptor calls
		/// therefore matters when several interceptors rewrite state or react to saves.
		/// </summary>
		public bool OnFlushDirty(object entity, object id, object[] currentState, object[] previousState, string[] propertyNames, IType[] types)
		{
			bool result = false;
			foreach (IInterceptor interceptor in interceptors)
			{
				result = interceptor.OnFlushDirty(entity, id, currentState, previousState, propertyNames, types);
				if (result)
					break;
			}
			return result;
		}

		public bool OnLoad(object entity, object id, object[] state, string[] propertyNames, IType[] types)
		{
			bool result = false;
			foreach (IInterceptor interceptor in interceptors)
			{
				result = interceptor.OnLoad(entity, id, state, propertyNames, types);
				if (result)
					break;
			}
			return result;
		}

		public bool OnSave(object entity, object id, object[] state, string[] propertyNames, IType[] types)
		{
			bool result = false;
			foreach (IInterceptor interceptor in interceptors)
			{
				result = interceptor.OnSave(entity, id, state, propertyNames, types);
				if (result)
					break;
			}
			return result;
		}
		
		/// <summary>
		/// PostFlush and PreFlush pass the same entity collection to every interceptor, in
		/// registration order.
		/// </summary>
		public void PostFlush(System.Collections.ICollection entities)
		{
			foreach (IInterceptor interceptor in interceptors)
				interceptor.PostFlush(entities);
		}
		
		public void PreFlush(System.Collections.ICollection entities)
		{
			foreach (IInterceptor interceptor in interceptors)
				interceptor.PreFlush(entities);
		}
		
		/// <summary>
		/// Every hook iterates this list, so adding or removing an interceptor while a hook's
		/// foreach is running makes the enumeration throw.
		/// </summary>
		private List<IInterceptor> interceptors = new List<IInterceptor>();
	}
}
