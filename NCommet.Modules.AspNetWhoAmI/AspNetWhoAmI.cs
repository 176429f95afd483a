using NCommet.Core.Agents;
using System.Security.Principal;
using System.Web;
using System.Web.Security;
using System.Threading;

namespace NCommet.Modules.AspNetWhoAmI
{
    public class AspNetWhoAmI : IWhoAmI
    {
        /// <summary>
        /// Return the current user identity
        /// </summary>
        public IPrincipal GetCurrentUser()
        {
            if (HttpContext.Current != null)
                return HttpContext.Current.User;
            else
                return Thread.CurrentPrincipal;
        }


        /// <summary>
        /// Return the list of roles of a user
        /// </summary>
        public string[] GetRolesOfUser(string username)
        {
            return Roles.GetRolesForUser(username);
        }


        /// <summary>
        /// Return the list of all available roles
        /// </summary>
        public string[] GetAvailableRoles()
        {
            return Roles.GetAllRoles();
        }
    }
}
