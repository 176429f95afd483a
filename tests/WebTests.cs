/*
 * Runs the web back end inside the ASP.NET application that the WebApp fixture builds once for the
 * whole class. The tests cover the current user and roles, access levels for signed-in and
 * anonymous principals, and the type rules read from the application's rules file. They also check
 * that a request closes the session it opened. Each runs in the application's own domain, so its
 * assertions see that domain's configuration and thread principal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using NCommet.Core;
using NCommet.Core.Agents;
using NCommet.Core.Services;
using NCommet.Example;
using NCommet.Modules.Authorization;
using NCommet.Modules.BRE;
using NCommet.Modules.Dao;
using NHibernate;
using Xunit;

namespace NCommet.Tests
{
    /// <summary>
    /// Each test runs its static method ...InWeb in the ASP.NET application.
    /// </summary>
    public class WebTests : IClassFixture<WebApp>
    {
        /// <summary>
        /// One fixture, and so one application, is shared by every test of the class.
        /// </summary>
        private readonly WebApp app;

        public WebTests(WebApp app)
        {
            this.app = app;
        }

        /// <summary>
        /// Both principals carry no roles of their own; the tests expect roles to come from the
        /// application.
        /// </summary>
        static readonly IPrincipal alice = new GenericPrincipal(new GenericIdentity("alice"), new string[0]);
        static readonly IPrincipal anonymous = new GenericPrincipal(new GenericIdentity(""), new string[0]);

        [Fact]
        public void CurrentUserAndRoles() { app.Host.Run(nameof(CurrentUserAndRolesInWeb)); }

        internal static void CurrentUserAndRolesInWeb()
        {
            TestDb.Fresh();
            // A request with an empty query from signed-in alice answers with her name and two
            // roles.
            Assert.StartsWith("User: alice\nRoles: editors, readers\n", Request.Run("", "alice"));

            Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity("bob"), new string[0]);
            IWhoAmI whoAmI = NCommetContainer.Instance.WhoAmI;
            Assert.Equal("bob", whoAmI.GetCurrentUser().Identity.Name);
            // bob holds only readers, while both roles are listed as available.
            Assert.Equal(new string[] { "readers" }, whoAmI.GetRolesOfUser("bob"));
            Assert.Equal(new string[] { "editors", "readers" }, whoAmI.GetAvailableRoles());
        }

        [Fact]
        public void AccessForUsers() { app.Host.Run(nameof(AccessForUsersInWeb)); }

        internal static void AccessForUsersInWeb()
        {
            TestDb.Fresh();
            Item home = TestDb.Save("home", "Folder", null);
            Item a = TestDb.Save("a", "Page", home);
            Item b = TestDb.Save("b", "Page", home);
            AuthorizationManagerImpl authorization = new AuthorizationManagerImpl();
            authorization.SetAccessLevel(home, "", AccessLevel.read);
            authorization.SetAccessLevel(home, "editors", AccessLevel.write);
            authorization.SetAccessLevel(b, "", AccessLevel.none);

            // Alice is expected to get all on a even though the only record set here for a role of
            // hers is editors' write on home.
            Assert.Equal(AccessLevel.all, authorization.GetAccessLevel(a, alice));
            // The empty role's none on b does not lower alice's write, which comes from editors on
            // home.
            Assert.Equal(AccessLevel.write, authorization.GetAccessLevel(b, alice));
            Assert.Equal(AccessLevel.read, authorization.GetAccessLevel(a, anonymous));
            // For anonymous, b's none hides the read inherited from home, so only a passes the
            // filter.
            Assert.Equal(new Item[] { a }, authorization.FilterChildren(home, anonymous, AccessLevel.read));
            Assert.Equal(new Item[] { a, b }, authorization.FilterChildren(home, alice, AccessLevel.write));

            Thread.CurrentPrincipal = alice;
            Assert.True(authorization.HasAccess(a, AccessLevel.all));
            Thread.CurrentPrincipal = anonymous;
            Assert.False(authorization.HasAccess(a, AccessLevel.write));
            NHibernateSessionManager.Instance.CloseSession();
        }

        [Fact]
        public void TreeRules() { app.Host.Run(nameof(TreeRulesInWeb)); }

        internal static void TreeRulesInWeb()
        {
            // Gives this thread an HttpContext for the validator, cleared at the end.
            HttpContext.Current = new HttpContext(new SimpleWorkerRequest("", "", TextWriter.Null));
            ITypedTreeValidator rules = new TypeTreeValidatorImpl();
            Item folder = new Item { Name = "f", ItemType = "Folder" };
            Item page = new Item { Name = "p", ItemType = "Page" };
            ICollection<string> summary;

            Assert.True(rules.CanSetRoot(folder));
            // The out overloads return the reasons for a refusal.
            Assert.False(rules.CanSetRoot(page, out summary));
            Assert.Equal(new string[] { "Only a Folder can be a root" }, summary);
            Assert.True(rules.CanAttach(folder, page));
            Assert.False(rules.CanAttach(page, folder, out summary));
            Assert.Equal(new string[] { "This item type cannot be attached here" }, summary);
            Assert.True(rules.CanRemove(folder, page));
            Assert.False(rules.CanRemove(folder, folder, out summary));
            Assert.Equal(new string[] { "This item cannot be removed from its parent" }, summary);
            Assert.True(rules.CanContain(page, new Text()));
            Assert.False(rules.CanContain(folder, new Text(), out summary));
            Assert.Equal(new string[] { "This content type is not allowed here" }, summary);

            Assert.Equal(new string[] { "Folder" }, rules.GetValidRootItemTypes());
            Assert.Equal(new string[] { "Folder", "Page" }, rules.GetValidChildItemTypes(folder));
            Assert.Empty(rules.GetValidChildItemTypes(page));
            Assert.Equal(new string[] { "Text" }, rules.GetValidContentTypes(page));
            // Null items are refused with an exception rather than a false answer.
            Assert.Throws<ArgumentNullException>(() => rules.CanAttach(null, page));
            Assert.Throws<ArgumentNullException>(() => rules.CanRemove(folder, null));
            HttpContext.Current = null;
        }

        class SessionRecorder : EmptyInterceptor
        {
            /// <summary>
            /// Static, so the sessions opened during a request can still be read after it.
            /// </summary>
            public static readonly List<ISession> Opened = new List<ISession>();

            public override void SetSession(ISession session)
            {
                Opened.Add(session);
            }
        }

        [Fact]
        public void RequestCleanup() { app.Host.Run(nameof(RequestCleanupInWeb)); }

        internal static void RequestCleanupInWeb()
        {
            TestDb.Fresh();
            // Seeds item 1 with editors at all, so alice, an editor, can attach under it.
            TestDb.Sql("INSERT INTO Item (ID, Name, ItemType) VALUES (@p0, @p1, @p2)", 1, "Home", "Folder");
            TestDb.Sql("INSERT INTO ItemRole (ItemID, RoleName, AccessLevel) VALUES (@p0, @p1, @p2)", 1, "editors", (int)AccessLevel.all);
            // Adds the recorder to the shared session manager, so each session opened from here on
            // is recorded.
            NHibernateSessionManager.Instance.AddInterceptor(new SessionRecorder());

            Assert.Contains("Attached News\n", Request.Run("parent=1&add=News&type=Page", "alice"));
            Assert.Equal(1L, TestDb.Sql("SELECT count(*) FROM Item WHERE Name = @p0", "News"));
            ISession session = SessionRecorder.Opened[SessionRecorder.Opened.Count - 1];
            // The request closed the last session it opened.
            Assert.False(session.IsOpen);

            int opened = SessionRecorder.Opened.Count;
            Assert.Equal("User: alice\nRoles: editors, readers\n", Request.Run("", "alice"));
            // A plain user request opens no new session.
            Assert.Equal(opened, SessionRecorder.Opened.Count);
        }
    }
}
