/*
 * Builds the Avalonia application with a backend chosen by operating system and runs MainWindow,
 * whose constructor starts the launcher's work, as its window.
 */
using Avalonia;
using Avalonia.Controls;
using System;

namespace CrossLauncher
{
    class Program
    {
        static void Main(string[] args)
        {
            BuildAvaloniaApp().Start(AppMain, args);
        }

        static void AppMain(Application app, string[] args)
        {
            // Closing this window ends the process through the closing handler in MainWindow.
            app.Run(new MainWindow());
        }

        public static AppBuilder BuildAvaloniaApp()
        {
            // Trace logging applies on every platform, whichever backend is chosen below.
            AppBuilder appBuilder =
                AppBuilder.Configure<App>()
                .LogToTrace();

            // macOS uses the native backend with Skia rendering; every other platform lets
            // Avalonia choose.
            if (OperatingSystem.IsMacOS())
                return appBuilder.UseAvaloniaNative().UseSkia();
            else
                return appBuilder.UsePlatformDetect();
        }
    }
}
