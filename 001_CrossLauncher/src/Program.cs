using Avalonia;
using Avalonia.Logging.Serilog;
using System;

namespace CrossLauncher
{
    class Program
    {
        static void Main(string[] args)
        {
            BuildAvaloniaApp().Start<MainWindow>();
        }

        public static AppBuilder BuildAvaloniaApp()
        {
            AppBuilder appBuilder =
                AppBuilder.Configure<App>()
                .LogToDebug();

            // macOS uses the native backend with Skia rendering; every other platform lets
            // Avalonia choose.
            if (Environment.OSVersion.Platform == PlatformID.MacOSX)
                return appBuilder.UseAvaloniaNative().UseSkia();
            else
                return appBuilder.UsePlatformDetect();
        }
    }
}
