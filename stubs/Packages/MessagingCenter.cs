// Stand-in for MAUI's MessagingCenter, which MAUI 10 keeps internal: messages keyed by name,
// sender type and argument type, delivered at once to each subscriber.
namespace Microsoft.Maui.Controls
{
    public static class MessagingCenter
    {
        class Subscription
        {
            public WeakReference subscriber;
            public object source;
            public Action<object, object> callback;
        }

        static readonly Dictionary<(string, Type, Type), List<Subscription>> s_subs = new Dictionary<(string, Type, Type), List<Subscription>>();

        /// <summary>
        /// A null message or subscriber passes here without error, unlike MAUI's MessagingCenter,
        /// which throws ArgumentNullException for them.
        /// </summary>
        public static void Send<TSender, TArgs>(TSender sender, string message, TArgs args) where TSender : class
        {
            Deliver(message, typeof(TSender), typeof(TArgs), sender, args);
        }

        public static void Subscribe<TSender, TArgs>(object subscriber, string message, Action<TSender, TArgs> callback, TSender source = null) where TSender : class
        {
            Add(message, typeof(TSender), typeof(TArgs), subscriber, source, (s, a) => callback((TSender)s, (TArgs)a));
        }

        public static void Unsubscribe<TSender, TArgs>(object subscriber, string message) where TSender : class
        {
            Remove(message, typeof(TSender), typeof(TArgs), subscriber);
        }

        static void Add(string message, Type sender, Type args, object subscriber, object source, Action<object, object> callback)
        {
            lock (s_subs)
            {
                if (!s_subs.TryGetValue((message, sender, args), out var list))
                    s_subs[(message, sender, args)] = list = new List<Subscription>();
                list.Add(new Subscription { subscriber = new WeakReference(subscriber), source = source, callback = callback });
            }
        }

        static void Remove(string message, Type sender, Type args, object subscriber)
        {
            lock (s_subs)
            {
                if (s_subs.TryGetValue((message, sender, args), out var list))
                    list.RemoveAll(s => !s.subscriber.IsAlive || s.subscriber.Target == subscriber);
            }
        }

        static void Deliver(string message, Type sender, Type args, object source, object argValue)
        {
            List<Subscription> list;
            lock (s_subs)
            {
                if (!s_subs.TryGetValue((message, sender, args), out list))
                    return;
                list = list.ToList();
            }
            foreach (var s in list)
            {
                if (s.subscriber.IsAlive && (s.source == null || s.source == source))
                    s.callback(source, argValue);
            }
        }
    }
}
