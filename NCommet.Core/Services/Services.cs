using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using NCommet.Core.Agents;

namespace NCommet.Core.Services
{
    /// <summary>
    /// Hands the item events of the storage on to the modules that subscribe to them.
    /// </summary>
    public class EventSink : IDaoEventsListener
    {
        public static readonly EventSink Instance = new EventSink();

        public event ItemHandler ItemSaved;
        public event ItemHandler ItemDeleted;

        // no module follows saves in progress
        void IDaoEventsListener.ItemSaving(Item item)
        {
        }

        void IDaoEventsListener.ItemSaved(Item item)
        {
            if (ItemSaved != null)
                ItemSaved(this, new ItemEventArgs(item));
        }

        void IDaoEventsListener.ItemDeleted(Item item)
        {
            if (ItemDeleted != null)
                ItemDeleted(this, new ItemEventArgs(item));
        }
    }

    /// <summary>
    /// Built once from the configuration section "NCommet": it creates the classes named by the
    /// keys WhoAmI, Persister and DaoEventsSink, makes EventSink a listener of the DAO events sink,
    /// and creates and starts each Module.
    /// </summary>
    public class NCommetContainer
    {
        private static readonly object locker = new object();
        private static NCommetContainer instance;

        public static NCommetContainer Instance
        {
            get
            {
                lock (locker)
                {
                    if (instance == null)
                    {
                        NameValueCollection config = (NameValueCollection)ConfigurationManager.GetSection("NCommet");
                        instance = new NCommetContainer();
                        instance.WhoAmI = Create<IWhoAmI>(config["WhoAmI"]);
                        instance.Persister = Create<IPersister>(config["Persister"]);
                        IDaoEventsSink sink = Create<IDaoEventsSink>(config["DaoEventsSink"]);
                        if (sink != null)
                            sink.AddDaoEventsListener(EventSink.Instance);
                        foreach (string module in config.GetValues("Module") ?? new string[0])
                            Create<IModule>(module).InitModule();
                    }
                    return instance;
                }
            }
        }

        private static T Create<T>(string typeName) where T : class
        {
            return typeName == null ? null : (T)Activator.CreateInstance(Type.GetType(typeName, true));
        }

        public IWhoAmI WhoAmI { get; private set; }
        public IPersister Persister { get; private set; }
    }

    public static class HierarchyManager
    {
        /// <summary>
        /// The ancestors of an item, the root first; the item itself comes last when includeSelf
        /// is set.
        /// </summary>
        public static IList<Item> GetAncestorPath(Item item, bool includeSelf)
        {
            List<Item> path = new List<Item>();
            for (Item it = includeSelf ? item : item.Parent; it != null; it = it.Parent)
                path.Insert(0, it);
            return path;
        }
    }
}
