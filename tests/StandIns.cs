using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CalteLin.Stubs;
using Mono.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalteLin.Tests
{
    /// <summary>
    /// What the tests run against: a catalog served from here, the SQL Server stand-in on a free
    /// loopback port, and the dialog driven as a user would, from a WinForms timer.
    /// </summary>
    internal static class StandIns
    {
        public static readonly string DatabaseFile = Path.Combine(Path.GetTempPath(), "CalteLin.Tests.db");
        public static readonly string ConnectionString;
        public static readonly string CatalogUrl;
        public static readonly string SettingsFile = Path.Combine(Path.GetTempPath(), "DalroNia.CalteLin.config");
        public static readonly string ErrorFile = Path.Combine(Path.GetTempPath(), "DalroNia.CalteLin.Error.txt");

        // Path to the answer; a path not listed gets 404.
        private static readonly Dictionary<string, string> _Catalog = new Dictionary<string, string>
            {
                {"/111.xml", File.ReadAllText(Path.Combine(_RepositoryRoot(), "stubs", "catalog", "111.xml"))},
                {"/plain.xml", "Not XML"}
            };

        static StandIns()
        {
            File.Delete(DatabaseFile);
            ConnectionString = "Data Source=127.0.0.1," + SqlServerStandIn.Start(0, DatabaseFile) + ";User ID=sa;Password=any";
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            CatalogUrl = "http://127.0.0.1:" + ((IPEndPoint) free.LocalEndpoint).Port + "/";
            free.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(CatalogUrl);
            listener.Start();
            new Thread(() =>
                           {
                               while (true)
                               {
                                   var context = listener.GetContext();
                                   string body;
                                   context.Response.StatusCode = _Catalog.TryGetValue(context.Request.Url.AbsolutePath, out body) ? 200 : 404;
                                   var bytes = Encoding.UTF8.GetBytes(body ?? "Not found");
                                   // Honours "Range: bytes=N-" as a catalog server may: 206 and the bytes from N on.
                                   var range = context.Request.Headers["Range"];
                                   var from = range == null ? 0 : Math.Min(int.Parse(range.Substring("bytes=".Length).TrimEnd('-')), bytes.Length);
                                   if (range != null && body != null)
                                   {
                                       context.Response.StatusCode = 206;
                                   }

                                   context.Response.OutputStream.Write(bytes, from, bytes.Length - from);
                                   context.Response.Close();
                               }
                           }) {IsBackground = true}.Start();
        }

        private static string _RepositoryRoot()
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs")))
            {
                folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            }

            return folder;
        }

        public static DownloadSettings Settings(string urlFormatString)
        {
            return new DownloadSettings {CustomerCode = "111", CustomerId = "abc", UrlFormatString = urlFormatString};
        }

        /// <summary>
        /// Opens the dialog through the service as a host does, runs the script against the open
        /// form off the UI thread, then closes it.
        /// </summary>
        public static void ShowDialog(CalteLinService service, string tableName, Action<DownloadForm> script)
        {
            Exception failure = null;
            using (var timer = new System.Windows.Forms.Timer {Interval = 50})
            {
                timer.Tick += (sender, e) =>
                                  {
                                      var form = Application.OpenForms.OfType<DownloadForm>().FirstOrDefault();
                                      if (form == null)
                                      {
                                          return;
                                      }

                                      timer.Stop();
                                      Task.Run(() =>
                                                   {
                                                       failure = _Run(form, script);
                                                       form.Invoke(new Action(form.Close));
                                                   });
                                  };
                timer.Start();
                service.ShowDialog(ConnectionString, tableName);
            }

            Assert.Null(failure);
        }

        /// <summary>
        /// A failed script may leave the dialog working; closing it then would wait on the
        /// still-working question, so the button is enabled for the close.
        /// </summary>
        private static Exception _Run(DownloadForm form, Action<DownloadForm> script)
        {
            Exception failure = null;
            try
            {
                script(form);
            }
            catch (Exception exc)
            {
                failure = exc;
                form.Invoke(new Action(() => form.Controls["_Button"].Enabled = true));
            }

            return failure;
        }

        public static string Text(DownloadForm form, string controlName)
        {
            return (string) form.Invoke(new Func<string>(() => form.Controls[controlName].Text));
        }

        /// <summary>
        /// Clicks Download and waits until the button is enabled again, then returns the status.
        /// </summary>
        public static string Download(DownloadForm form)
        {
            form.Invoke(new Action(() => ((Button) form.Controls["_Button"]).PerformClick()));
            for (var waited = 0; waited < 30000; waited += 100)
            {
                if ((bool) form.Invoke(new Func<bool>(() => form.Controls["_Button"].Enabled)))
                {
                    return Text(form, "_StatusLabel");
                }

                Thread.Sleep(100);
            }

            throw new TimeoutException("Download did not finish.");
        }

        /// <summary>
        /// Each row as SQLite's quote() gives its values, so NULL, text and numbers stay apart.
        /// </summary>
        public static string[] Rows(string tableName)
        {
            using (var connection = new SqliteConnection("Data Source=" + DatabaseFile))
            using (var cmd = connection.CreateCommand())
            {
                connection.Open();
                cmd.CommandText = "SELECT quote(PartId)||','||quote(Vendor)||','||quote(ManPartNo)||','||quote(PartNo)||','||quote(Price)||','||" +
                                  "quote(\"Desc\")||','||quote(MSRP)||','||quote(Discontinue)||','||quote(LastModified) FROM \"" + tableName + "\" ORDER BY PartId";
                var rows = new List<string>();
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(reader.GetString(0));
                    }
                }

                return rows.ToArray();
            }
        }
    }
}
