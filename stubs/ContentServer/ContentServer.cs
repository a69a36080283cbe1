// Stand-in for the launcher's content server (data.launcher.example), a game's server that can't
// be had here. It listens on 127.0.0.1 and answers whatever host is asked, so the launcher reaches
// it through http_proxy. It answers today's data and zips the files of content/ as each day's game.
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Stubs
{
  public class ContentServer
  {
    public int Port = 8765; // 0: a free port, set once started
    public DateTime Date = DateTime.Today;
    public string Version = "1.0";
    public string Password = "meditations";
    public bool Fallback = false; // the answer gains the win and osx fallback URLs
    public string Answer = null; // the answer text outright; null: made from the settings above
    public string Query = null; // the query of the last request for today's data
    public string ContentFolder = Path.Combine(AppContext.BaseDirectory, "content");

    private TcpListener Listener;

    public static void Main(string[] args)
    {
      ContentServer Server = new ContentServer();
      for(int i = 0; i < args.Length; i++)
      {
        switch(args[i])
        {
          case "--fallback": Server.Fallback = true; break;
          case "--date": Server.Date = DateTime.ParseExact(args[++i], "dd-MM-yyyy", CultureInfo.InvariantCulture); break;
          case "--version": Server.Version = args[++i]; break;
          case "--password": Server.Password = args[++i]; break;
          default: Console.Error.WriteLine("options: --fallback --date <dd-MM-yyyy> --version <v> --password <p>"); return;
        }
      }

      Server.Start();
      Console.WriteLine("Content server stand-in on http://127.0.0.1:" + Server.Port + "/");
      Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
      Listener = new TcpListener(IPAddress.Loopback, Port);
      Listener.Start();
      Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
      Task.Run(async () =>
      {
        while(true)
        {
          TcpClient Client;
          try { Client = await Listener.AcceptTcpClientAsync(); }
          catch(Exception) { return; } // stopped
          _ = Task.Run(() => Handle(Client));
        }
      });
    }

    public void Stop()
    {
      Listener.Stop();
    }

    private void Handle(TcpClient Client)
    {
      using(Client)
      using(NetworkStream Stream = Client.GetStream())
      {
        // Through a proxy the request line holds the whole URL; asked directly, only the path.
        StreamReader Reader = new StreamReader(Stream, Encoding.ASCII);
        string[] RequestLine = (Reader.ReadLine() ?? "").Split(' ');
        while(!string.IsNullOrEmpty(Reader.ReadLine())) { }

        Uri Url = RequestLine.Length < 3 ? null : new Uri(new Uri("http://localhost/"), RequestLine[1]);
        if(Url != null && Url.AbsolutePath == "/")
        {
          Query = Url.Query;
        }
        byte[] Body = Url == null ? null : Respond(Url.AbsolutePath);
        string Head = Body == null ? "HTTP/1.1 404 Not Found\r\nContent-Length: 0" : "HTTP/1.1 200 OK\r\nContent-Length: " + Body.Length;
        Stream.Write(Encoding.ASCII.GetBytes(Head + "\r\nConnection: close\r\n\r\n"));
        if(Body != null)
        {
          Stream.Write(Body);
        }
      }
    }

    private byte[] Respond(string Path)
    {
      string Day = Date.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
      if(Path == "/")
      {
        string FallbackURL = ", http://data.launcher.example/fallback/" + Day + ".zip";
        return Encoding.UTF8.GetBytes(Answer ?? "[" + Version + ", " + Day + ", " + Day + ".zip, " + Password + (Fallback ? FallbackURL + FallbackURL : "") + "]");
      }

      Match Month = Regex.Match(Path, "^/data/([a-z]{3})-(win|osx)\\.zip$");
      if(Month.Success && DateTime.TryParseExact(Month.Groups[1].Value, "MMM", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime MonthDate))
      {
        return MonthArchive(MonthDate.Month);
      }

      return Fallback && Regex.IsMatch(Path, "^/fallback/\\d\\d-\\d\\d-\\d{4}\\.zip$") ? DayArchive() : null;
    }

    // A month's data: one password zip a day, named <dd-MM-yyyy>.zip, for the month nearest Date.
    private byte[] MonthArchive(int Month)
    {
      int Year = Date.Year + (Month - Date.Month > 6 ? -1 : Month - Date.Month < -6 ? 1 : 0);
      byte[] Day = DayArchive();
      MemoryStream Output = new MemoryStream();
      using(ZipOutputStream Zip = new ZipOutputStream(Output))
      {
        for(int d = 1; d <= DateTime.DaysInMonth(Year, Month); d++)
        {
          Zip.PutNextEntry(new ZipEntry(new DateTime(Year, Month, d).ToString("dd-MM-yyyy", CultureInfo.InvariantCulture) + ".zip"));
          Zip.Write(Day, 0, Day.Length);
        }
      }
      return Output.ToArray();
    }

    // A day's game: the files of the content folder, zipped with the password.
    private byte[] DayArchive()
    {
      MemoryStream Output = new MemoryStream();
      new FastZip { Password = Password }.CreateZip(Output, ContentFolder, true, null, null);
      return Output.ToArray();
    }
  }
}
