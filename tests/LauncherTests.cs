/*
 * Drives the launcher's real window headlessly against the in-process ContentServer, which the
 * static constructor starts once on a free port and every test reaches through
 * WebRequest.DefaultWebProxy. Before each test, the instance constructor empties the shared
 * working folder, clears the core's cached saved data and resets the server's settings, so each
 * test sees only what it sets itself. Tests build MainWindow, use Until to run the UI dispatcher
 * until download flags or view-model properties settle, then check messages, colours and the files
 * that appear in the working folder. The last tests cover the credits list, Dialog's hold on its
 * owner and unreadable saved data.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using CrossLauncher;
using MeditationsLauncherCore;
using Stubs;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Tests.LauncherTests))]

namespace Tests
{
    // Each test starts the real window, which runs the core against the stand-in content server.
    // The core is static and fixes data.sav's path on first use: one working folder for the run,
    // emptied before each test.
    public class LauncherTests
    {
        /// <summary>
        /// Port 0 lets the listener take any free port; Start then writes the bound port back into
        /// Port, which the instance constructor reads for the proxy address.
        /// </summary>
        static readonly ContentServer Server = new ContentServer { Port = 0 };
        /// <summary>
        /// Made once per run and set as the current directory, so relative names such as dec.dat
        /// and data.sav in the tests all resolve inside it.
        /// </summary>
        static readonly string WorkDir = Directory.CreateTempSubdirectory("launcher-tests").FullName;
        const string Red = "#ffe1303f";
        const string Description = "Today's game is a short walk through a quiet garden. Follow the path, listen to the water and\nstop wherever you like.\n";

        /// <summary>
        /// The AvaloniaTestApplication attribute names this class, so xUnit gets the app from here,
        /// running App on the headless platform where windows can be built, laid out and clicked
        /// without a screen.
        /// </summary>
        public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

        static LauncherTests()
        {
            // Started once for the whole run; tests never restart it and only change its public
            // settings.
            Server.Start();
            Directory.SetCurrentDirectory(WorkDir);
            string stubsBin = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/bin"));
            // Four levels up from the test output folder; prepending with ':' makes programs
            // started by name be looked up in stubs/bin before anywhere else.
            Environment.SetEnvironmentVariable("PATH", stubsBin + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        public LauncherTests()
        {
            // xUnit makes a new instance for every test, so this runs before each one; the folder
            // itself is kept because it is the current directory.
            foreach (string file in Directory.GetFiles(WorkDir)) File.Delete(file);
            foreach (string dir in Directory.GetDirectories(WorkDir)) Directory.Delete(dir, true);
            // A new process starts with no saved data in memory.
            typeof(PersistentDataHelper).GetField("DataInternal", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Server.Date = new DateTime(2026, 12, 1); // the only day of December with no next-month download
            Server.Version = "1.0";
            Server.Fallback = false;
            Server.Answer = null;
            // Set again each time because the error test points the proxy at a dead port.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + Server.Port);
        }

        // Downloads end on the UI thread: pump it until done, unless the test holds them back.
        static void Until(Func<bool> done, bool pump = true)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                // The 30-second bound turns a hang into a failed assertion reading "timed out"
                // instead of a stuck run.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
                // RunJobs runs queued dispatcher work on this thread; with pump false only the
                // sleep runs and UI callbacks stay queued.
                if (pump) Dispatcher.UIThread.RunJobs();
                Thread.Sleep(10);
            }
        }

        static MainWindow StartAndWaitForContent()
        {
            MainWindow window = new MainWindow();
            // LaunchVisibility turning true is taken as the sign that today's content is in place.
            Until(() => window.Model.LaunchVisibility);
            return window;
        }

        /// <summary>
        /// Single throws unless exactly one button reads PLAY, so a renamed or duplicated button
        /// fails here.
        /// </summary>
        static Button Play(MainWindow window) => window.GetLogicalDescendants().OfType<Button>().Single(b => (string)b.Content == "PLAY");

        [AvaloniaFact]
        public void TodaysContentIsDownloadedShownAndKept()
        {
            // A mid-month date, so the next month's data is downloaded as well; the next line
            // waits for that to end.
            Server.Date = new DateTime(2026, 12, 13);
            MainWindow window = StartAndWaitForContent();
            Until(() => !Launcher.IsCurrentlyDownloadingNextMonthData);

            Assert.Equal("SUNDAY\nDECEMBER 13", window.Model.Date);
            // Compared with the machine's own date, not Server.Date: the launcher asks by its
            // clock while the server answers for its set day.
            Assert.Equal("?d=" + DateTime.Today.ToString("dd-MM-yyyy"), Server.Query); // today's answer is asked for
            Assert.Equal(Description, window.Model.Description);
            Assert.Equal(new[] { "Game by A. Maker", "Music by B. Sound", "Thank you for playing", "Write to us" }, window.Model.Creditz.Select(item => ((TextBlock)item.Content).Text));
            Assert.Equal(100, window.Model.Progress);
            Assert.False(window.Model.ProgressVisibility);
            Assert.True(File.Exists("dec.dat") && File.Exists("data.sav"));

            // A stale month file is planted before the second start, which is expected to remove
            // it without downloading anything.
            File.WriteAllText("nov.dat", "last month");
            window = new MainWindow();
            Assert.True(window.Model.LaunchVisibility); // shown at once: nothing downloaded
            Assert.False(Launcher.IsCurrentlyDownloadingNextMonthData);
            Assert.False(File.Exists("nov.dat"));
        }

        [AvaloniaFact]
        public void ServerAnswersThatStopTheStartShowTheirErrors()
        {
            void Expect(string message)
            {
                MainWindow window = new MainWindow();
                Assert.Equal(message, window.Model.Message);
                Assert.Equal(Red, window.Model.MessageColor.ToString());
                Assert.False(window.Model.LaunchVisibility);
            }

            // Nothing is taken to listen on loopback port 1, so the launcher's first request fails
            // to connect.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:1");
            Expect("ERROR: Connection to the server failed");
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + Server.Port);
            // Three fields with no password, then an archive name holding a folder: both are
            // expected to give the same internal-error message.
            Server.Answer = "[1.0, 01-12-2026, 01-12-2026.zip]";
            Expect("ERROR: Server internal error");
            Server.Answer = "[1.0, 01-12-2026, data/01-12-2026.zip, meditations]";
            Expect("ERROR: Server internal error");
            Server.Answer = null;
            // A version above the launcher's own triggers the outdated message.
            Server.Version = "2.0";
            Expect("ERROR: Your launcher is outdated, please download the new version from http://launcher.example/");
        }

        [AvaloniaFact]
        public void BrokenMonthDataIsDownloadedAgain()
        {
            // Saved data claims December is held while dec.dat is not a zip, so reading it fails
            // and the launcher downloads it again.
            PersistentDataHelper.Data.CurrentMonth = "dec";
            PersistentDataHelper.Save();
            File.WriteAllText("dec.dat", "not a zip");

            MainWindow window = new MainWindow();
            Assert.Equal("Error getting game data. Starting over.\n(if the download starts over and over, try again later)", window.Model.Message);
            Assert.Equal(Red, window.Model.MessageColor.ToString());

            Until(() => window.Model.LaunchVisibility);
            Assert.Equal(Description, window.Model.Description);
        }

        [AvaloniaFact]
        public void NextMonthDownloadCutOffIsDoneAgain()
        {
            Server.Date = new DateTime(2026, 12, 13);
            // A forced next-month update with a truncated jan.dat; the checks below expect a fresh
            // file and the flag saved back as false.
            PersistentDataHelper.Data.ForceUpdateNextMonth = true;
            PersistentDataHelper.Save();
            File.WriteAllText("jan.dat", "cut off");

            MainWindow window = new MainWindow();
            var messages = new System.Collections.Generic.List<string>();
            // Attached after the constructor, so only messages raised later are caught: the
            // download notice, then the cleared message.
            window.Model.PropertyChanged += (sender, e) => { if (e.PropertyName == "Message") messages.Add(window.Model.Message); };
            Until(() => window.Model.LaunchVisibility && !Launcher.IsCurrentlyDownloadingNextMonthData);

            Assert.Equal(new[] { "Downloading data for the next month. You can play the game, but please do not turn off the Launcher.", "" }, messages);
            Assert.False(window.Model.ProgressVisibility);
            Assert.NotEqual("cut off", File.ReadAllText("jan.dat"));
            Assert.Contains("<ForceUpdateNextMonth>false</ForceUpdateNextMonth>", File.ReadAllText("data.sav"));
        }

        [AvaloniaFact]
        public void FallbackArchiveIsDownloadedOnceAndShown()
        {
            // With Fallback the answer carries two fallback URLs, and the server serves any
            // /fallback/<dd-MM-yyyy>.zip as the day's archive.
            Server.Fallback = true;
            MainWindow window = StartAndWaitForContent();
            Assert.True(File.Exists("01-12-2026.zip"));
            Assert.Equal(Description, window.Model.Description);

            window = new MainWindow();
            Assert.True(window.Model.LaunchVisibility); // shown at once from the archive kept
            Assert.Equal(Description, window.Model.Description);

            // A broken archive kept, then a failed download: each shows its error and leaves no file.
            File.WriteAllText("01-12-2026.zip", "not a zip");
            window = new MainWindow();
            Assert.Equal("Error getting game data. Please restart the launcher.", window.Model.Message);
            Assert.False(File.Exists("01-12-2026.zip"));
            // Both fallback URLs name a path the server answers with 404.
            Server.Answer = "[1.0, 01-12-2026, 01-12-2026.zip, meditations, http://data.launcher.example/missing.zip, http://data.launcher.example/missing.zip]";
            window = new MainWindow();
            // The failed download reports asynchronously, so the test waits for the red colour
            // before reading the message.
            Until(() => window.Model.MessageColor.ToString() == Red);
            Assert.Equal("ERROR: Connection to the server failed", window.Model.Message);
            Assert.False(File.Exists("01-12-2026.zip"));
        }

        [AvaloniaFact]
        public void PlayOpensTheBundleElseTheWebBuild()
        {
            // The window stays open only while next month's data downloads; closing ends the process.
            Server.Date = new DateTime(2026, 12, 13);
            StartAndWaitForContent();
            Until(() => !Launcher.IsCurrentlyDownloadingNextMonthData);
            // The first start downloaded everything; deleting jan.dat makes the next start
            // download next month again, keeping the window busy.
            File.Delete("jan.dat");
            MainWindow window = new MainWindow();
            Assert.True(Launcher.IsCurrentlyDownloadingNextMonthData);

            Play(window).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Not pumping keeps the UI thread still while only the game's start file is awaited.
            Until(() => File.Exists("game-started.txt"), pump: false);

            // With the unpacked bundle gone, the second PLAY falls back to opening the web build's
            // link for Server.Date.
            Directory.Delete("tmp/Game.app", true);
            Play(window).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Until(() => File.Exists("opened-links.txt") && File.ReadAllText("opened-links.txt").EndsWith("\n"));
            Assert.Equal("http://data.launcher-content.example/data/web/13-12-2026/Game.app\n", File.ReadAllText("opened-links.txt"));

            // Waits for the next-month download to finish so it cannot run into the next test's
            // folder cleanup.
            Until(() => !Launcher.IsCurrentlyDownloadingNextMonthData);
        }

        [AvaloniaFact]
        public void CreditsOpenWebLinksOnly()
        {
            MainWindow window = StartAndWaitForContent();
            // Showing and laying out the window gives the items bounds, which TranslatePoint
            // needs.
            window.Show();
            window.UpdateLayout();
            void Click(string title)
            {
                ListBoxItem item = window.Model.Creditz.Single(i => ((TextBlock)i.Content).Text == title);
                // A point 5 pixels in from the item's right edge and top, turned into window
                // coordinates for the mouse events.
                Point point = item.TranslatePoint(new Point(item.Bounds.Width - 5, 5), window).Value;
                window.MouseDown(point, MouseButton.Left);
                window.MouseUp(point, MouseButton.Left);
            }

            Click("Write to us");
            Click("Game by A. Maker");
            Until(() => File.Exists("opened-links.txt") && File.ReadAllText("opened-links.txt").EndsWith("\n"));
            // The file holds only the maker's link, so clicking Write to us added no line.
            Assert.Equal("https://maker.example/\n", File.ReadAllText("opened-links.txt"));
        }

        [AvaloniaFact]
        public void DialogHoldsItsOwnerUntilItCloses()
        {
            Window owner = new Window();
            owner.Show();

            // A shown Dialog disables its owner; pressing its single button must enable it again.
            new Dialog(owner, "Title", "Info").Show();
            Assert.False(owner.IsEnabled);
            Window modal = owner.OwnedWindows.Single();
            modal.GetLogicalDescendants().OfType<Button>().Single().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.True(owner.IsEnabled);

            new Dialog(owner, "Title", "Info").Show();
            Assert.False(owner.IsEnabled);
            owner.OwnedWindows.Single().Close(); // as the title bar's close button does
            Assert.True(owner.IsEnabled);
        }

        [AvaloniaFact]
        public void UnreadableSavedDataKeepsTheDefaults()
        {
            // Not XML, so reading the saved data fails; the launcher is expected to keep its
            // defaults and still load today's content.
            File.WriteAllText("data.sav", "not xml");
            MainWindow window = StartAndWaitForContent();
            Assert.Equal(Description, window.Model.Description);
        }
    }
}
