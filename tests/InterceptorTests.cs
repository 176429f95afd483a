/*
 * Tests the interceptors that hook NHibernate's session events. A composite interceptor passes
 * each call to the interceptors it holds in order, and each of them records its name in a shared
 * list. The DAO interceptor turns saves, flushes and deletes into item events for a registered
 * listener, including changes made only to an item's content.
 */
using System.Collections;
using System.Collections.Generic;
using NCommet.Core;
using NCommet.Core.Agents;
using NCommet.Example;
using NCommet.Modules.Dao;
using NHibernate;
using NHibernate.SqlCommand;
using NHibernate.Type;
using Xunit;

namespace NCommet.Tests
{
    public class InterceptorTests
    {
        /// <summary>
        /// Records each call in the shared list and gives a fixed answer: true, a one-element dirty
        /// array or true, or else the default false or null.
        /// </summary>
        class Answering : EmptyInterceptor
        {
            private readonly string name;
            private readonly bool answer;
            private readonly List<string> calls;

            public Answering(string name, bool answer, List<string> calls)
            {
                this.name = name;
                this.answer = answer;
                this.calls = calls;
            }

            public override void PreFlush(ICollection entities)
            {
                calls.Add(name + " PreFlush");
            }

            public override bool OnSave(object entity, object id, object[] state, string[] propertyNames, IType[] types)
            {
                calls.Add(name + " OnSave");
                return answer;
            }

            public override bool OnFlushDirty(object entity, object id, object[] currentState, object[] previousState, string[] propertyNames, IType[] types)
            {
                calls.Add(name + " OnFlushDirty");
                return answer;
            }

            public override int[] FindDirty(object entity, object id, object[] currentState, object[] previousState, string[] propertyNames, IType[] types)
            {
                calls.Add(name + " FindDirty");
                return answer ? new int[] { 1 } : null;
            }

            public override bool? IsTransient(object entity)
            {
                calls.Add(name + " IsTransient");
                return answer ? true : (bool?)null;
            }
        }

        [Fact]
        public void CompositeBroadcastsAndStopsAtTheFirstAnswer()
        {
            CompositeInterceptor composite = new CompositeInterceptor();
            SqlString sql = new SqlString("SELECT 1");
            // With no interceptors the composite returns NHibernate's defaults and hands the SQL
            // back unchanged.
            Assert.False(composite.OnSave(this, 1, null, null, null));
            Assert.Null(composite.FindDirty(this, 1, null, null, null, null));
            Assert.Null(composite.IsTransient(this));
            Assert.Same(sql, composite.OnPrepareStatement(sql));

            List<string> calls = new List<string>();
            composite.AddInterceptor(new Answering("first", false, calls));
            composite.AddInterceptor(new Answering("second", true, calls));
            composite.AddInterceptor(new Answering("third", true, calls));
            // PreFlush returns nothing, so it reaches all three interceptors.
            composite.PreFlush(new object[0]);
            // The first interceptor's default answer does not stop the call; the second's true
            // does, so the third is never asked.
            Assert.True(composite.OnSave(this, 1, null, null, null));
            Assert.True(composite.OnFlushDirty(this, 1, null, null, null, null));
            Assert.Equal(new int[] { 1 }, composite.FindDirty(this, 1, null, null, null, null));
            Assert.True(composite.IsTransient(this));
            Assert.Equal(new string[] {
                "first PreFlush", "second PreFlush", "third PreFlush",
                "first OnSave", "second OnSave",
                "first OnFlushDirty", "second OnFlushDirty",
                "first FindDirty", "second FindDirty",
                "first IsTransient", "second IsTransient" }, calls);
        }

        /// <summary>
        /// A string list that records each item event as text.
        /// </summary>
        class Recorder : List<string>, IDaoEventsListener
        {
            public void ItemSaving(Item item) { Add("saving " + item.Name); }
            public void ItemSaved(Item item) { Add("saved " + item.Name); }
            public void ItemDeleted(Item item) { Add("deleted " + item.Name); }
        }

        [Fact]
        public void StorageRaisesItemEvents()
        {
            TestDb.Fresh();
            DaoInterceptor dao = new DaoInterceptor();
            Recorder events = new Recorder();
            dao.AddDaoEventsListener(events);
            try
            {
                ISession session = NHibernateSessionManager.Instance.GetSession();
                Text text = new Text { Title = "first", Rank = 1 };
                Item item = new Item { Name = "a", ItemType = "Page", Content = text };
                session.Save(item);
                // Save raises saving at once; saved comes only with the flush.
                Assert.Equal(new string[] { "saving a" }, events);
                session.Flush();
                Assert.Equal(new string[] { "saving a", "saved a" }, events);

                events.Clear();
                text.Title = "second";
                session.Flush();
                // A change to the content alone still raises both events for the owning item, and
                // the content is written again as serialized text.
                Assert.Equal(new string[] { "saving a", "saved a" }, events);
                Assert.StartsWith("Title=second&Rank=1&", (string)TestDb.Sql("SELECT SerializedData FROM Content"));

                events.Clear();
                // The state arrays follow the property names given; true is NHibernate's sign that
                // currentState was changed, and the event names the item that owns the content.
                Assert.True(dao.OnFlushDirty(text, text.Id, new object[] { 2, "third", null }, null, new string[] { "Rank", "Title", "SerializedData" }, null));
                Assert.Equal(new string[] { "saving a" }, events);

                events.Clear();
                session.Delete(item);
                session.Flush();
                Assert.Equal(new string[] { "deleted a" }, events);

                events.Clear();
                // With Enabled false no events are raised for a save or a delete.
                dao.Enabled = false;
                Item other = new Item { Name = "b", ItemType = "Page", Content = new Text() };
                session.Save(other);
                session.Flush();
                session.Delete(other);
                session.Flush();
                Assert.Empty(events);
            }
            finally
            {
                // Runs however the test ends, so a failed assertion still leaves the interceptor
                // disabled and the session closed.
                dao.Enabled = false;
                NHibernateSessionManager.Instance.CloseSession();
            }
        }
    }
}
