using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Web.Security;
using NCommet.Core;
using NCommet.Modules.Dao;
using NHibernate;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NCommet.Tests
{
    static class TestDb
    {
        /// <summary>
        /// Points the connection string's |DataDirectory| at a new folder and makes the database
        /// there from the schema file.
        /// </summary>
        public static void Fresh()
        {
            NHibernateSessionManager.Instance.CloseSession();
            AppDomain.CurrentDomain.SetData("DataDirectory", NewFolder());
            Sql(File.ReadAllText("schema.sql"));
        }

        public static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ncommet-tests", Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// Runs SQL whose values are @p0, @p1, ... and returns the first column of the first row.
        /// </summary>
        public static object Sql(string sql, params object[] values)
        {
            using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["MySqlConnection"].ConnectionString))
            {
                conn.Open();
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    for (int i = 0; i < values.Length; i++)
                        cmd.Parameters.Add("p" + i, values[i] is int ? SqlDbType.Int : values[i] is DateTime ? SqlDbType.DateTime : SqlDbType.NVarChar).Value = values[i];
                    return cmd.ExecuteScalar();
                }
            }
        }

        public static Item Save(string name, string type, Item parent, ContentBase content = null)
        {
            Item item = new Item { Name = name, ItemType = type, Parent = parent, Content = content };
            if (parent != null)
                parent.Children.Add(item);
            ISession session = NHibernateSessionManager.Instance.GetSession();
            session.Save(item);
            session.Flush();
            return item;
        }
    }

    /// <summary>
    /// An ASP.NET application in a folder of its own, made of the build's assemblies, the
    /// example's web.config and rules file, as the web host runs the back end.
    /// </summary>
    public class WebApp
    {
        public readonly Host Host;

        public WebApp()
        {
            string dir = TestDb.NewFolder();
            Directory.CreateDirectory(Path.Combine(dir, "bin"));
            Directory.CreateDirectory(Path.Combine(dir, "App_Data"));
            foreach (string dll in Directory.GetFiles(".", "*.dll"))
                File.Copy(dll, Path.Combine(dir, "bin", Path.GetFileName(dll)));
            File.Copy("NCommet.Tests.dll.config", Path.Combine(dir, "web.config"));
            File.Copy("tree.rules", Path.Combine(dir, "App_Data", "tree.rules"));
            Host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", dir);
        }
    }

    public class Host : MarshalByRefObject
    {
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Runs a static method of WebTests in the application; a failure comes back as
        /// a plain exception, which can leave the application's domain.
        /// </summary>
        public void Run(string test)
        {
            try
            {
                typeof(WebTests).GetMethod(test, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            }
            catch (Exception e)
            {
                throw new Exception((e.InnerException ?? e).ToString());
            }
        }
    }

    /// <summary>
    /// A request through HttpRuntime.ProcessRequest, signed in with a forms ticket when a user is
    /// given.
    /// </summary>
    class Request : SimpleWorkerRequest
    {
        private readonly string cookie;
        private readonly ManualResetEvent done = new ManualResetEvent(false);

        private Request(string query, string cookie, TextWriter output) : base("items.ashx", query, output)
        {
            this.cookie = cookie;
        }

        public override string GetKnownRequestHeader(int index)
        {
            return index == HeaderCookie ? cookie : base.GetKnownRequestHeader(index);
        }

        public override void EndOfRequest()
        {
            base.EndOfRequest();
            done.Set();
        }

        public static string Run(string query, string user)
        {
            StringWriter output = new StringWriter();
            Request request = new Request(query, user == null ? null
                : FormsAuthentication.FormsCookieName + "=" + FormsAuthentication.Encrypt(new FormsAuthenticationTicket(user, false, 10)), output);
            HttpRuntime.ProcessRequest(request);
            request.done.WaitOne();
            return output.ToString();
        }
    }
}
