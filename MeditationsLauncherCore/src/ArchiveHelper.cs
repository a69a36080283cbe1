/*
 * Extracts a zip archive into a directory with SharpZipLib's FastZip, applying an optional
 * entry-name filter and password; Launcher uses it for month and game archives.
 */
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using System.Diagnostics;
using static System.Diagnostics.Process;

namespace MeditationsLauncherCore
{
  public class ArchiveHelper
  {
    public static void Extract(string ArchiveName, string TargetDirectory, string FileFilter = null, string Password = "")
    {
      FastZip MainZip = new FastZip();
      MainZip.Password = Password;
      MainZip.ExtractZip(ArchiveName, TargetDirectory, FileFilter);
    }
  }
}
