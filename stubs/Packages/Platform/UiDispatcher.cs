// Stand-in for MAUI's platform dispatcher, which Android's main looper would provide: one UI
// thread that runs queued work and timers, with a SynchronizationContext that posts to it.
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Dispatching;

namespace PlatformStandIn
{
    public class UiDispatcher : IDispatcher, IDispatcherProvider
    {
        static UiDispatcher s_current;

        readonly BlockingCollection<Action> m_queue = new BlockingCollection<Action>();
        readonly Thread m_thread;
        int m_busy;

        public static UiDispatcher Current => s_current;

        /// <summary>
        /// Starts the UI thread once and makes it MAUI's dispatcher and main thread.
        /// </summary>
        public static UiDispatcher Start()
        {
            if (s_current != null)
                return s_current;
            s_current = new UiDispatcher();
            DispatcherProvider.SetCurrent(s_current);
            typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { (Func<bool>)(() => !s_current.IsDispatchRequired), (Action<Action>)(a => s_current.Dispatch(a)) });
            Essentials.Install();
            return s_current;
        }

        UiDispatcher()
        {
            m_thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
            m_thread.Start();
        }

        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new UiContext(this));
            foreach (var action in m_queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    // An exception from queued work is only written to standard error and the loop
                    // goes on, unlike Android, where an unhandled exception on the main thread
                    // ends the app.
                    Console.Error.WriteLine("UI thread: " + ex);
                }
                finally
                {
                    Interlocked.Decrement(ref m_busy);
                }
            }
        }

        public bool IsDispatchRequired => Thread.CurrentThread != m_thread;

        public bool Dispatch(Action action)
        {
            Interlocked.Increment(ref m_busy);
            m_queue.Add(action);
            // The work is always reported as queued here, whereas MAUI on Android returns what the
            // looper's handler post returns, which can be false.
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            Task.Delay(delay).ContinueWith(_ => Dispatch(action));
            return true;
        }

        public IDispatcherTimer CreateTimer() => new UiTimer(this);

        /// <summary>
        /// Every thread gets this one dispatcher here, unlike MAUI on Android, which gives null for
        /// a thread that has no looper.
        /// </summary>
        public IDispatcher GetForCurrentThread() => this;

        /// <summary>
        /// Runs an action on the UI thread and waits for it; its exception is thrown here.
        /// </summary>
        public void Run(Action action)
        {
            Run<object>(() => { action(); return null; });
        }

        public T Run<T>(Func<T> func)
        {
            if (!IsDispatchRequired)
                return func();
            var done = new TaskCompletionSource<T>();
            Dispatch(() =>
            {
                try { done.SetResult(func()); }
                catch (Exception ex) { done.SetException(ex); }
            });
            return done.Task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Runs an async function on the UI thread and waits for all of it.
        /// </summary>
        public T RunAsync<T>(Func<Task<T>> func)
        {
            return Run(func).GetAwaiter().GetResult();
        }

        public void RunAsync(Func<Task> func)
        {
            Run(func).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Waits until the UI thread has had nothing to do for a moment.
        /// </summary>
        public void WaitIdle(int quietMs = 50)
        {
            int quiet = 0;
            while (quiet < quietMs)
            {
                Thread.Sleep(10);
                quiet = m_busy == 0 ? quiet + 10 : 0;
            }
        }

        class UiContext : SynchronizationContext
        {
            readonly UiDispatcher m_dispatcher;

            public UiContext(UiDispatcher dispatcher)
            {
                m_dispatcher = dispatcher;
            }

            public override void Post(SendOrPostCallback d, object state) => m_dispatcher.Dispatch(() => d(state));

            public override void Send(SendOrPostCallback d, object state) => m_dispatcher.Run(() => d(state));

            public override SynchronizationContext CreateCopy() => this;
        }

        class UiTimer : IDispatcherTimer
        {
            readonly UiDispatcher m_dispatcher;
            Timer m_timer;

            public UiTimer(UiDispatcher dispatcher)
            {
                m_dispatcher = dispatcher;
            }

            public TimeSpan Interval { get; set; }
            public bool IsRepeating { get; set; } = true;
            public bool IsRunning => m_timer != null;
            public event EventHandler Tick;

            public void Start()
            {
                Stop();
                long ms = Math.Max(1, (long)Interval.TotalMilliseconds);
                m_timer = new Timer(_ => m_dispatcher.Dispatch(Fire), null, ms, IsRepeating ? ms : Timeout.Infinite);
            }

            void Fire()
            {
                if (m_timer == null)
                    return;
                if (!IsRepeating)
                    Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }

            public void Stop()
            {
                m_timer?.Dispose();
                m_timer = null;
            }
        }
    }
}
