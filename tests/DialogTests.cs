using System.Globalization;
using System.IO;
using Xunit;

namespace CalteLin.Tests
{
    /// <summary>
    /// What the dialog does for its host, each through CalteLinService.ShowDialog as a host calls it.
    /// </summary>
    public class DialogTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ShowDialog_WithoutReadableSettings_OpensWithExampleSettings(bool unreadableFile)
        {
            File.Delete(StandIns.SettingsFile);
            if (unreadableFile)
            {
                // An unclosed root element leaves a settings file that exists but is not
                // well-formed XML, which is the second way settings can be unreadable.
                File.WriteAllText(StandIns.SettingsFile, "<DownloadSettings>");
            }

            var example = DownloadSettings.NewExampleSettings();
            StandIns.ShowDialog(new CalteLinService(), "Parts", form =>
                {
                    Assert.Equal(example.CustomerCode, StandIns.Text(form, "_CustomerCodeText"));
                    Assert.Equal(example.CustomerId, StandIns.Text(form, "_CustomerIdText"));
                    Assert.Equal(example.UrlFormatString, StandIns.Text(form, "_UrlText"));
                    Assert.Equal("Ready.", StandIns.Text(form, "_StatusLabel"));
                    if (!unreadableFile)
                    {
                        // This runs only when no file existed, while the dialog is still open, so
                        // the example settings must already have been written out by then.
                        Assert.Contains(example.CustomerCode, File.ReadAllText(StandIns.SettingsFile));
                    }
                });
        }

        [Fact]
        public void Download_ReplacesHostTableWithCatalogParts()
        {
            new Serializer().WriteSettings(StandIns.Settings(StandIns.CatalogUrl + "{0}.xml?access-key={1}"));

            // A host whose culture writes decimals with a comma reads the catalog's prices the same.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            try
            {
                // A table name containing a closing bracket checks that the name is quoted and
                // escaped on its way to the database. Rows reads it back under the same name.
                StandIns.ShowDialog(new CalteLinService(), "Host]Parts", form =>
                    {
                        Assert.Equal("Finished saving parts.", StandIns.Download(form));
                        // A second download over the same table must still yield the three rows
                        // below rather than six, showing that saving replaces the table's contents
                        // instead of adding to them.
                        Assert.Equal("Finished saving parts.", StandIns.Download(form));
                    });
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = null;
            }

            Assert.Equal(new[]
                             {
                                 "1,'Northwind Fasteners and Fittings Supply Company, Industrial Division, Eastern Region Warehouse and Distribution Center, Buil'," +
                                 "'NF-1001','1001',12.5,'Hex bolt, 10 mm, zinc plated',15.99,0,'2024-03-15 10:30:00'",
                                 "2,'Contoso Tools','CT-22','2002',3.75,NULL,NULL,1,'2023-11-01 00:00:00'",
                                 "3,'Fabrikam','FB-300','3003',149,'Cordless drill, 18 V',199.95,0,'2025-01-20 08:15:45'"
                             },
                         StandIns.Rows("Host]Parts"));
        }

        [Fact]
        public void ShowDialog_SavesTypedSettingsOnCloseAndShowsThemNextTime()
        {
            File.Delete(StandIns.SettingsFile);
            // The typed values and ValidateChildren run inside Invoke because the script runs off
            // the UI thread, and the controls may only be touched on the thread that owns the
            // form.
            StandIns.ShowDialog(new CalteLinService(), "Parts", form => form.Invoke(new System.Action(() =>
                {
                    form.Controls["_CustomerCodeText"].Text = "222";
                    form.Controls["_CustomerIdText"].Text = "typed-id";
                    form.Controls["_UrlText"].Text = "http://typed/{0}/{1}";
                    form.ValidateChildren();
                })));

            var saved = File.ReadAllText(StandIns.SettingsFile);
            // The saved file may hold only the typed settings, never the host's connection string
            // or table name.
            Assert.DoesNotContain(StandIns.ConnectionString, saved);
            Assert.DoesNotContain("Parts", saved);
            StandIns.ShowDialog(new CalteLinService(), "Parts", form =>
                {
                    Assert.Equal("222", StandIns.Text(form, "_CustomerCodeText"));
                    Assert.Equal("typed-id", StandIns.Text(form, "_CustomerIdText"));
                    Assert.Equal("http://typed/{0}/{1}", StandIns.Text(form, "_UrlText"));
                });
        }

        [Fact]
        public void ClosingTheDialog_RaisesFinishedDownloading()
        {
            var service = new CalteLinService();
            var raised = 0;
            service.FinishedDownloading += () => raised++;

            // The event must not fire while the dialog is open, only once after it closes.
            StandIns.ShowDialog(service, "Parts", form => Assert.Equal(0, raised));

            Assert.Equal(1, raised);
        }

        [Fact]
        public void FailedDownload_ShowsDownloadErrorAndEnablesInput()
        {
            new Serializer().WriteSettings(StandIns.Settings(StandIns.CatalogUrl + "missing/{0}"));

            StandIns.ShowDialog(new CalteLinService(), "Parts", form =>
                Assert.Equal("An error occurred while downloading. Verify your settings and try again.", StandIns.Download(form)));
        }
    }
}
