using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using HarmonyLib;
using ViewerControl.Core;
using ViewerControl.Desktop;
using ViewerControl.Dusklight;
using Xunit;

namespace ViewerControl.Tests
{
    /// <summary>Tests that write the app's web-viewer.json or data beside the test assembly run one at a time.</summary>
    [CollectionDefinition("web-viewer.json", DisableParallelization = true)]
    public class WebViewerFile { }

    /// <summary>
    /// The web service's stand-in (stubs/WebService) started on a free port, with the app's
    /// web-viewer.json beside the test assembly pointing at it (removed again on Dispose).
    /// </summary>
    internal sealed class WebServiceStandIn : IDisposable
    {
        public readonly string Url;
        public readonly string Config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web-viewer.json");
        private readonly Process service;

        public WebServiceStandIn(string streamerId, string extraArguments = "")
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            service = Process.Start(new ProcessStartInfo("dotnet", "\"" + ServiceDll() + "\" --port " + port + " " + extraArguments) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true });
            Stopwatch started = Stopwatch.StartNew(); Task<string> line;
            do line = service.StandardOutput.ReadLineAsync();
            while (line.Wait(Math.Max(0, 30000 - (int)started.ElapsedMilliseconds)) && line.Result != null && !line.Result.StartsWith("Listening"));
            if (!line.IsCompleted || line.Result == null) { Dispose(); Assert.Fail("The web service stand-in did not start."); }
            Url = "http://127.0.0.1:" + port + "/";
            File.WriteAllText(Config, "{\"serviceUrl\":\"" + Url + "\",\"streamerId\":\"" + streamerId +
                "\",\"streamerKey\":\"test-key-0123456789abcdefghijklmnopqrstuv\",\"streamerName\":\"Dusk Tester\"}");
        }

        public void Dispose()
        {
            try { service.Kill(); service.WaitForExit(5000); } catch (InvalidOperationException) { }
            service.Dispose();
            File.Delete(Config);
        }

        /// <summary>The stand-in built with the solution, in the test assembly's configuration.</summary>
        private static string ServiceDll()
        {
            var bin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            var dir = bin;
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "ViewerControl.slnx"))) dir = dir.Parent;
            Assert.NotNull(dir);
            string dll = Path.Combine(dir.FullName, "stubs", "WebService", "bin", bin.Parent.Name, "net10.0", "WebService.dll");
            Assert.True(File.Exists(dll), "Build the solution first: " + dll);
            return dll;
        }
    }

    /// <summary>
    /// The file the streamer picks. Mono's file dialogs list folders on worker threads that can
    /// outlive the dialog and end the process, so a test answers the app's next file dialog
    /// itself: it returns OK with the path given, as if typed and confirmed, without opening.
    /// </summary>
    internal static class FileDialogs
    {
        private static string next;

        static FileDialogs()
        {
            new Harmony("ViewerControl.Tests.FileDialogs").Patch(typeof(CommonDialog).GetMethod("ShowDialog", new[] { typeof(IWin32Window) }),
                new HarmonyMethod(typeof(FileDialogs).GetMethod("Answer", BindingFlags.Static | BindingFlags.NonPublic)));
        }

        /// <summary>The next file dialog the app shows picks path.</summary>
        public static void Choose(string path) { next = path; }

        private static bool Answer(CommonDialog __instance, ref DialogResult __result)
        {
            FileDialog dialog = __instance as FileDialog;
            if (dialog == null) return true;
            __result = next == null ? DialogResult.Cancel : DialogResult.OK;
            if (next != null) dialog.FileName = next;
            next = null;
            return false;
        }
    }

    /// <summary>Polls a condition every 10 ms until it holds, failing the test after the time given.</summary>
    internal static class Poll
    {
        public static void Until(Func<bool> condition, int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < milliseconds, "Timed out waiting.");
                Thread.Sleep(10);
            }
        }
    }

    /// <summary>
    /// MainWindow as the program builds it, shown on an STA thread of its own, behind the gates:
    /// the test hands the stand-in connector to the core and grants the access lease itself. The
    /// app keeps its data beside the exe, so each window starts with no data or logs folder.
    /// </summary>
    internal static class MainWindowHarness
    {
        public const BindingFlags Members = BindingFlags.Instance | BindingFlags.NonPublic;

        public static object Field(object target, string name) { return target.GetType().GetField(name, Members).GetValue(target); }

        public static void SetField(object target, string name, object value) { target.GetType().GetField(name, Members).SetValue(target, value); }

        public static object Call(object target, string name, params object[] args)
        {
            return target.GetType().GetMethod(name, Members, null, args.Select(a => a.GetType()).ToArray(), null).Invoke(target, args);
        }

        public static T Find<T>(Control root, Func<T, bool> match) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                T found = child as T;
                if (found != null && match(found)) return found;
                found = Find(child, match);
                if (found != null) return found;
            }
            return null;
        }

        public static T Named<T>(Control root, string name) where T : Control { return Find<T>(root, c => c.AccessibleName == name); }

        public static T Titled<T>(Control root, string text) where T : Control { return Find<T>(root, c => c.Text == text); }

        /// <summary>Pumps the window's messages until the condition holds.</summary>
        public static void WaitFor(Func<bool> condition)
        {
            Poll.Until(() => { if (condition()) return true; Application.DoEvents(); return false; }, 15000);
        }

        /// <summary>
        /// Offers the stand-in connector in the game list and selects it, as DiscoverConnectors
        /// does once the signed release admits the plug-in; the selection loads its catalogue and
        /// hands a new connector to the core. The dashboard is then shown.
        /// </summary>
        public static void SelectGame(MainWindow window)
        {
            ComboBox games = (ComboBox)Field(window, "games");
            using (DusklightConnector probe = new DusklightConnector())
                games.Items.Add(new ConnectorEntry { Type = typeof(DusklightConnector), Descriptor = probe.Descriptor });
            games.SelectedIndex = games.Items.Count - 1;
            Call(window, "ShowPage", "dashboard");
            Application.DoEvents();
        }

        /// <summary>
        /// Clicks, and answers the modal dialogs the click opens, in order, as a user would (a
        /// modal dialog runs its own message loop, in which this timer still ticks); a dialog
        /// beyond the answers given fails the test.
        /// </summary>
        public static void Answering(Action click, params Action<Form>[] answers)
        {
            int next = 0;
            Exception failure = null;
            var answered = new HashSet<Form>();
            using (var timer = new System.Windows.Forms.Timer { Interval = 20 })
            {
                timer.Tick += delegate {
                    Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible && !answered.Contains(f));
                    if (dialog == null) return;
                    answered.Add(dialog);
                    try
                    {
                        if (next >= answers.Length) throw new InvalidOperationException("Unexpected dialog: " + dialog.Text);
                        answers[next++](dialog);
                    }
                    catch (Exception e) { failure = failure ?? e; dialog.DialogResult = DialogResult.Cancel; }
                };
                timer.Start();
                click();
            }
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
            Assert.Equal(answers.Length, next);
        }

        public static Action<Form> Press(string button) { return dialog => Titled<Button>(dialog, button).PerformClick(); }

        /// <summary>
        /// Builds and shows MainWindow behind the gates and runs body on its thread. keepData
        /// starts it with the data an earlier window left, as the app's next start; beforeShow
        /// runs on the built window just before it shows.
        /// </summary>
        public static void OnWindow(Action<MainWindow> body, DusklightConnector game = null, bool keepData = false, Action<MainWindow> beforeShow = null)
        {
            foreach (string folder in keepData ? new string[0] : new[] { "data", "logs" })
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder);
                if (Directory.Exists(path)) Directory.Delete(path, true);
            }
            Exception failure = null;
            Thread thread = new Thread(() =>
            {
                try
                {
                    using (MainWindow window = new MainWindow())
                    {
                        EffectController core = (EffectController)Field(window, "core");
                        core.SelectConnector(game ?? new DusklightConnector { StepMs = 20 }, false);
                        core.ApplyOnlineAccess(true, 30, null);
                        if (beforeShow != null) beforeShow(window);
                        window.Show();
                        Application.DoEvents();
                        body(window);
                        window.Close();
                    }
                }
                catch (Exception e) { failure = e; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(60000), "The window did not finish.");
            if (failure != null) throw new Exception("On the window's thread: " + failure.Message, failure);
        }
    }
}
