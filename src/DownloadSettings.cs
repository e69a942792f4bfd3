/*
 * Holds the download parameters that are saved to XML, plus the connection string and table name,
 * which are excluded from serialization and supplied on each call.
 */
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace CalteLin
{
    [ComVisible(false)]
    public class DownloadSettings
    {
        public DownloadSettings()
        {
            // Because XmlSerializer calls this constructor, a saved file without a TimeoutMinutes
            // element still loads with 10.
            TimeoutMinutes = 10;
        }

        public string UrlFormatString { get; set; }
        public string CustomerCode { get; set; }
        public string CustomerId { get; set; }

        public int TimeoutMinutes { get; set; }

        [XmlIgnore]
        public string ConnectionString { get; set; }
        [XmlIgnore]
        public string TableName { get; set; }

        /// <summary>
        /// The template takes {0} as the customer code and {1} as the customer id. For example,
        /// catalog/{0}?access-key={1} with code 111 gives catalog/111?access-key= followed by the
        /// id.
        /// </summary>
        public string GetFormattedUrl()
        {
            return string.Format(UrlFormatString, CustomerCode, CustomerId);
        }

        public static DownloadSettings NewTestSettings()
        {
            return new DownloadSettings
            {
                CustomerCode = "000",
                CustomerId = "00000000-0000-0000-0000-000000000000",
                UrlFormatString = "https://catalog.example/parts/catalog/{0}?access-key={1}"
            };
        }

        public static DownloadSettings NewExampleSettings()
        {
            return new DownloadSettings
                       {
                           CustomerCode = "Catalog number, like '111'",
                           CustomerId = "Guid, like xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx",
                           UrlFormatString = "https://example.com/example-security/catalog/{0}?access-key={1}"
                       };
        }
    }
}
