/*
 * Runs at the end of every web request to finish that request's NHibernate work. A transaction
 * still open is logged as a warning and committed, and then any open session is closed.
 */
namespace NCommet.Modules.Dao
{
	using System;
	using System.Web;
	using log4net;
	
	public class StorageCleanupModule : IHttpModule
	{
		public void Dispose()
		{
			
		}
		
		private static readonly ILog log = LogManager.GetLogger(typeof(StorageCleanupModule));
		
		public void Init(HttpApplication context)
		{
			log.Debug("Init");
			context.EndRequest += new EventHandler(context_EndRequest);
		}
		
		private void context_EndRequest(object sender, EventArgs e)
		{
			log.DebugFormat("EndRequest {0}", HttpContext.Current.Request.Url);

			// The close sits in finally so the session is released even when the commit throws;
			// that exception still leaves the handler afterwards.
			try
			{
				//close open transactions
				if (NHibernateSessionManager.Instance.InTransaction())
				{
					log.WarnFormat("Transaction uncommited from {0}", HttpContext.Current.Request.Url);
					NHibernateSessionManager.Instance.CommitTransaction();
				}
			}
			finally
			{
				//clean current session
				if (NHibernateSessionManager.Instance.IsSessionOpen())
				{
					log.DebugFormat("Closing open session for {0}", HttpContext.Current.Request.Url);
					NHibernateSessionManager.Instance.CloseSession();
				}
			}
		}
	}
}
