// Stand-in for the dialogs Android shows for DisplayAlert, DisplayActionSheet and the photo
// picker: prints the dialog and takes the answer from the next line of standard input, or from
// the host or a test when they hand the lines in themselves.
using System.Collections.Concurrent;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;

namespace PlatformStandIn
{
    public static class Dialogs
    {
        static readonly ConcurrentQueue<string> s_answers = new ConcurrentQueue<string>();
        static TaskCompletionSource<string> s_waiting;
        static readonly object s_lock = new object();

        /// <summary>
        /// True when the host or a test hands the answers in through Answer.
        /// </summary>
        public static bool HostAnswers { get; set; }

        public static bool IsWaiting => s_waiting != null;

        /// <summary>
        /// Answers the dialog that waits, or keeps the answer for the next one.
        /// </summary>
        public static void Answer(string line)
        {
            TaskCompletionSource<string> waiting;
            lock (s_lock)
            {
                waiting = s_waiting;
                s_waiting = null;
                if (waiting == null)
                    s_answers.Enqueue(line);
            }
            waiting?.TrySetResult(line ?? "");
        }

        internal static Task<string> Ask(string text)
        {
            Console.WriteLine(text);
            lock (s_lock)
            {
                if (s_answers.TryDequeue(out string line))
                    return Task.FromResult(line ?? "");
                s_waiting = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                var task = s_waiting.Task;
                if (!HostAnswers)
                    Task.Run(() => Answer(Console.In.ReadLine()));
                return task;
            }
        }

        static async Task<bool> Alert(Page page, AlertArguments args)
        {
            string buttons = args.Accept == null ? args.Cancel : args.Accept + " / " + args.Cancel;
            string answer = (await Ask("ALERT " + args.Title + ": " + args.Message + " [" + buttons + "]")).Trim();
            return args.Accept != null && string.Equals(answer, args.Accept, StringComparison.OrdinalIgnoreCase);
        }

        static async Task<string> ActionSheet(Page page, ActionSheetArguments args)
        {
            var choices = new List<string>(args.Buttons.Where(b => b != null));
            if (args.Destruction != null)
                choices.Add(args.Destruction);
            if (args.Cancel != null)
                choices.Add(args.Cancel);
            string answer = (await Ask("SHEET " + args.Title + ": [" + string.Join(" | ", choices) + "]")).Trim();
            return choices.FirstOrDefault(c => string.Equals(c, answer, StringComparison.OrdinalIgnoreCase)) ?? args.Cancel;
        }

        /// <summary>
        /// The services of a window: the app's, with these dialogs under the keys MAUI asks for.
        /// </summary>
        internal class WindowServices : IServiceProvider, Microsoft.Extensions.DependencyInjection.IKeyedServiceProvider
        {
            readonly IServiceProvider m_inner;

            public WindowServices(IServiceProvider inner)
            {
                m_inner = inner;
            }

            public object GetService(Type serviceType) => m_inner.GetService(serviceType);

            public object GetKeyedService(Type serviceType, object serviceKey)
            {
                if (serviceType == typeof(Func<Page, AlertArguments, Task<bool>>) && "Microsoft.Maui.Controls.DisplayAlert".Equals(serviceKey))
                    return (Func<Page, AlertArguments, Task<bool>>)Alert;
                if (serviceType == typeof(Func<Page, ActionSheetArguments, Task<string>>) && "Microsoft.Maui.Controls.DisplayActionSheet".Equals(serviceKey))
                    return (Func<Page, ActionSheetArguments, Task<string>>)ActionSheet;
                return (m_inner as Microsoft.Extensions.DependencyInjection.IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);
            }

            public object GetRequiredKeyedService(Type serviceType, object serviceKey)
            {
                return GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException("No service " + serviceType);
            }
        }
    }
}
