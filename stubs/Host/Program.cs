// Stand-in for Android's launcher and screen: starts the app as Android does (the application,
// then the launcher activity, on the UI thread) and takes the user's touches and key presses as
// lines on standard input; the screen is shown as text and as PNG files.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Android.Locations;
using Android.Runtime;
using JalleBex.Droid;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using PlatformStandIn;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;

namespace JalleBex.Host
{
    public static class Program
    {
        const string Usage = "commands: tap X Y | drag X1 Y1 X2 Y2 | press TEXT | entry N TEXT | pick N ITEM | geo LAT LON [ACCURACY] | screen | png FILE | quit";

        static UiDispatcher s_ui;
        static int s_requests;
        static double s_width = 800, s_height = 1200;

        public static int Main(string[] args)
        {
            if (args.Length >= 2)
            {
                s_width = double.Parse(args[0]);
                s_height = double.Parse(args[1]);
            }
            DiagnosticListener.AllListeners.Subscribe(new Observer<DiagnosticListener>(CountRequests));
            s_ui = UiDispatcher.Start();
            Dialogs.HostAnswers = true;
            s_ui.Run(() =>
            {
                var application = new MainApplication(IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
                application.OnCreate();
                new MainActivity().PerformCreate(null);
                Handlers.SetScreenSize(s_width, s_height);
            });
            Settle();
            Console.WriteLine(Usage);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (Dialogs.IsWaiting)
                {
                    Dialogs.Answer(line);
                    Settle();
                    continue;
                }
                string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                if (words[0] == "quit")
                    break;
                try
                {
                    s_ui.Run(() => Command(words, line.Trim()));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: " + ex.Message);
                }
                Settle();
            }
            return 0;
        }

        /// <summary>
        /// Waits until a dialog waits for its answer, or the UI thread is idle with no web request
        /// out for a moment.
        /// </summary>
        static void Settle()
        {
            for (int quiet = 0; quiet < 300 && !Dialogs.IsWaiting; quiet = s_requests > 0 ? 0 : quiet + 50)
            {
                s_ui.WaitIdle();
                System.Threading.Thread.Sleep(50);
            }
        }

        static void CountRequests(DiagnosticListener listener)
        {
            if (listener.Name != "HttpHandlerDiagnosticListener")
                return;
            listener.Subscribe(new Observer<KeyValuePair<string, object>>(e =>
            {
                if (e.Key == "System.Net.Http.HttpRequestOut.Start")
                    System.Threading.Interlocked.Increment(ref s_requests);
                else if (e.Key == "System.Net.Http.HttpRequestOut.Stop")
                    System.Threading.Interlocked.Decrement(ref s_requests);
            }));
        }

        class Observer<T> : IObserver<T>
        {
            readonly Action<T> m_next;

            public Observer(Action<T> next)
            {
                m_next = next;
            }

            public void OnNext(T value) => m_next(value);
            public void OnError(Exception error) { }
            public void OnCompleted() { }
        }

        static void Command(string[] w, string line)
        {
            switch (w[0])
            {
                case "tap":
                    // A tap is a press and a release at one point with no move between them and no
                    // time between them, whereas a finger on an Android screen holds for a moment
                    // and often reports small moves before it lifts.
                    Touch(float.Parse(w[1]), float.Parse(w[2]), float.Parse(w[1]), float.Parse(w[2]));
                    break;
                case "drag":
                    Touch(float.Parse(w[1]), float.Parse(w[2]), float.Parse(w[3]), float.Parse(w[4]));
                    break;
                case "press":
                    Press(line.Substring(line.IndexOf(' ') + 1).Trim());
                    break;
                case "entry":
                    // typed, then the keyboard's Done key
                    var input = (InputView)Nth(Visible().Where(v => v is Entry || v is Editor), w, "entry");
                    // The whole text is set in one step, so the view sees a single change to its
                    // final value rather than one change per keystroke as typing on Android's
                    // keyboard gives.
                    input.Text = Rest(line);
                    if (input is Entry entry)
                        entry.SendCompleted();
                    else
                        ((Editor)input).SendCompleted();
                    break;
                case "pick":
                    // the picker tapped, then the item in its list
                    var picker = (Picker)Nth(Visible().OfType<Picker>(), w, "picker");
                    string item = Rest(line);
                    int index = picker.Items.IndexOf(picker.Items.FirstOrDefault(i => string.Equals(i, item, StringComparison.OrdinalIgnoreCase)));
                    if (index < 0)
                        throw new ArgumentException("no item " + item + " in picker " + w[1] + ": " + string.Join(" | ", picker.Items));
                    // The item is chosen by setting the index directly; no list dialog opens, as
                    // it does when a picker is tapped on Android.
                    picker.SelectedIndex = index;
                    break;
                // Latitude comes before longitude here, unlike the emulator console's geo fix
                // command, which takes longitude first.
                case "geo":
                    // the device's position, as the emulator's console sets it
                    var location = new Location { Provider = LocationManager.GpsProvider, Latitude = double.Parse(w[1]), Longitude = double.Parse(w[2]), HasAccuracy = w.Length > 3 };
                    if (location.HasAccuracy)
                        location.Accuracy = float.Parse(w[3]);
                    ((LocationManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.LocationService)).SetTestProviderLocation(LocationManager.GpsProvider, location);
                    break;
                case "screen":
                    Screen();
                    break;
                case "png":
                    Png(line.Substring(line.IndexOf(' ') + 1).Trim());
                    break;
                default:
                    Console.WriteLine(Usage);
                    break;
            }
        }

        /// <summary>
        /// The Nth (from 1) of these views, as the command names it.
        /// </summary>
        static VisualElement Nth(IEnumerable<VisualElement> views, string[] w, string kind)
        {
            var list = views.ToList();
            int n = int.Parse(w[1]);
            if (n < 1 || n > list.Count)
                throw new ArgumentException("no " + kind + " " + n + " on the screen");
            return list[n - 1];
        }

        /// <summary>
        /// The command's text after its number.
        /// </summary>
        static string Rest(string line)
        {
            string rest = line.Substring(line.IndexOf(' ') + 1).Trim();
            return rest.IndexOf(' ') < 0 ? "" : rest.Substring(rest.IndexOf(' ') + 1);
        }

        static Page Root => Application.Current.Windows[0].Page;

        /// <summary>
        /// The views on the screen, in drawing order: every view whose ancestors are all visible.
        /// </summary>
        static List<VisualElement> Visible()
        {
            var list = new List<VisualElement>();
            Walk(Root, list);
            return list;
        }

        static void Walk(Element e, List<VisualElement> list)
        {
            if (e is VisualElement v)
            {
                if (!v.IsVisible)
                    return;
                list.Add(v);
            }
            foreach (var child in ((IVisualTreeElement)e).GetVisualChildren())
                Walk((Element)child, list);
        }

        static Point Origin(VisualElement v)
        {
            double x = 0, y = 0;
            for (Element e = v; e is VisualElement ve; e = e.Parent)
            {
                x += ve.X;
                y += ve.Y;
            }
            return new Point(x, y);
        }

        static string ImageName(Image image) => (image.Source as FileImageSource)?.File ?? (image.Source as UriImageSource)?.Uri?.ToString();

        static string Text(VisualElement v)
        {
            switch (v)
            {
                case Button b: return b.Text;
                case Label l: return l.Text;
                case InputView input: return input.Text;
                case Image i: return ImageName(i);
                case Picker p: return p.SelectedItem?.ToString();
                case CheckBox c: return c.IsChecked ? "[x]" : "[ ]";
                default: return null;
            }
        }

        static void Press(string text)
        {
            // the view drawn last is on top
            foreach (var v in Enumerable.Reverse(Visible()))
            {
                if (!string.Equals(Text(v), text, StringComparison.OrdinalIgnoreCase))
                    continue;
                switch (v)
                {
                    case Button b:
                        ((IButtonController)b).SendClicked();
                        return;
                    case MR.Gestures.Image i:
                        i.RaiseTapped();
                        return;
                    case MR.Gestures.Label l:
                        l.RaiseTapped();
                        return;
                    case CheckBox c:
                        c.IsChecked = !c.IsChecked;
                        return;
                }
            }
            throw new ArgumentException("nothing to press named " + text);
        }

        static void Touch(float x1, float y1, float x2, float y2)
        {
            // the topmost canvas that takes touches gets them, in its own coordinates
            var canvas = Enumerable.Reverse(Visible()).OfType<SKCanvasView>().FirstOrDefault(c => c.EnableTouchEvents);
            if (canvas == null)
                throw new InvalidOperationException("no canvas takes touches");
            var origin = Origin(canvas);
            var controller = (ISKCanvasViewController)canvas;
            // Five evenly spaced Moved events stand in for a drag, whereas Android reports a move
            // for each sample the screen takes, at uneven steps and times.
            const int steps = 5;
            controller.OnTouch(new SKTouchEventArgs(1, SKTouchAction.Pressed, new SKPoint(x1 - (float)origin.X, y1 - (float)origin.Y), true));
            if (x1 != x2 || y1 != y2)
            {
                for (int i = 1; i <= steps; i++)
                {
                    float x = x1 + (x2 - x1) * i / steps, y = y1 + (y2 - y1) * i / steps;
                    controller.OnTouch(new SKTouchEventArgs(1, SKTouchAction.Moved, new SKPoint(x - (float)origin.X, y - (float)origin.Y), true));
                }
            }
            controller.OnTouch(new SKTouchEventArgs(1, SKTouchAction.Released, new SKPoint(x2 - (float)origin.X, y2 - (float)origin.Y), false));
        }

        static void Screen()
        {
            int entry = 0, picker = 0;
            foreach (var v in Visible())
            {
                string text = Text(v);
                if (v is Entry || v is Editor)
                    Console.WriteLine("[entry " + (++entry) + "] " + ((v as Entry)?.IsPassword == true ? new string('*', (text ?? "").Length) : text));
                else if (v is Picker p)
                    Console.WriteLine("[picker " + (++picker) + "] " + text + " {" + string.Join(" | ", p.Items) + "}");
                else if (!string.IsNullOrEmpty(text))
                    Console.WriteLine("[" + v.GetType().Name.ToLowerInvariant() + "] " + text);
            }
        }

        /// <summary>
        /// Writes the canvases, each painted where it lies on the screen, as one PNG.
        /// </summary>
        static void Png(string file)
        {
            var info = new SKImageInfo((int)s_width, (int)s_height);
            using (var screen = SKSurface.Create(info))
            {
                screen.Canvas.Clear(SKColors.White);
                // Only SkiaSharp canvases are painted into the image; labels, buttons, entries and
                // other views leave the white background, unlike a screenshot of a real screen.
                foreach (var canvas in Visible().OfType<SKCanvasView>())
                {
                    var size = new SKImageInfo((int)canvas.Width, (int)canvas.Height);
                    if (size.Width <= 0 || size.Height <= 0)
                        continue;
                    using (var surface = SKSurface.Create(size))
                    {
                        ((ISKCanvasViewController)canvas).OnPaintSurface(new SKPaintSurfaceEventArgs(surface, size));
                        var origin = Origin(canvas);
                        using (var image = surface.Snapshot())
                            screen.Canvas.DrawImage(image, (float)origin.X, (float)origin.Y);
                    }
                }
                using (var data = screen.Snapshot().Encode(SKEncodedImageFormat.Png, 100))
                using (var stream = File.Create(file))
                    data.SaveTo(stream);
            }
            Console.WriteLine("wrote " + file);
        }
    }
}
