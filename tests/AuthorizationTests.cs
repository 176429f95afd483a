/*
 * Runs the authorization managers against a fresh database holding the tree root, parent and child
 * that the constructor saves. xUnit builds the class anew for each test, so each test starts from
 * an empty store. The tests check that the nearest access record up the ancestor chain decides a
 * role's level, and that role listings and role deletions follow those records. They also check
 * that the cached manager keeps its answers until a change drops them, and that a read-only
 * manager ignores writes. Dispose closes the shared NHibernate session so the next test's Fresh
 * opens a new one.
 */
using System;
using System.Security.Principal;
using System.Threading;
using NCommet.Core;
using NCommet.Core.Services;
using NCommet.Modules.Authorization;
using NCommet.Modules.Dao;
using NHibernate;
using Xunit;

namespace NCommet.Tests
{
    public class AuthorizationTests : IDisposable
    {
        private readonly Item root, parent, child;

        public AuthorizationTests()
        {
            TestDb.Fresh();
            // Reads the container's Instance before any item is saved; the value itself is not
            // kept.
            GC.KeepAlive(NCommetContainer.Instance);
            root = TestDb.Save("root", "Folder", null);
            parent = TestDb.Save("parent", "Folder", root);
            // Save flushes each item at once, so all three have IDs and parent links in the
            // database before a test runs.
            child = TestDb.Save("child", "Page", parent);
        }

        public void Dispose()
        {
            NHibernateSessionManager.Instance.CloseSession();
        }

        [Fact]
        public void ClosestRecordDecides()
        {
            AuthorizationManagerImpl authorization = new AuthorizationManagerImpl();
            authorization.SetAccessLevel(parent, "readers", AccessLevel.read);
            // The child has no record of its own, so it takes the parent's read; the root above
            // the parent has none and gets none.
            Assert.Equal(AccessLevel.read, authorization.GetAccessLevel(child, "readers"));
            Assert.Equal(AccessLevel.none, authorization.GetAccessLevel(root, "readers"));
            // Only a record on the item itself counts as set; an inherited level does not.
            Assert.False(authorization.IsAccessLevelSet(child, "readers"));

            authorization.SetAccessLevel(child, "readers", AccessLevel.all);
            authorization.SetAccessLevel(child, "readers", AccessLevel.none);
            // The second Set overwrites the first, and a record holding none still counts as set
            // and hides the parent's read.
            Assert.True(authorization.IsAccessLevelSet(child, "readers"));
            Assert.Equal(AccessLevel.none, authorization.GetAccessLevel(child, "readers"));

            // Reset removes the child's own record, so the parent's read shows through again.
            authorization.ResetAccessLevel(child, "readers");
            Assert.False(authorization.IsAccessLevelSet(child, "readers"));
            Assert.Equal(AccessLevel.read, authorization.GetAccessLevel(child, "readers"));

            // The empty role name is stored like any other role, and the root's record reaches the
            // child two levels down.
            authorization.SetAccessLevel(root, "", AccessLevel.read);
            Assert.True(authorization.IsAccessLevelSet(root, ""));
            Assert.Equal(AccessLevel.read, authorization.GetAccessLevel(child, ""));
            // An unsaved item with no parent is expected to get all.
            Assert.Equal(AccessLevel.all, authorization.GetAccessLevel(new Item(), "readers"));
        }

        [Fact]
        public void RolesWithAccessAndRemovals()
        {
            AuthorizationManagerImpl authorization = new AuthorizationManagerImpl();
            authorization.SetAccessLevel(root, "readers", AccessLevel.all);
            authorization.SetAccessLevel(parent, "readers", AccessLevel.read);
            authorization.SetAccessLevel(child, "editors", AccessLevel.all);
            authorization.SetAccessLevel(root, "", AccessLevel.read);
            // At write only editors qualify: the nearest readers record is the parent's read,
            // which hides the root's all.
            Assert.Equal(new string[] { "editors" }, authorization.RolesWithAccess(child, AccessLevel.write));
            // At read the root's empty-role record also qualifies, and the order of the three
            // names is part of the assertion.
            Assert.Equal(new string[] { "editors", "readers", "" }, authorization.RolesWithAccess(child, AccessLevel.read));

            // Deleting roles drops their records; the unknown name is accepted without error.
            authorization.RolesDeleted(new string[] { "editors", "nobody" });
            Assert.Equal(AccessLevel.none, authorization.GetAccessLevel(child, "editors"));
            Assert.Equal(AccessLevel.read, authorization.GetAccessLevel(child, "readers"));

            ISession session = NHibernateSessionManager.Instance.GetSession();
            authorization.SetAccessLevel(child, "readers", AccessLevel.write);
            // Takes the child out of the parent's collection so the flush does not find the
            // deleted item still referenced there.
            parent.Children.Remove(child);
            session.Delete(child);
            session.Flush();
            Assert.Equal(0L, TestDb.Sql("SELECT count(*) FROM ItemRole WHERE ItemID = @p0", child.Id));
            // Three rows remain: readers on root and parent and the empty role on root; the
            // editors row went with RolesDeleted and the child's readers row with the child.
            Assert.Equal(3L, TestDb.Sql("SELECT count(*) FROM ItemRole"));
        }

        [Fact]
        public void CacheAnswersUntilAChangeDropsIt()
        {
            // This manager keeps answers in memory, so an SQL update made behind its back does not
            // change them.
            AMCachedImpl authorization = new AMCachedImpl();
            authorization.SetAccessLevel(child, "readers", AccessLevel.read);
            Assert.Equal(AccessLevel.read, authorization.GetAccessLevel(child, "readers"));
            TestDb.Sql("UPDATE ItemRole SET AccessLevel = @p0", (int)AccessLevel.all);
            Assert.Equal(AccessLevel.read, authorization.GetAccessLevel(child, "readers"));

            // A change made through the manager replaces the cached answer.
            authorization.SetAccessLevel(child, "readers", AccessLevel.write);
            Assert.Equal(AccessLevel.write, authorization.GetAccessLevel(child, "readers"));
            authorization.ResetAccessLevel(child, "readers");
            // After Reset nothing above the child holds a readers record yet, so the answer is
            // none.
            Assert.Equal(AccessLevel.none, authorization.GetAccessLevel(child, "readers"));

            authorization.SetAccessLevel(parent, "readers", AccessLevel.read);
            Assert.Equal(AccessLevel.read, authorization.GetAccessLevel(parent, "readers"));
            TestDb.Sql("UPDATE ItemRole SET AccessLevel = @p0", (int)AccessLevel.all);
            // Even deleting a role that has no records drops the cache, so the next read sees the
            // all written by SQL.
            authorization.RolesDeleted(new string[] { "nobody" });
            Assert.Equal(AccessLevel.all, authorization.GetAccessLevel(parent, "readers"));

            TestDb.Sql("UPDATE ItemRole SET AccessLevel = @p0", (int)AccessLevel.write);
            Item other = TestDb.Save("other", "Page", null);
            NHibernateSessionManager.Instance.GetSession().Delete(other);
            NHibernateSessionManager.Instance.GetSession().Flush();
            // Saving and deleting an unrelated item also drops the cache: the answer follows the
            // write set by SQL at this step.
            Assert.Equal(AccessLevel.write, authorization.GetAccessLevel(parent, "readers"));
        }

        /// <summary>
        /// Gives read to the role named by the base's AnonymousRoleName and none to any other, and
        /// lists no roles.
        /// </summary>
        class FixedLevels : ReadOnlyAuthorizationManagerBase
        {
            public override AccessLevel GetAccessLevel(Item item, string role)
            {
                return role == AnonymousRoleName ? AccessLevel.read : AccessLevel.none;
            }

            public override string[] RolesWithAccess(Item item, AccessLevel accessLevel)
            {
                return new string[0];
            }
        }

        [Fact]
        public void ReadOnlyManagerIgnoresWrites()
        {
            FixedLevels authorization = new FixedLevels();
            authorization.SetAccessLevel(child, "", AccessLevel.none);
            authorization.ResetAccessLevel(child, "");
            authorization.RolesDeleted(new string[] { "" });
            // The base reports a level as set even for a role that was never written.
            Assert.True(authorization.IsAccessLevelSet(child, "nobody"));

            // A principal whose identity has an empty name; HasAccess is expected to grant it the
            // anonymous role's read and nothing above.
            Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(""), new string[0]);
            Assert.True(authorization.HasAccess(child, AccessLevel.read));
            Assert.False(authorization.HasAccess(child, AccessLevel.write));
            // None of the writes above reached the ItemRole table.
            Assert.Equal(0L, TestDb.Sql("SELECT count(*) FROM ItemRole"));
        }
    }
}
