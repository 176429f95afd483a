/*
 * The persister of the container: loads through NHibernateSessionManager's session.
 */
namespace NCommet.Modules.Dao
{
	using NCommet.Core.Agents;
	
	public class NHibernatePersister : IPersister
	{
		public void RequestExplicitSession()
		{
			NHibernateSessionManager.Instance.CloseSession();
			NHibernateSessionManager.Instance.GetSession();
		}
		
		public T Get<T>(object id) where T : class
		{
			return NHibernateSessionManager.Instance.GetSession().Get<T>(id);
		}
	}
}
