/*
 * Drives the launcher's start-up. Run sets paths and platform, clears the temp folder, loads saved
 * state and asks the server for the day's date, archive name and password. It then fetches either
 * a platform fallback archive or the current month's data archive. Downloads are asynchronous, so
 * the flow continues in completion handlers that extract into the temp folder, raise
 * GameDataLoaded and may start next month's download. State is shared through static fields, and
 * the UI is reached only through delegates stored by RegisterCallbacks, which must run before Run.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.ComponentModel;
using System.Net;
using System.Globalization;

namespace MeditationsLauncherCore
{
  public static class Launcher
  {
    //
    // Constants
    //

    public const string Version = "1.0";
    /// <summary>
    /// All data URLs are built by appending to this, and GetDataFromServer queries it with a ?d=
    /// date parameter.
    /// </summary>
    public const string ServerURL = "http://data.launcher.example/";
    public const string ServerDataURL = Launcher.ServerURL + "data/";
    public const string ServerWebDataURL = Launcher.ServerDataURL + "web/";
    /// <summary>
    /// Month archives are saved in the working directory as the lowercase three-letter invariant
    /// month name plus this extension, e.g. mar.dat.
    /// </summary>
    public const string MonthDataExtension = ".dat";
    public const string TempDirName = "tmp";

    //
    // Variables
    //

    public static string Platform = "";
    
    public static string CurrentMonthDataFileName = ""; // stores games content for the current month
    public static string PreviousMonthDataFileName = ""; // stores games content for the previous month
    public static string NextMonthDataFileName = ""; // stores games content for the next month
    public static string TempDirPath = ""; // absolute path to temp dir

    /// <summary>
    /// Restarted at each download start and after every speed sample in OnDownloadProgressChanged,
    /// so it measures the time since the last sample.
    /// </summary>
    public static Stopwatch DownloadStopwatch = new Stopwatch(); // used for calculating download speed
    public static float DownloadSpeed = 0f;
    /// <summary>
    /// Byte count at the last speed sample; reset to 0 whenever a new download begins so that the
    /// first delta starts from zero.
    /// </summary>
    public static long LastBytesReceived;

    /// <summary>
    /// Replaced by the server's date in GetDataFromServer; month names and the next-month check
    /// derive from it, not from the local clock.
    /// </summary>
    public static DateTime Date = DateTime.Today;
    public static string CurrentMonth = ""; // stores month-name for data archive <current month>.dat
    public static string PreviousMonth = ""; // stores month-name for data archive <previous month>.dat
    public static string NextMonth = ""; // stores month-name for data archive <next month>.dat
    /// <summary>
    /// Also used as the local path of the fallback archive and as the entry filter when extracting
    /// the month archive.
    /// </summary>
    public static string FileName = ""; // updated after each connection to the server, stores name of current archive on server
    public static string Password = ""; // updated after each connection to the server, stores password to games archive
    public static string DescriptionFileName = ""; // stores the name and the path to the file with descriptions of games
    public static string CreditsFileName = ""; // // stores the name and the path to the file with credits for the games
    public static string ExecutableFileName = ""; // // stores the name and the path to the file with plain-text launch instructions

    /// <summary>
    /// Added to Date to test whether the next month is near; see the ShouldDownloadNextMonth
    /// computation in GetDataFromServer.
    /// </summary>
    private static int MinDaysToNextMonth = 30; // min days count just to know that next month exist

    // Days when we will check for new month archive data
    // until they will finish download.
    private static bool ShouldDownloadNextMonth = false;

    // This will allow user to play, but not finish download new month data
    // if the Launcher exited before.
    public static bool IsCurrentlyDownloadingNextMonthData = false;

    //
    // Delegates and events
    //

    #region Define event & callback for Progress UI Visibility
    public class VisibilityEventArgs : EventArgs
    {
      public bool Visibility;

      public VisibilityEventArgs(bool NewVisibility)
      {
        this.Visibility = NewVisibility;
      }
    }
    #endregion

    #region Define event & callback for Text UI
    public class TextEventArgs : EventArgs
    {
      public string Text = "";
    }
    #endregion

    #region Define event & callback for Color UI
    public class ColorEventArgs : EventArgs
    {
      public string Color;

      public ColorEventArgs(string NewColor)
      {
        this.Color = NewColor;
      }
    }
    #endregion

    #region Register functions to run appropriated code in UI layer
    /// <summary>
    /// The private helpers below invoke each of these delegates directly with no null check, so
    /// RegisterCallbacks must supply all of them before Run.
    /// </summary>
    private static DownloadProgressChangedEventHandler DownloadProgressChangedCallback;
    private static AsyncCompletedEventHandler DownloadFileCompletedCallback;
    private static EventHandler GameDataLoaded;

    private static EventHandler<VisibilityEventArgs> UpdateProgressVisibilityCallback;
    private static EventHandler<VisibilityEventArgs> UpdateLaunchVisibilityCallback;
    private static EventHandler<TextEventArgs> UpdateMessageCallback;
    private static EventHandler<TextEventArgs> UpdateProgressCallback;
    private static EventHandler<TextEventArgs> UpdateSpeedCallback;
    private static EventHandler<TextEventArgs> UpdateTheDateCallback;
    private static EventHandler<ColorEventArgs> UpdateMessageColorCallback;

    private static void UpdateProgressVisibility(bool Visibility)
    {
      Launcher.UpdateProgressVisibilityCallback(null, new Launcher.VisibilityEventArgs(Visibility));
    }

    private static void UpdateLaunchVisibility(bool Visibility)
    {
      Launcher.UpdateLaunchVisibilityCallback(null, new Launcher.VisibilityEventArgs(Visibility));
    }

    /// <summary>
    /// Sends the text first and then the colour, so the UI receives two separate events per
    /// message.
    /// </summary>
    private static void UpdateMessage(string Text, string Color = "Black")
    {
      Launcher.UpdateMessageCallback(null, new Launcher.TextEventArgs
      {
        Text = Text
      }
      );

      Launcher.UpdateMessageColorCallback(null, new Launcher.ColorEventArgs(Color));
    }

    /// <summary>
    /// Same as UpdateMessage but always with a fixed error colour value.
    /// </summary>
    private static void ShowErrorMessage(string Text)
    {
      Launcher.UpdateMessageCallback(null, new Launcher.TextEventArgs
      {
        Text = Text
      }
      );

      Launcher.UpdateMessageColorCallback(null, new Launcher.ColorEventArgs("#FFE1303F"));
    }

    private static void UpdateProgress(string Text)
    {
      Launcher.UpdateProgressCallback(null, new Launcher.TextEventArgs
      {
        Text = Text
      }
      );
    }

    private static void UpdateSpeed(string Text)
    {
      Launcher.UpdateSpeedCallback(null, new Launcher.TextEventArgs
      {
        Text = Text
      }
      );
    }

    private static void UpdateTheDate(string Text)
    {
      Launcher.UpdateTheDateCallback(null, new Launcher.TextEventArgs
      {
        Text = Text
      }
      );
    }

    private static void UpdateMessageColor(string Color)
    {
      Launcher.UpdateMessageColorCallback(null, new Launcher.ColorEventArgs(Color));
    }

    /// <summary>
    /// The two download handlers are not attached to the WebClient; Launcher's own progress and
    /// completion methods run first and then forward to them.
    /// </summary>
    public static void RegisterCallbacks(DownloadProgressChangedEventHandler OnDownloadProgressChanged,
                                         AsyncCompletedEventHandler OnDownloadFileCompleted,
                                         EventHandler OnGameDataLoaded,
                                         EventHandler<VisibilityEventArgs> OnUpdateProgressVisibility,
                                         EventHandler<VisibilityEventArgs> OnUpdateLaunchVisibility,
                                         EventHandler<TextEventArgs> OnUpdateMessage,
                                         EventHandler<TextEventArgs> OnUpdateProgress,
                                         EventHandler<TextEventArgs> OnUpdateSpeed,
                                         EventHandler<TextEventArgs> OnUpdateTheDate,
                                         EventHandler<ColorEventArgs> OnUpdateMessageColor)
    {
      Launcher.DownloadProgressChangedCallback = OnDownloadProgressChanged;
      Launcher.DownloadFileCompletedCallback = OnDownloadFileCompleted;
      Launcher.GameDataLoaded = OnGameDataLoaded;
      Launcher.UpdateProgressVisibilityCallback = OnUpdateProgressVisibility;
      Launcher.UpdateLaunchVisibilityCallback = OnUpdateLaunchVisibility;
      Launcher.UpdateMessageCallback = OnUpdateMessage;
      Launcher.UpdateProgressCallback = OnUpdateProgress;
      Launcher.UpdateSpeedCallback = OnUpdateSpeed;
      Launcher.UpdateTheDateCallback = OnUpdateTheDate;
      Launcher.UpdateMessageColorCallback = OnUpdateMessageColor;
    }
    #endregion

    //
    // Methods
    //

    public static void Run()
    {
      // Order matters: Init sets TempDirPath, which DeleteTempFiles needs, and LoadConfig must
      // precede GetDataFromServer, which reads saved fallback and month state.
      Launcher.Init();
      Launcher.DeleteTempFiles();
      Launcher.LoadConfig();

      // False means either an error was shown or a fallback archive took over; in both cases the
      // month archive is not fetched.
      if(!Launcher.GetDataFromServer())return;
      Launcher.GetCurrentMonthDataFile();
    }

    private static void OnDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
    {
      // Speed is recomputed only once more than 100 ms have passed since the last sample; between
      // samples the previous value is shown again.
      if(Launcher.DownloadStopwatch.ElapsedMilliseconds > 100)
      {
        // Bytes per millisecond scaled to units of 1000×1024 bytes per second: 512000 bytes in 500
        // ms gives (512000×1000)/(500×1000×1024) = 1.00.
        Launcher.DownloadSpeed = ((e.BytesReceived - Launcher.LastBytesReceived) * 1000f) / (Launcher.DownloadStopwatch.ElapsedMilliseconds * 1000f * 1024f);
        Launcher.LastBytesReceived = e.BytesReceived;
        Launcher.DownloadStopwatch.Restart();
      }

      // Sizes use the same 1000×1024-byte unit, so 2048000 received bytes show as 2.00 MB.
      Launcher.UpdateProgress((e.BytesReceived / (1000f * 1024f)).ToString("0.00") + " MB / " + (e.TotalBytesToReceive / (1000f * 1024f)).ToString("0.00") + " MB");
      Launcher.UpdateSpeed(Launcher.DownloadSpeed.ToString("0.00") + " MB/s");
      DownloadProgressChangedCallback(sender, e);
    }

    private static void OnDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
    {
      // Extraction runs even when e.Error is set; if the file cannot be extracted,
      // LoadGameArchive's catch deletes it and starts a new download.
      Launcher.LoadGameArchive();
      Launcher.DownloadStopwatch.Stop();
      DownloadFileCompletedCallback(sender, e);
    }

    private static void OnDownloadNextMonthFileCompleted(object sender, AsyncCompletedEventArgs e)
    {
      // Unlike OnDownloadFileCompleted, nothing is extracted here; the next-month archive is only
      // kept on disk.
      Launcher.DownloadStopwatch.Stop();
      Launcher.IsCurrentlyDownloadingNextMonthData = false;

      // Clears the notice shown when the next-month download began.
      Launcher.UpdateMessage("", "Black");
      Launcher.UpdateProgressVisibility(false);

      // Stays true after a failed download so CheckForNextMonthArchive retries on the next start;
      // only a download without error clears it.
      PersistentDataHelper.Data.ForceUpdateNextMonth = e.Error != null;
      PersistentDataHelper.Save();
    }

    private static void OnFallbackDownloadCompleted(object sender, AsyncCompletedEventArgs e)
    {
      if(e.Error != null)
      {
        // Removes the partial file so the next start does not find it and try to extract it
        // instead of downloading again.
        File.Delete(Launcher.FileName);
        ShowErrorMessage("ERROR: Connection to the server failed");
      }
      else
      {
        Launcher.LoadFallbackGameArchive();
      }
      // Called on both paths so the UI learns that the download ended either way.
      Launcher.DownloadFileCompletedCallback(sender, e);
    }

    public static void Init()
    {
      UpdateMessage("Initializing...");

      // Ends with a separator so file names can be appended directly; it is relative to the
      // working directory, like the month archives.
      TempDirPath = Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar + TempDirName + Path.DirectorySeparatorChar;
      DescriptionFileName = TempDirPath + "text.txt";
      CreditsFileName = TempDirPath + "credits.txt";
      ExecutableFileName = TempDirPath + "param.txt";

      // Any other platform leaves Platform empty, which matches neither fallback branch and
      // produces month URLs such as mar-.zip.
      if(Environment.OSVersion.Platform == PlatformID.Win32NT)
      {
        Platform = "win";
      }
      else if(Environment.OSVersion.Platform == PlatformID.Unix)
      {
        Platform = "osx";
      }

      UpdateProgressVisibility(true);
      UpdateLaunchVisibility(false);
      UpdateProgress((0f).ToString("0.00") + " MB / " + (0f).ToString("0.00") + " MB");
      UpdateSpeed(Launcher.DownloadSpeed.ToString("0.00") + " MB/s");
    }

    public static void DeleteTempFiles()
    {
      // TempDirPath is empty before Init, and Directory.Exists returns false for an empty path, so
      // calling this before Init does nothing.
      if(Directory.Exists(TempDirPath))
      {
        WorkaroundForceDeleteDirectory(TempDirPath);
      }
    }

    public static void LoadConfig()
    {
      PersistentDataHelper.Load();
    }

    public static bool GetDataFromServer()
    {
      UpdateMessage("Updating local content");

      string ConnectionResult;
      try
      {
        // The invariant dd-MM-yyyy format keeps the query the same under any culture; any
        // exception, including HTTP errors, ends the run with a message.
        ConnectionResult = WebAPI.Get(Launcher.ServerURL + "?d=" + DateTime.Today.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture));
      }
      catch
      {
        ShowErrorMessage("ERROR: Connection to the server failed");
        return false;
      }

      // Strips brackets and spaces so that a response shaped like [a, b, c] splits into clean
      // fields; spaces inside values are removed as well.
      ConnectionResult = string.Join("", ConnectionResult.Split(new char[]
      {
        '[',
        ' ',
        ']'
      }));

      // Fields by index: 0 version, 1 date, 2 archive name, 3 password, 4 Windows fallback URL, 5
      // fallback URL for the other platform.
      string[] ConnectionResultData = ConnectionResult.Split(',');

      // Fields 0 to 3 are required; fields 4 and 5 are optional.
      if(ConnectionResultData.Length < 4)
      {
        ShowErrorMessage("ERROR: Server internal error");
        return false;
      }
      else if(ConnectionResultData[0] != Launcher.Version)
      {
        ShowErrorMessage("ERROR: Your launcher is outdated, please download the new version from http://launcher.example/");
        return false;
      }

      string ArchiveFileName = ConnectionResultData[2];
      // Accepts only a bare file name, because any directory part makes it differ from
      // Path.GetFileName; the archive can therefore only land in the working directory.
      if(ArchiveFileName == string.Empty || ArchiveFileName == "." || ArchiveFileName == ".." || ArchiveFileName != Path.GetFileName(ArchiveFileName))
      {
        ShowErrorMessage("ERROR: Server internal error");
        return false;
      }

      // ParseExact throws FormatException out of this method if field 1 is not in dd-MM-yyyy form.
      Launcher.Date = DateTime.ParseExact(ConnectionResultData[1], "dd-MM-yyyy", CultureInfo.InvariantCulture);
      Launcher.FileName = ArchiveFileName;
      Launcher.Password = ConnectionResultData[3];

      // Shows the weekday on one line and the month plus day below it, both uppercased, e.g.
      // FRIDAY, then MARCH 15.
      UpdateTheDate(Launcher.Date.ToString("dddd", CultureInfo.InvariantCulture).ToUpper() + "\n" + Launcher.Date.ToString("MMMM", CultureInfo.InvariantCulture).ToUpper() + " " + Launcher.Date.Day);

      // A saved fallback archive from a different server date is deleted and its record cleared;
      // if the file is already gone, the record is left as it is.
      if(PersistentDataHelper.Data.FallbackArchive != string.Empty)
      {
        if(PersistentDataHelper.Data.FallbackDate.Date != Launcher.Date.Date)
        {
          if(File.Exists(PersistentDataHelper.Data.FallbackArchive))
          {
            File.Delete(PersistentDataHelper.Data.FallbackArchive);
            PersistentDataHelper.Data.FallbackArchive = "";
            PersistentDataHelper.Data.FallbackDate = new DateTime(0);
            PersistentDataHelper.Save();
          }
        }
      }

      // On Windows an empty field 4 counts as no fallback, while on osx any sixth field, even an
      // empty one, selects the fallback.
      if
      (
        (
          Launcher.Platform == "win" && ConnectionResultData.Length > 4 && ConnectionResultData[4] != string.Empty
        )
        ||
        (
          Launcher.Platform == "osx" && ConnectionResultData.Length > 5
        )
      )
      {
        string FallbackURL = Launcher.Platform == "win" ? ConnectionResultData[4] : ConnectionResultData[5];

        // An existing file is reused without downloading; if it cannot be extracted,
        // LoadFallbackGameArchive deletes it so that the next start downloads it again.
        if(!File.Exists(Launcher.FileName))
        {
          Launcher.UpdateProgressVisibility(true);
          Launcher.UpdateLaunchVisibility(false);

          WebAPI.DownloadFile(FallbackURL, Launcher.FileName, Launcher.OnDownloadProgressChanged, Launcher.OnFallbackDownloadCompleted);
          // Recorded when the download starts, so a later server date also removes a file whose
          // download never finished.
          PersistentDataHelper.Data.FallbackArchive = Launcher.FileName;
          PersistentDataHelper.Data.FallbackDate = Launcher.Date;

          PersistentDataHelper.Save();
        }
        else
        {
          Launcher.LoadFallbackGameArchive();
        }

        // Returns false even on success so that Run skips the month archive; the fallback archive
        // replaces it for that day.
        return false;
      }

      // True when 30 days after Date falls in another month. Day 15 of a 31-day month lands in the
      // next month, while day 1 lands on day 31 of the same month. A December to January wrap
      // gives 1 − 12, which is still non-zero.
      ShouldDownloadNextMonth = (Date.AddDays(MinDaysToNextMonth).Month - Date.Month) != 0;

      // Invariant abbreviated names, lowercased, e.g. mar; AddMonths wraps across years, so
      // January's previous month is dec.
      Launcher.CurrentMonth = Launcher.Date.ToString("MMM", CultureInfo.InvariantCulture).ToLower();
      Launcher.PreviousMonth = Launcher.Date.AddMonths(-1).ToString("MMM", CultureInfo.InvariantCulture).ToLower();
      Launcher.NextMonth = Launcher.Date.AddMonths(1).ToString("MMM", CultureInfo.InvariantCulture).ToLower();
      Launcher.CurrentMonthDataFileName = Launcher.CurrentMonth + Launcher.MonthDataExtension;
      Launcher.PreviousMonthDataFileName = Launcher.PreviousMonth + Launcher.MonthDataExtension;
      Launcher.NextMonthDataFileName = Launcher.NextMonth + Launcher.MonthDataExtension;

      // The previous month's archive is removed from the working directory.
      if(File.Exists(Launcher.PreviousMonthDataFileName))
      {
        File.Delete(Launcher.PreviousMonthDataFileName);
      }

      return true;
    }

    public static void GetCurrentMonthDataFile()
    {
      // Downloads when the saved month differs from the server's month or when the archive is
      // missing; otherwise the local file is extracted directly.
      if(PersistentDataHelper.Data.CurrentMonth != Launcher.CurrentMonth || !File.Exists(Launcher.CurrentMonthDataFileName))
      {
        Launcher.DownloadStopwatch.Restart();
        Launcher.LastBytesReceived = 0;
        UpdateProgressVisibility(true);
        UpdateLaunchVisibility(false);

        // The URL is data/ + month + - + platform + .zip, and the file is saved locally as month +
        // .dat.
        WebAPI.DownloadFile(Launcher.ServerDataURL + Launcher.CurrentMonth + "-" + Launcher.Platform + ".zip", Launcher.CurrentMonthDataFileName, Launcher.OnDownloadProgressChanged, Launcher.OnDownloadFileCompleted);

        // Set when the download starts, not when it finishes; it reaches disk only at the next
        // Save, such as the one in OnClose.
        PersistentDataHelper.Data.CurrentMonth = Launcher.CurrentMonth;
      }
      else
      {
        Launcher.LoadGameArchive();
      }
    }

    public static void CheckForNextMonthArchive()
    {
      // && binds tighter than ||, so this downloads when the next month is near and its file is
      // missing, or when an earlier next-month download did not finish without error.
      if(ShouldDownloadNextMonth && !File.Exists(NextMonthDataFileName) || PersistentDataHelper.Data.ForceUpdateNextMonth)
      {
        // Removes a partial file left by an interrupted download before starting over.
        if(File.Exists(Launcher.NextMonthDataFileName))
        {
          File.Delete(Launcher.NextMonthDataFileName);
        }

        Launcher.UpdateProgressVisibility(true);

        WebAPI.DownloadFile(Launcher.ServerDataURL + Launcher.NextMonth + "-" + Launcher.Platform + ".zip", Launcher.NextMonthDataFileName, Launcher.OnDownloadProgressChanged, Launcher.OnDownloadNextMonthFileCompleted);

        Launcher.DownloadStopwatch.Restart();
        Launcher.LastBytesReceived = 0;
        IsCurrentlyDownloadingNextMonthData = true;
        // Saved as true before completion so that closing the launcher mid-download forces a retry
        // at the next start.
        PersistentDataHelper.Data.ForceUpdateNextMonth = true;
        PersistentDataHelper.Save();

        Launcher.UpdateMessage("Downloading data for the next month. You can play the game, but please do not turn off the Launcher.");
      }
    }

    public static void LoadGameArchive()
    {
      try
      {
        // The folder may be missing because DeleteTempFiles or a failed earlier load removed it.
        if(!Directory.Exists(TempDirPath))
        {
          Directory.CreateDirectory(TempDirPath);
        }

        // Extract game archive
        ArchiveHelper.Extract(Launcher.CurrentMonthDataFileName, Launcher.TempDirPath, Launcher.FileName);

        // Loading data to memory
        string GameZip = Launcher.TempDirPath + Launcher.FileName;

        // The filtered first extraction pulls only the day's game archive out of the month
        // archive. When that archive is present, it is opened with the server password and
        // deleted, leaving only its contents in the temp folder. If no entry matched, this step is
        // skipped and loading still proceeds.
        if(File.Exists(GameZip))
        {
          ArchiveHelper.Extract(GameZip, Launcher.TempDirPath, "", Launcher.Password);
          File.Delete(GameZip);
        }

        // The next-month check runs only after the current data is loaded, so the player can start
        // while that download runs.
        Launcher.GameDataLoaded(null, new EventArgs());

        CheckForNextMonthArchive();
      }
      catch
      {
        // Any failure clears the temp folder and the month archive. GetCurrentMonthDataFile then
        // finds the file missing and downloads it again, and that download's completion re-enters
        // this method.
        if(Directory.Exists(TempDirPath))
        {
          WorkaroundForceDeleteDirectory(TempDirPath);
        }

        if(File.Exists(Launcher.CurrentMonthDataFileName))
        {
          File.Delete(Launcher.CurrentMonthDataFileName);
        }

        ShowErrorMessage("Error getting game data. Starting over.\n(if the download starts over and over, try again later)");
        Launcher.GetCurrentMonthDataFile();
      }
    }

    private static void LoadFallbackGameArchive()
    {
      try
      {
        if(!Directory.Exists(TempDirPath))
        {
          Directory.CreateDirectory(TempDirPath);
        }

        // Extract game archive
        ArchiveHelper.Extract(Launcher.FileName, Launcher.TempDirPath, "", Launcher.Password);

        Launcher.GameDataLoaded(null, new EventArgs());
      }
      catch
      {
        // Unlike LoadGameArchive, there is no automatic retry here; the message asks the user for
        // a restart instead.
        Launcher.DeleteTempFiles();

        // The next start downloads the archive again
        File.Delete(Launcher.FileName);

        ShowErrorMessage("Error getting game data. Please restart the launcher.");
      }
    }

    public static void OnClose()
    {
      // Persists state such as CurrentMonth, which GetCurrentMonthDataFile changes without saving.
      PersistentDataHelper.Save();
    }

    //
    // Utils
    //

    // Workaround function to force delete directory (dotnet stuff :P)
    public static void WorkaroundForceDeleteDirectory(string target_dir)
    {
      string[] files = Directory.GetFiles(target_dir);
      string[] dirs = Directory.GetDirectories(target_dir);

      foreach(string file in files)
      {
        // Attributes are reset to Normal first because File.Delete fails on read-only files.
        File.SetAttributes(file, FileAttributes.Normal);
        File.Delete(file);
      }

      foreach(string dir in dirs)
      {
        WorkaroundForceDeleteDirectory(dir);
      }

      // Children are removed before this call because a non-recursive Directory.Delete requires an
      // empty directory.
      Directory.Delete(target_dir, false);
    }
  }
}
