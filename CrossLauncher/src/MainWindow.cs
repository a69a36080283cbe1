/*
 * Hosts the launcher window: it binds the view model, hands its update handlers to the Launcher
 * and then starts it. The Launcher reports progress, messages, colors and visibility through those
 * handlers, which write into the view model that the XAML binds to. When the game data event
 * fires, ReadGameData loads the description, the credits list and the executable path from files.
 * LaunchGame later uses that path, choosing per platform how to start the game. Closing the window
 * notifies the Launcher and then ends the process.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using CrossLauncher.ViewModels;
using MeditationsLauncherCore;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;

namespace CrossLauncher
{
    public class MainWindow : Window
    {
        /// <summary>
        /// Maps each clickable credit item to its link. It is created on the first ReadGameData
        /// call and read by CreditsButtonClick.
        /// </summary>
        private Dictionary<ListBoxItem, string> ButtonDataDictionary;
        public MainWindowViewModel Model = new MainWindowViewModel();
        /// <summary>
        /// Relative path of the game executable or bundle, set in ReadGameData and joined to
        /// TempDirPath in LaunchGame; it stays empty until then.
        /// </summary>
        private string Executable = "";
        public MainWindow()
        {
            // On Windows the working directory becomes a subfolder of the roaming app data folder,
            // created if missing, so relative file paths used later resolve inside it.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                string appDataDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string dir = appDataDir + System.IO.Path.DirectorySeparatorChar + "Meditations";

                if (!System.IO.Directory.Exists(dir))
                {
                    System.IO.Directory.CreateDirectory(dir);
                }
                System.IO.Directory.SetCurrentDirectory(dir);
            }

            this.InitializeComponent();


            DataContext = Model;

            Width = 1280;
            Height = 800;

            // Unix platforms get left alignment and every other platform gets right alignment.
            Model.PlatformSpecificAlignment = Environment.OSVersion.Platform == PlatformID.Unix ? HorizontalAlignment.Left : HorizontalAlignment.Right;

            // The handlers are given to the Launcher before Run is called, so they are in place
            // when it starts.
            MeditationsLauncherCore.Launcher.RegisterCallbacks(
                new System.Net.DownloadProgressChangedEventHandler(DownloadProgressChanged),
                new AsyncCompletedEventHandler(DownloadFileCompleted),
                new EventHandler(ReadGameData),
                new EventHandler<Launcher.VisibilityEventArgs>(UpdateProgressVisibility),
                new EventHandler<Launcher.VisibilityEventArgs>(UpdateLaunchVisibility),
                new EventHandler<Launcher.TextEventArgs>(UpdateMessage),
                new EventHandler<Launcher.TextEventArgs>(UpdateProgress),
                new EventHandler<Launcher.TextEventArgs>(UpdateSpeed),
                new EventHandler<Launcher.TextEventArgs>(UpdateTheDate),
                new EventHandler<Launcher.ColorEventArgs>(UpdateMessageColor)
                );
            // Pressing the pointer on any part of the window that doesn't handle the press starts
            // a window move drag.
            this.PointerPressed += OnWindowDrag;
            MeditationsLauncherCore.Launcher.Run();
        }

        private void OnWindowDrag(object sender, PointerPressedEventArgs e)
        {
            BeginMoveDrag(e);
        }

        /// <summary>
        /// Notifies the Launcher first, lets the base close logic run, then ends the whole process
        /// with exit code 0, so anything still running stops with it.
        /// </summary>
        protected override void OnClosing(WindowClosingEventArgs e)
        {
            MeditationsLauncherCore.Launcher.OnClose();
            base.OnClosing(e);
            Environment.Exit(0);
        }

        /// <summary>
        /// The visibility, text and color handlers each copy one value from the event into the view
        /// model, whose change notifications update the bound controls.
        /// </summary>
        private void UpdateProgressVisibility(object sender, Launcher.VisibilityEventArgs e)
        {
            Model.ProgressVisibility = e.Visibility;
        }

        private void UpdateLaunchVisibility(object sender, Launcher.VisibilityEventArgs e)
        {
            Model.LaunchVisibility = e.Visibility;
        }

        private void UpdateMessage(object sender, Launcher.TextEventArgs e)
        {
            Model.Message = e.Text;
        }

        private void UpdateProgress(object sender, Launcher.TextEventArgs e)
        {
            Model.BytesGot = e.Text;
        }

        private void UpdateSpeed(object sender, Launcher.TextEventArgs e)
        {
            Model.InstantaneousSpeed = e.Text;
        }

        private void UpdateTheDate(object sender, Launcher.TextEventArgs e)
        {
            Model.Date = e.Text;
        }

        /// <summary>
        /// Parse takes a color string such as a hex value or a color name, and a string it can't
        /// read throws.
        /// </summary>
        private void UpdateMessageColor(object sender, Launcher.ColorEventArgs e)
        {
            Model.MessageColor = SolidColorBrush.Parse(e.Color);
        }

        /// <summary>
        /// Reads the three files named by the Launcher in turn. A missing file throws from the
        /// StreamReader, and then the visibility switch at the end is never reached.
        /// </summary>
        private void ReadGameData(object sender, EventArgs e)
        {
            if(ButtonDataDictionary == null) {
                ButtonDataDictionary = new Dictionary<ListBoxItem, string>();
            }

            // The whole description file becomes the description text, replacing the default
            // message.
            using (System.IO.StreamReader inFile = new System.IO.StreamReader(MeditationsLauncherCore.Launcher.DescriptionFileName))
            {
                Model.Description = inFile.ReadToEnd();
            }

            // Each credits line is split on ###, dropping empty pieces. For example, Music###link
            // gives two pieces: Music is shown as blue clickable text, and link is stored for that
            // item.
            using (System.IO.StreamReader inFile = new System.IO.StreamReader(MeditationsLauncherCore.Launcher.CreditsFileName))
            {
                Model.Creditz.Clear();
                while (!inFile.EndOfStream)
                {
                    string[] str = inFile.ReadLine().Split(new string[] {"###"}, StringSplitOptions.RemoveEmptyEntries);
                    // Only lines with exactly two pieces become clickable; one or three or more
                    // pieces show just the first piece as text. An empty line gives no pieces and
                    // adds no item.
                    if(str.Length == 2) {
                        TextBlock textBlock = new TextBlock();
                        textBlock.Text = str[0];
                        textBlock.Foreground = SolidColorBrush.Parse("#FF3E64C9");
                        textBlock.TextAlignment = TextAlignment.Right;

                        ListBoxItem listBoxItem = new ListBoxItem();
                        // The final argument true makes the handler run even if the press was
                        // already marked handled on its way up.
                        listBoxItem.AddHandler(PointerPressedEvent, CreditsButtonClick, RoutingStrategies.Bubble, true);
                        listBoxItem.Content = textBlock;
                        listBoxItem.Cursor = new Cursor(StandardCursorType.Hand);

                        Model.Creditz.Add(listBoxItem);
                        // Keyed by item, so a repeated title keeps each item's own link.
                        ButtonDataDictionary[listBoxItem] = str[1];
                    } else if(str.Length > 0) {
                        TextBlock textBlock = new TextBlock();
                        textBlock.Text = str[0];
                        textBlock.TextAlignment = TextAlignment.Right;
                        Model.Creditz.Add(new ListBoxItem() { Content = textBlock });
                    }
                }
            }

            using (System.IO.StreamReader inFile = new System.IO.StreamReader(MeditationsLauncherCore.Launcher.ExecutableFileName))
            {
                // The first line is used on every platform except osx, which reads the second line
                // and uses it instead.
                Executable = inFile.ReadLine();

                if (MeditationsLauncherCore.Launcher.Platform == "osx")
                {
                    Executable = inFile.ReadLine();
                }

                // File.Exists resolves against the working directory. When no such file exists,
                // backslashes become forward slashes, so Game\Bin becomes Game/Bin, the form the
                // osx and web branches use. When the file exists, both kinds of separator become
                // the local one.
                if(!System.IO.File.Exists(Executable)) {
                    Executable = Executable.Replace("\\", "/");
                } else {
                    Executable = Executable.Replace("\\", System.IO.Path.DirectorySeparatorChar.ToString());
                    Executable = Executable.Replace("/", System.IO.Path.DirectorySeparatorChar.ToString());
                }
            }

            // Hides the progress view and shows the launch button once all three files are read.
            Model.ProgressVisibility = false;
            Model.LaunchVisibility = true;
        }

        /// <summary>
        /// Picks how to start the game from the Launcher's platform: a Windows file is run directly
        /// and an osx bundle directory is opened. Anything else, including a missing file or
        /// bundle, opens a web address in the default browser, built from FileName up to its first
        /// dot plus Executable; for example, FileName pack.zip contributes pack.
        /// </summary>
        private void LaunchGame(object sender, RoutedEventArgs e)
        {
            // These paths are built by plain concatenation, so no separator is added between
            // TempDirPath and Executable.
            if (MeditationsLauncherCore.Launcher.Platform == "win" && System.IO.File.Exists(MeditationsLauncherCore.Launcher.TempDirPath + Executable))
            {
                System.Diagnostics.Process.Start(MeditationsLauncherCore.Launcher.TempDirPath + Executable);
            }
            else if (MeditationsLauncherCore.Launcher.Platform == "osx" && System.IO.Directory.Exists(MeditationsLauncherCore.Launcher.TempDirPath + Executable))
            {
                string execDir = MeditationsLauncherCore.Launcher.TempDirPath + Executable + "/Contents/MacOS";
                if (System.IO.Directory.Exists(execDir)) {
                    // Makes everything under Contents/MacOS executable and waits for chmod to
                    // finish before open runs. Each single quote in the path becomes '\'' to
                    // close, escape and reopen the shell quote, so it's becomes 'it'\''s'.
                    Shell.Execute("chmod -R +x '" + execDir.Replace("'", "'\\''") + "'").WaitForExit();
                }

                var execPath = System.IO.Path.Combine(MeditationsLauncherCore.Launcher.TempDirPath, Executable);
                Shell.Execute("open '" + execPath.Replace("'", "'\\''") + "'");

                Console.WriteLine("open \"" + execPath + "\"");
                Console.WriteLine("chmod -R +x \"" + execDir + "\"");
            }
            else
            {
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo {
                        UseShellExecute = true,
                        FileName = "http://data.launcher-content.example/data/web/" + MeditationsLauncherCore.Launcher.FileName.Split('.')[0] + "/" + Executable,
                    });
            }

            // The window stays open while the Launcher is still downloading next month's data.
            // Otherwise it closes, which ends the process through OnClosing.
            if (!MeditationsLauncherCore.Launcher.IsCurrentlyDownloadingNextMonthData)
            {
                Close();
            }
        }

        private void CloseLauncher(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The sender is the ListBoxItem the handler was attached to. Items with no entry, or whose
        /// link isn't an absolute http or https address, do nothing; the rest open with the shell's
        /// default handler.
        /// </summary>
        private void CreditsButtonClick(object sender, RoutedEventArgs e)
        {
            ListBoxItem tag = (ListBoxItem)sender;
            if (!ButtonDataDictionary.ContainsKey(tag)) return;
            if (!IsWebLink(ButtonDataDictionary[tag])) return;
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo {
                    UseShellExecute = true,
                    FileName = ButtonDataDictionary[tag],
                });
        }

        /// <summary>
        /// Returns true only for absolute URIs with the http or https scheme. Relative paths, file
        /// URIs and text that doesn't parse all give false.
        /// </summary>
        private static bool IsWebLink(string link)
        {
            return Uri.TryCreate(link, UriKind.Absolute, out Uri uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Produces a percentage from 0 to 100; for example, 50 of 200 bytes gives 25.0.
        /// </summary>
        private void DownloadProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            // TotalBytesToReceive is -1 when the size is unknown: the bar then stays at 0.
            Model.Progress = e.TotalBytesToReceive > 0 ? e.BytesReceived * 100.0 / e.TotalBytesToReceive : 0;
        }

        /// <summary>
        /// The completion event changes nothing here; the launch view is switched on in
        /// ReadGameData.
        /// </summary>
        private void DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
