using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace NCommet.Core.Agents
{
    /// <summary>
    /// Tells who the current user is and which roles there are.
    /// </summary>
    public interface IWhoAmI
    {
        IPrincipal GetCurrentUser();
        string[] GetRolesOfUser(string username);
        string[] GetAvailableRoles();
    }

    /// <summary>
    /// Access levels per item and role.
    /// </summary>
    public interface IAuthorizationManager
    {
        bool HasAccess(Item item, AccessLevel accessLevelRequired);
        AccessLevel GetAccessLevel(Item item, IPrincipal principal);
        IList<Item> FilterChildren(Item parent, IPrincipal principal, AccessLevel requiredAccessLevel);
        bool IsAccessLevelSet(Item item, string role);
        AccessLevel GetAccessLevel(Item item, string role);
        void SetAccessLevel(Item item, string role, AccessLevel accessLevel);
        void ResetAccessLevel(Item item, string role);
        string[] RolesWithAccess(Item item, AccessLevel accessLevel);
        void RolesDeleted(string[] roles);
    }

    /// <summary>
    /// Decides which item types may stand where in the tree and which content they may hold.
    /// </summary>
    public interface ITypedTreeValidator
    {
        bool CanSetRoot(Item CandidateRoot);
        bool CanSetRoot(Item CandidateRoot, out ICollection<string> ValidationSummary);
        bool CanAttach(Item Parent, Item CandidateChild);
        bool CanAttach(Item Parent, Item CandidateChild, out ICollection<string> ValidationSummary);
        bool CanRemove(Item Parent, Item Child);
        bool CanRemove(Item Parent, Item Child, out ICollection<string> ValidationSummary);
        bool CanContain(Item Container, ContentBase CandidateContent);
        bool CanContain(Item Container, ContentBase CandidateContent, out ICollection<string> ValidationSummary);
        ICollection<string> GetValidChildItemTypes(Item Parent);
        ICollection<string> GetValidRootItemTypes();
        ICollection<string> GetValidContentTypes(Item Container);
    }

    /// <summary>
    /// Orders items by an index key.
    /// </summary>
    public interface ISorter
    {
        IEnumerable<Item> Sort(IList<int> ItemsToSort, int Key);
        IList<int> SortToIds(IList<int> IdsToSort, int Key);
    }

    /// <summary>
    /// A module that the container starts.
    /// </summary>
    public interface IModule
    {
        void InitModule();
    }

    /// <summary>
    /// Storage that reports item events to its listeners.
    /// </summary>
    public interface IDaoEventsSink
    {
        void AddDaoEventsListener(IDaoEventsListener listener);
        void RemoveDaoEventsListener(IDaoEventsListener listener);
        bool Enabled { get; set; }
    }

    public interface IDaoEventsListener
    {
        void ItemSaving(Item item);
        void ItemSaved(Item item);
        void ItemDeleted(Item item);
    }

    /// <summary>
    /// Loads stored objects.
    /// </summary>
    public interface IPersister
    {
        /// <summary>
        /// Gives the calling thread a fresh session, which sees what others have saved.
        /// </summary>
        void RequestExplicitSession();

        /// <summary>
        /// Returns null for an unknown id.
        /// </summary>
        T Get<T>(object id) where T : class;
    }
}
