/*
 * Holds a credit's title and link as bindable properties, and each setter raises a change
 * notification only when the value actually differs.
 */
using ReactiveUI;

namespace CrossLauncher
{
    public class Credit : ReactiveObject
    {
        private string _title;
        public string Title {
            get => _title;
            set => this.RaiseAndSetIfChanged(ref _title, value);
        }

        private string _uri;
        public string Uri {
            get => _uri;
            set => this.RaiseAndSetIfChanged(ref _uri, value);
        }
    }
}
