using NCommet.Core.Agents;
using NCommet.Core;

namespace NCommet.Modules.Authorization
{
    /// <summary>
    /// Extend this class if you want your AuthorizationManager to be read-only
    /// (e.g you don't have a DB)
    /// </summary>
    public abstract class ReadOnlyAuthorizationManagerBase: AuthorizationManagerBase
    {
        public override bool IsAccessLevelSet(Item item, string role)
        {
            return true;
        }

        // do nothing methods 

        public override void SetAccessLevel(Item item, string role, AccessLevel accessLevel)
        {
        }

        public override void ResetAccessLevel(Item item, string role)
        {
        }

        public override void RolesDeleted(string[] roles)
        {
        }
    }
}
