// Stands in for the SQL Server role store behind ASP.NET's role manager: the roles are read from
// the provider's own entry in web.config, where each attribute beside name, type and description
// is a role and lists its users, comma-separated. Only the lookups are supported.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Web.Security;

namespace RoleProviderStandIn
{
    public class ConfigRoleProvider : RoleProvider
    {
        private readonly Dictionary<string, string[]> usersOfRole = new Dictionary<string, string[]>();

        public override void Initialize(string name, NameValueCollection config)
        {
            base.Initialize(name, config);
            foreach (string role in config.AllKeys)
                usersOfRole[role] = config[role].Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public override string ApplicationName { get; set; }

        public override string[] GetAllRoles()
        {
            return usersOfRole.Keys.ToArray();
        }

        public override string[] GetRolesForUser(string username)
        {
            return usersOfRole.Keys.Where(role => usersOfRole[role].Contains(username)).ToArray();
        }

        public override bool IsUserInRole(string username, string roleName) { throw new NotSupportedException(); }
        public override void CreateRole(string roleName) { throw new NotSupportedException(); }
        public override bool DeleteRole(string roleName, bool throwOnPopulatedRole) { throw new NotSupportedException(); }
        public override bool RoleExists(string roleName) { throw new NotSupportedException(); }
        public override void AddUsersToRoles(string[] usernames, string[] roleNames) { throw new NotSupportedException(); }
        public override void RemoveUsersFromRoles(string[] usernames, string[] roleNames) { throw new NotSupportedException(); }
        public override string[] GetUsersInRole(string roleName) { throw new NotSupportedException(); }
        public override string[] FindUsersInRole(string roleName, string usernameToMatch) { throw new NotSupportedException(); }
    }
}
