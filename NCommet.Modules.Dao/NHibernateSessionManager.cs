/*
 * Keeps one NHibernate session per web request, or per thread outside a request. Sessions are
 * opened with a CompositeInterceptor that carries every interceptor added here. The session
 * factory is built once from the application's hibernate-configuration section.
 */
namespace NCommet.Modules.Dao
{
	using System;
	using System.Web;
	
	using NHibernate;
	using NHibernate.Cfg;
	
	public sealed class NHibernateSessionManager
	{
		public static readonly NHibernateSessionManager Instance = new NHibernateSessionManager();
		
		private const string SessionKey = "NCommet.Modules.Dao.Session";
		
		[ThreadStatic]
		private static ISession threadSession;
		
		private readonly CompositeInterceptor interceptor = new CompositeInterceptor();
		private readonly ISessionFactory sessionFactory;
		
		private NHibernateSessionManager()
		{
			sessionFactory = new Configuration().Configure().BuildSessionFactory();
		}
		
		public void AddInterceptor(IInterceptor interceptor)
		{
			this.interceptor.AddInterceptor(interceptor);
		}
		
		private ISession ContextSession
		{
			get { return HttpContext.Current != null ? (ISession)HttpContext.Current.Items[SessionKey] : threadSession; }
			set
			{
				if (HttpContext.Current != null)
					HttpContext.Current.Items[SessionKey] = value;
				else
					threadSession = value;
			}
		}
		
		/// <summary>
		/// Opens a session for this request or thread when none is open.
		/// </summary>
		public ISession GetSession()
		{
			if (!IsSessionOpen())
				ContextSession = sessionFactory.WithOptions().Interceptor(interceptor).OpenSession();
			return ContextSession;
		}
		
		public bool IsSessionOpen()
		{
			return ContextSession != null && ContextSession.IsOpen;
		}
		
		public bool InTransaction()
		{
			ITransaction tx = IsSessionOpen() ? ContextSession.GetCurrentTransaction() : null;
			return tx != null && tx.IsActive;
		}
		
		public void CommitTransaction()
		{
			ContextSession.GetCurrentTransaction().Commit();
		}
		
		public void CloseSession()
		{
			if (IsSessionOpen())
				ContextSession.Close();
			ContextSession = null;
		}
	}
}
