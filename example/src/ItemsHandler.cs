using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Web;
using System.Web.Security;
using NCommet.Core;
using NCommet.Core.Agents;
using NCommet.Core.Services;
using NCommet.Modules.Authorization;
using NCommet.Modules.BRE;
using NCommet.Modules.Dao;
using NCommet.Modules.DBSorter;
using NHibernate;

namespace NCommet.Example
{
    /// <summary>
    /// items.ashx, in plain text.
    /// ?user=U&amp;password=P signs a user in (forms authentication against web.config's users).
    /// Every other request shows the current user and the user's roles; with ?parent=ID it lists the
    /// children of that item that the user may read, ordered by the index key ?key= (1 title,
    /// 2 rank, 3 date), and the item types that the rules allow there; &amp;add=NAME&amp;type=TYPE
    /// first attaches a new child, when the rules allow it and the user may write the parent.
    /// </summary>
    public class ItemsHandler : IHttpHandler
    {
        static readonly IAuthorizationManager authorization = new AMCachedImpl();
        static readonly ITypedTreeValidator validator = new TypeTreeValidatorImpl();
        static readonly ISorter sorter = new DBSorter();

        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            HttpRequest request = context.Request;
            HttpResponse response = context.Response;
            response.ContentType = "text/plain";
            if (request["user"] != null)
            {
                if (!FormsAuthentication.Authenticate(request["user"], request["password"]))
                {
                    response.StatusCode = 403;
                    response.Write("Unknown user or wrong password\n");
                    return;
                }
                FormsAuthentication.SetAuthCookie(request["user"], false);
                response.Write("Signed in as " + request["user"] + "\n");
                return;
            }

            IWhoAmI whoAmI = NCommetContainer.Instance.WhoAmI;
            IPrincipal user = whoAmI.GetCurrentUser();
            response.Write("User: " + user.Identity.Name + "\n");
            if (user.Identity.IsAuthenticated)
                response.Write("Roles: " + string.Join(", ", whoAmI.GetRolesOfUser(user.Identity.Name)) + "\n");
            if (request["parent"] == null)
                return;

            Item parent = Item.Get(int.Parse(request["parent"]), false);
            if (request["add"] != null)
                Attach(parent, request["add"], request["type"], response);

            IList<Item> children = authorization.FilterChildren(parent, user, AccessLevel.read);
            response.Write("Children of " + parent.Name + ":\n");
            foreach (Item child in sorter.Sort(Item.ToIntList(children), int.Parse(request["key"] ?? "1")))
                response.Write(child.Id + " " + child.Name + " (" + child.ItemType + ")\n");
            response.Write("Allowed child types: " + string.Join(", ", validator.GetValidChildItemTypes(parent)) + "\n");
        }

        /// <summary>
        /// The transaction is left open: StorageCleanupModule commits it and closes the session
        /// at the end of the request.
        /// </summary>
        private static void Attach(Item parent, string name, string type, HttpResponse response)
        {
            Item child = new Item { Name = name, ItemType = type, Parent = parent };
            Text text = new Text { Title = name, Rank = parent.Children.Count, Created = DateTime.Now };
            if (validator.CanContain(child, text))
                child.Content = text;
            ICollection<string> summary;
            if (!authorization.HasAccess(parent, AccessLevel.write))
                response.Write("Not attached: no write access to " + parent.Name + "\n");
            else if (!validator.CanAttach(parent, child, out summary))
                response.Write("Not attached: " + string.Join("; ", summary) + "\n");
            else
            {
                ISession session = NHibernateSessionManager.Instance.GetSession();
                session.BeginTransaction();
                parent.Children.Add(child);
                session.Save(child);
                response.Write("Attached " + name + "\n");
            }
        }
    }
}
