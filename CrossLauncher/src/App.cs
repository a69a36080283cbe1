/*
 * Loads the application's XAML markup when Avalonia initializes the app.
 */
using Avalonia;
using Avalonia.Markup.Xaml;

namespace CrossLauncher
{
    public class App : Application
    {
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
