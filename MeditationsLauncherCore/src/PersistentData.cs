/*
 * Keeps the launcher's state between runs in an XML file named data.sav in the working directory.
 * PersistentData holds the fields, and PersistentDataHelper owns one shared instance that Load
 * fills from the file. Each Save rewrites the whole file, so changes to Data reach disk only when
 * Save is called.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace MeditationsLauncherCore
{
  //
  // Class
  //

  [Serializable]
  public class PersistentData
  {
    public string CurrentMonth = "";
    public string NextMonth = "";
    public string FallbackArchive = "";
    public DateTime FallbackDate = new DateTime(0);
    /// <summary>
    /// Set when a next-month download starts and cleared only when one completes without error.
    /// </summary>
    public bool ForceUpdateNextMonth = false;
  }

  //
  // Helper
  //

  public static class PersistentDataHelper
  {
    private static PersistentData DataInternal;

    [NonSerialized]
    private const string FileName = "data.sav";

    [NonSerialized]
    private static string SaveFilePath;

    public static PersistentData Data
    {
      get
      {
        // Created on demand, so Data is not null even when no save file exists or it could not be
        // read.
        if(DataInternal == null)
        {
          DataInternal = new PersistentData();
        }

        return DataInternal;
      }
    }

    static PersistentDataHelper()
    {
      SaveFilePath = Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar + FileName;
    }

    public static void Save()
    {
      // File.Create truncates any existing file, so each Save replaces the whole contents.
      Stream SaveFileStream = File.Create(SaveFilePath);
      XmlSerializer Formatter = new XmlSerializer(typeof(PersistentData));
      Formatter.Serialize(SaveFileStream, Data);

      SaveFileStream.Flush();
      SaveFileStream.Close();
      SaveFileStream.Dispose();
    }

    public static void Load()
    {
      if(File.Exists(SaveFilePath))
      {
        XmlSerializer Formatter = new XmlSerializer(typeof(PersistentData));
        FileStream SaveFileStream = File.Open(SaveFilePath, FileMode.Open);
        try
        {
          DataInternal = (Formatter.Deserialize(SaveFileStream) as PersistentData);
        }
        catch(InvalidOperationException)
        {
          // Unreadable save file: keep the defaults
        }

        SaveFileStream.Flush();
        SaveFileStream.Close();
        SaveFileStream.Dispose();
      }
    }
  }
}
