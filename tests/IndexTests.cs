/*
 * Checks the background indexer and the database sorter against the ItemIndex and ItemIndexCatalog
 * tables. The first test saves content items, waits past the indexer's idle period and reads the
 * stored key:value pairs back. The catalog keeps one data type per sort key, and the expected
 * index follows that type. The second test fills both tables by hand and checks that the sorter
 * orders IDs by each key's declared type.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using NCommet.Core;
using NCommet.Core.Services;
using NCommet.Example;
using NCommet.Modules.Dao;
using NCommet.Modules.DBSorter;
using NHibernate;
using Xunit;

namespace NCommet.Tests
{
    public class IndexTests
    {
        /// <summary>
        /// The indexer starts on an item once no item has come for ten seconds.
        /// </summary>
        static readonly TimeSpan IndexerIdle = TimeSpan.FromSeconds(13);

        static string Index(int id)
        {
            // Joins the item's rows as key:value pairs in SortKey order, taking whichever value
            // column is filled; an item with no rows gives null.
            return TestDb.Sql("SELECT group_concat(SortKey || ':' || coalesce(SortValueStr, SortValueInt, SortValueDate), ' ') FROM (SELECT * FROM ItemIndex WHERE ID = @p0 ORDER BY SortKey)", id) as string;
        }

        [Fact]
        public void IndexerFollowsSavesAndDeletes()
        {
            TestDb.Fresh();
            GC.KeepAlive(NCommetContainer.Instance);
            ISession session = NHibernateSessionManager.Instance.GetSession();
            Text text = new Text { Title = "first", Rank = 7, Created = new DateTime(1200, 5, 1) };
            Item a = TestDb.Save("a", "Page", null, text);
            Item b = TestDb.Save("b", "Page", null, new Text { Title = "b", Created = new DateTime(2020, 1, 2, 3, 4, 5) });
            Thread.Sleep(IndexerIdle);
            // The year-1200 date is expected as 1753-01-01, the earliest value a SQL Server
            // datetime holds; b has no Rank and is indexed as 0.
            Assert.Equal("1:first 2:7 3:1753-01-01 00:00:00", Index(a.Id));
            Assert.Equal("1:b 2:0 3:2020-01-02 03:04:05", Index(b.Id));
            Assert.Equal("1 3 2", TestDb.Sql("SELECT group_concat(DataType, ' ') FROM (SELECT * FROM ItemIndexCatalog ORDER BY SortKey)"));

            // Changes key 3's declared type to Int, so on a's reindex the date key is no longer
            // written.
            TestDb.Sql("UPDATE ItemIndexCatalog SET DataType = @p0 WHERE SortKey = 3", (int)SupportedTypes.Int);
            text.Title = "second";
            session.Flush();
            session.Delete(b);
            session.Flush();
            Thread.Sleep(IndexerIdle);
            // Deleting b removes its index rows altogether.
            Assert.Null(Index(b.Id));
            Assert.Equal("1:second 2:7", Index(a.Id));
            NHibernateSessionManager.Instance.CloseSession();
        }

        [Fact]
        public void SorterOrdersByTheKeysType()
        {
            TestDb.Fresh();
            TestDb.Sql("INSERT INTO ItemIndexCatalog (SortKey, DataType) VALUES (1, @p0), (2, @p1), (3, @p2)",
                (int)SupportedTypes.String, (int)SupportedTypes.Int, (int)SupportedTypes.DateTime);
            object[][] rows = {
                new object[] { 1001, "b", 100, new DateTime(2001, 1, 1) },
                new object[] { 1002, "c", 9, new DateTime(2003, 1, 1) },
                new object[] { 1003, "a", 20, new DateTime(2002, 1, 1) } };
            foreach (object[] row in rows)
                TestDb.Sql("INSERT INTO ItemIndex (ID, SortKey, SortValueStr) VALUES (@p0, 1, @p1);"
                    + "INSERT INTO ItemIndex (ID, SortKey, SortValueInt) VALUES (@p0, 2, @p2);"
                    + "INSERT INTO ItemIndex (ID, SortKey, SortValueDate) VALUES (@p0, 3, @p3)", row);
            List<int> ids = new List<int> { 1001, 1002, 1003, 1004 };
            foreach (int id in ids)
                TestDb.Sql("INSERT INTO Item (ID, Name, ItemType) VALUES (@p0, @p1, @p2)", id, "item" + id, "Page");

            DBSorter sorter = new DBSorter();
            // 1004 has no index rows and comes first for every key; by key 1 the strings sort a,
            // b, c, that is 1003, 1001, 1002.
            Assert.Equal(new int[] { 1004, 1003, 1001, 1002 }, sorter.SortToIds(ids, 1));
            // Key 2 sorts numerically 9, 20, 100; as strings "100" would come before "20" and "9".
            Assert.Equal(new int[] { 1004, 1002, 1003, 1001 }, sorter.SortToIds(ids, 2));
            Assert.Equal(new int[] { 1004, 1001, 1003, 1002 }, sorter.SortToIds(ids, 3));
            // Sort returns the items in the same order, so position 1 holds 1003.
            Assert.Equal("item1003", new List<Item>(sorter.Sort(ids, 1))[1].Name);
            Assert.Empty(sorter.Sort(new List<int>(), 1));
            NHibernateSessionManager.Instance.CloseSession();
        }
    }
}
