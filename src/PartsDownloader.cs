/*
 * Fetches the parts catalog over HTTP from the URL built from the settings and parses the response
 * body into an XmlDocument.
 */
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Xml;

namespace CalteLin
{
    [ComVisible(false)]
    public class PartsDownloader
    {
        public XmlDocument GetResponse(DownloadSettings settings)
        {
            var formattedUrl = settings.GetFormattedUrl();

            var request = (HttpWebRequest) WebRequest.Create(formattedUrl);
            // Converts minutes to milliseconds; the default of 10 gives 600000.
            request.Timeout = settings.TimeoutMinutes*60*1000;

            WebResponse response = null;
            try
            {
                response = request.GetResponse();

                using (var stream = response.GetResponseStream())
                {
                    // A null resolver keeps the parser from fetching external DTDs or entities
                    // referenced by the response.
                    var xmlDocument = new XmlDocument {XmlResolver = null};
                    // A null stream yields an empty document, which the inserter treats as having
                    // no parts.
                    if (stream != null)
                    {
                        xmlDocument.Load(stream);
                        stream.Flush();
                    }

                    return xmlDocument;
                }
            }
            finally
            {
                // Closes the response even when loading throws; the exception still propagates and
                // faults the download task.
                if (response != null)
                {
                    response.Close();
                }
            }
        }
    }
}
