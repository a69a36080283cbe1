/*
 * Holds the state the main window binds to, from display texts and download figures to visibility
 * flags, colors and the credits list. Each setter goes through RaiseAndSetIfChanged, which stores
 * the value and raises a change notification only when it differs, so the bound controls refresh.
 * The initial values are what shows before the Launcher first reports.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ReactiveUI;

namespace CrossLauncher.ViewModels
{
    public class MainWindowViewModel : ReactiveObject
    {
        /// <summary>
        /// Shown until ReadGameData replaces it with the contents of the description file.
        /// </summary>
        private string _description = "Meditations is currently downloading the required files for this month. Note that this file might be very large, and the download might take a while.";
        public string Description {
            get => _description;
            set => this.RaiseAndSetIfChanged(ref _description, value);
        }

        private string _message = "Initializing...";
        public string Message {
            get => _message;
            set => this.RaiseAndSetIfChanged(ref _message, value);
        }

        /// <summary>
        /// Percentage from 0 to 100, written by DownloadProgressChanged; it starts at 0.
        /// </summary>
        double _progress;
        public double Progress {
            get => _progress;
            set => this.RaiseAndSetIfChanged(ref _progress, value);
        }

        private HorizontalAlignment _platformSpecificAlignment = HorizontalAlignment.Right;
        public HorizontalAlignment PlatformSpecificAlignment {
            get => _platformSpecificAlignment;
            set => this.RaiseAndSetIfChanged(ref _platformSpecificAlignment, value);
        }

        /// <summary>
        /// Both flags start true. ReadGameData sets progress to false and launch to true once the
        /// data is read.
        /// </summary>
        private bool _progressVisibility = true;
        public bool ProgressVisibility {
            get => _progressVisibility;
            set => this.RaiseAndSetIfChanged(ref _progressVisibility, value);
        }

        private bool _launchVisibility = true;
        public bool LaunchVisibility {
            get => _launchVisibility;
            set => this.RaiseAndSetIfChanged(ref _launchVisibility, value);
        }

        /// <summary>
        /// Parse accepts the color name Black here; the Launcher can replace it through
        /// UpdateMessageColor.
        /// </summary>
        private SolidColorBrush _messageColor = SolidColorBrush.Parse("Black");
        public SolidColorBrush MessageColor {
            get => _messageColor;
            set => this.RaiseAndSetIfChanged(ref _messageColor, value);
        }

        public ReactiveUI.ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> CommandOfSomeSort { get; }
        /// <summary>
        /// Holds ready-made ListBoxItem controls rather than data objects. ReadGameData clears and
        /// refills it, and the ObservableCollection notifies the bound list of each change.
        /// </summary>
        public ObservableCollection<ListBoxItem> Creditz { get; }

        /// <summary>
        /// The newline splits the default date text over two lines.
        /// </summary>
        private string _date = "TODAY\nIS...";
        public string Date
        {
            get => _date;
            set => this.RaiseAndSetIfChanged(ref _date, value);
        }

        private string _bytesGot = "0/0";
        public string BytesGot
        {
            get => _bytesGot;
            set => this.RaiseAndSetIfChanged(ref _bytesGot, value);
        }

        private string _instantaneousSpeed = "0";
        public string InstantaneousSpeed
        {
            get => _instantaneousSpeed;
            set => this.RaiseAndSetIfChanged(ref _instantaneousSpeed, value);
        }

        public MainWindowViewModel()
        {
            // The command wraps an empty method, so executing it has no effect.
            CommandOfSomeSort = ReactiveUI.ReactiveCommand.Create(Commandz);
            Creditz = new ObservableCollection<ListBoxItem>();
        }

        private void Commandz()
        {
        }
    }
}
