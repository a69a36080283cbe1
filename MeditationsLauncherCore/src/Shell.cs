/*
 * Runs the given command text through /bin/bash -c in a hidden process, redirecting standard
 * output so callers can read it from the returned Process.
 */
using System.Diagnostics;

namespace MeditationsLauncherCore
{
  public static class Shell
  {
    public static Process Execute(string cmd)
    {
      var processInfo = new ProcessStartInfo
      {
        WindowStyle = ProcessWindowStyle.Hidden,
        RedirectStandardOutput = true,
        UseShellExecute = false,
        CreateNoWindow = true,

        FileName = "/bin/bash",
        Arguments = "-c \"" + cmd + "\"",
      };

      return Process.Start(processInfo);
    }
  }
}
