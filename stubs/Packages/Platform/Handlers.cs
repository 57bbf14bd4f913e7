// Stand-in for the platform handlers Android would give the window and its views: they carry
// the MAUI context, so that a page counts as shown and its dialogs complete, and they run MAUI's
// own layout over the screen size the host gives, as Android's layout passes do.
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Handlers;

namespace PlatformStandIn
{
    public static class Handlers
    {
        class ViewStandInHandler : ViewHandler<IView, object>
        {
            static readonly CommandMapper<IView, IViewHandler> s_commands = new CommandMapper<IView, IViewHandler>(ViewCommandMapper)
            {
                ["InvalidateMeasure"] = (handler, view, args) => s_screen?.QueueLayout(),
                // a view takes the focus it asks for, as an Android view does
                ["Focus"] = (handler, view, args) => (args as FocusRequest)?.TrySetResult(true)
            };

            public ViewStandInHandler() : base(ViewMapper, s_commands)
            {
            }

            protected override object CreatePlatformView() => new object();

            public override Size GetDesiredSize(double widthConstraint, double heightConstraint)
            {
                if (VirtualView is ICrossPlatformLayout layout)
                    return layout.CrossPlatformMeasure(widthConstraint, heightConstraint);
                return new Size(Explicit(VirtualView.Width), Explicit(VirtualView.Height));
            }

            static double Explicit(double size) => double.IsNaN(size) || size < 0 ? 0 : size;

            public override void PlatformArrange(Rect frame)
            {
                if (VirtualView is ICrossPlatformLayout layout)
                    layout.CrossPlatformArrange(new Rect(0, 0, frame.Width, frame.Height));
            }
        }

        class WindowHandler : ElementHandler<IWindow, object>
        {
            public WindowHandler() : base(ElementMapper)
            {
            }

            protected override object CreatePlatformElement() => new object();
        }

        class Screen
        {
            public Window window;
            public IMauiContext context;
            public Size size = new Size(1080, 1920);
            bool m_queued;

            public void QueueLayout()
            {
                if (m_queued)
                    return;
                m_queued = true;
                window.Dispatcher.Dispatch(() => { m_queued = false; Layout(); });
            }

            public void Layout()
            {
                if (window.Page is IView page)
                {
                    page.Measure(size.Width, size.Height);
                    page.Arrange(new Rect(0, 0, size.Width, size.Height));
                }
            }
        }

        /// <summary>
        /// Android's named font sizes, which MAUI's Android layer registers for Device.GetNamedSize.
        /// </summary>
        class FontNamedSizeService : Microsoft.Maui.Controls.Internals.IFontNamedSizeService
        {
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
            {
                switch (size)
                {
                    case NamedSize.Micro: return 10;
                    case NamedSize.Small: return 14;
                    case NamedSize.Medium: return 17;
                    case NamedSize.Large: return 22;
                    case NamedSize.Body: return 16;
                    case NamedSize.Title: return 24;
                    case NamedSize.Subtitle: return 16;
                    case NamedSize.Caption: return 12;
                    default: return 14;
                }
            }
        }

        static Screen s_screen;

        /// <summary>
        /// Creates the app's window as Android's activity does, with handlers on it, its page and
        /// every view the page holds now or later.
        /// </summary>
        public static Window CreateWindow(Application app, IServiceProvider services)
        {
            DependencyService.Register<Microsoft.Maui.Controls.Internals.IFontNamedSizeService, FontNamedSizeService>();
            var context = new MauiContext(new Dialogs.WindowServices(services));
            var window = (Window)((IApplication)app).CreateWindow(new ActivationState(context));
            var windowHandler = new WindowHandler();
            windowHandler.SetMauiContext(context);
            window.Handler = windowHandler;
            s_screen = new Screen { window = window, context = context };
            AttachPage(window.Page, context);
            window.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(Window.Page))
                    AttachPage(window.Page, context);
            };
            return window;
        }

        /// <summary>
        /// Gives the window's page the size of the screen and lays it out.
        /// </summary>
        public static void SetScreenSize(double width, double height)
        {
            s_screen.size = new Size(width, height);
            s_screen.Layout();
        }

        static void AttachPage(Page page, IMauiContext context)
        {
            if (page == null)
                return;
            Attach(page, context);
            page.DescendantAdded += (s, e) => Attach(e.Element, context);
            s_screen?.QueueLayout();
        }

        static void Attach(Element element, IMauiContext context)
        {
            if (element is VisualElement view && view.Handler == null)
            {
                var handler = new ViewStandInHandler();
                handler.SetMauiContext(context);
                view.Handler = handler;
            }
            if (element is IVisualTreeElement tree)
                foreach (var child in tree.GetVisualChildren())
                    if (child is Element e)
                        Attach(e, context);
        }
    }
}
