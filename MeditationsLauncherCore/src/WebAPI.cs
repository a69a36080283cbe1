/*
 * Wraps the two network calls Launcher makes. Get blocks and returns a response body as text.
 * DownloadFile starts an asynchronous file download, returns at once and reports through the
 * supplied progress and completion handlers.
 */
using System;
using System.Net;
using System.IO;
using System.ComponentModel;

namespace MeditationsLauncherCore
{
  public static class WebAPI
  {
    public static string Get(string URI)
    {
      HttpWebRequest request = (HttpWebRequest)WebRequest.Create(URI);
      // Lets the server send gzip or deflate bodies, which are decoded before ReadToEnd.
      request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

      using(HttpWebResponse response = (HttpWebResponse)request.GetResponse())
      {
        using(Stream stream = response.GetResponseStream())
        {
          using(StreamReader reader = new StreamReader(stream))
          {
            return reader.ReadToEnd();
          }
        }
      }
    }

    public static WebClient DownloadFile(string URI, string FileName, DownloadProgressChangedEventHandler OnDownloadProgressChanged = null, AsyncCompletedEventHandler OnDownloadFileCompleted = null)
    {
      // Not disposed here: the download goes on after this returns
      WebClient webClient = new WebClient();

      if(OnDownloadProgressChanged != null)
        webClient.DownloadProgressChanged += OnDownloadProgressChanged;

      if(OnDownloadFileCompleted != null)
        webClient.DownloadFileCompleted += OnDownloadFileCompleted;

      // Download failures are reported through e.Error in the completion handler rather than
      // thrown from this call.
      webClient.DownloadFileAsync(new Uri(URI), FileName);
      return webClient;
    }
  }
}
