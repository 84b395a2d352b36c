using System.IO;
using System.Net;
using System.Text;

namespace FentaVex
{
    static class Http
    {
        public static string GetString(string url)
        {
            // WebClient throws on an error status, so callers get an exception rather than an
            // error page's body.
            using (var wc = new WebClient { Encoding = Encoding.UTF8 }) return wc.DownloadString(url);
        }

        // The body as a stream, read in chunks by the caller so it can report, pause and stop between them.
        public static Stream Open(string url)
        {
            return WebRequest.Create(url).GetResponse().GetResponseStream();
        }
    }
}
