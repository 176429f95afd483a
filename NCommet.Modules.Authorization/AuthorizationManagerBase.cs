using System.Collections.Generic;
using NCommet.Core;
using NCommet.Core.Agents;
using NCommet.Core.Services;
using System.Security.Principal;

namespace NCommet.Modules.Authorization
{
    /// <summary>
    /// Abstract class for authorization.
    /// You need to implement DB operations.
    /// </summary>
    public abstract class AuthorizationManagerBase : IAuthorizationManager
    {
        /// <summary>
        /// Specifies the name of the anonymous role
        /// Make it string.empty to make it compatible with old versions
        /// </summary>
        public string AnonymousRoleName
        {
            get { return anonymousRoleName; }
            set { anonymousRoleName = value; }
        }
        protected string anonymousRoleName = string.Empty;


        /// <summary>
        /// Returns true if all roles of the current user matches the requirements
        /// </summary>
        /// <param name="item"></param>
        /// <param name="accessLevelRequired"></param>
        /// <returns></returns>
        public virtual bool HasAccess(Item item, AccessLevel accessLevelRequired)
        {
            if (NCommetContainer.Instance.WhoAmI == null)
            {
                // without the presence of the caller we cannot work. Thus no one can access.
                // this shouldn't really happen in a web app because the provider will always provide us with a
                // current user. Therefore we can actually remove this ''if'' part
                return false;
            }
            else
            {
                // from the role list of this user find out what is the maximum level that this user can pass this test 
                return (GetAccessLevel(item, NCommetContainer.Instance.WhoAmI.GetCurrentUser()) & accessLevelRequired) == accessLevelRequired;
            }
        }


        /// <summary>
        /// Returns the maximum level that a user can access
        /// </summary>
        /// <param name="item"></param>
        /// <param name="principal"></param>
        /// <returns></returns>
		public virtual AccessLevel GetAccessLevel(Item item, IPrincipal principal)
		{
			AccessLevel retval = AccessLevel.none;
            if(NCommetContainer.Instance.WhoAmI != null)
            {
            	if(principal != null && principal.Identity != null && principal.Identity.IsAuthenticated)
            	{
	            	string[] roles = NCommetContainer.Instance.WhoAmI.GetRolesOfUser(principal.Identity.Name);
	            	if(roles != null && roles.Length>0)
					{
						foreach (string role in roles)
		            	{
							retval |= GetAccessLevel(item, role);
		            	}
					}
            	}
            }
            retval |= GetAccessLevel(item, AnonymousRoleName);
            return retval;
        }

        /// <summary>
        /// Returns the children of the given item that the given user can access
        /// (ignore nonexisting roles)
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="principal"></param>
        /// <param name="requiredAccessLevel"></param>
        public virtual IList<Item> FilterChildren(Item parent, IPrincipal principal, AccessLevel requiredAccessLevel)
        {
        	List<Item> children = new List<Item>(parent.Children);
        	children.RemoveAll(
        		delegate(Item it)
        		{
        			return (this.GetAccessLevel(it, principal) & requiredAccessLevel) != requiredAccessLevel;
        		}
        	);
        	return children;
        }

        public abstract bool IsAccessLevelSet(Item item, string role);
        public abstract AccessLevel GetAccessLevel(Item item, string role);
        public abstract void SetAccessLevel(Item item, string role, AccessLevel accessLevel);
        public abstract void ResetAccessLevel(Item item, string role);
        public abstract string[] RolesWithAccess(Item item, AccessLevel accessLevel);
        public abstract void RolesDeleted(string[] roles);
    }
}
