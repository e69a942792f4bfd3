using System;
using System.IO;
using System.Xml;
using Xunit;

namespace CalteLin.Tests
{
    /// <summary>
    /// The rules and error paths that the dialog rests on.
    /// </summary>
    public class RuleTests
    {
        [Theory]
        [InlineData("<parts><item id='1'/></parts>")]
        [InlineData("<parts><part id='1'><price>cheap</price></part></parts>")]
        public void Insert_ReturnsFalseForCatalogItCannotSave(string xml)
        {
            var document = new XmlDocument();
            document.LoadXml(xml);

            Assert.False(new PartsInserter().Insert(StandIns.ConnectionString, "Rejected", document));
        }

        [Fact]
        public void Insert_WithNothingListening_ReturnsFalseAndWritesErrorFile()
        {
            File.Delete(StandIns.ErrorFile);
            var document = new XmlDocument();
            document.LoadXml("<parts><part id='1'/></parts>");

            // Nothing listens on loopback port 1, and the one-second timeout keeps the failed
            // connection attempt short.
            Assert.False(new PartsInserter().Insert("Data Source=127.0.0.1,1;Connect Timeout=1", "Parts", document));
            Assert.Contains("SqlException", File.ReadAllText(StandIns.ErrorFile));
        }

        [Theory]
        [InlineData("missing.xml")]
        [InlineData("plain.xml")]
        public void GetResponse_FaultsOnHttpErrorOrBodyThatIsNotXml(string path)
        {
            var settings = StandIns.Settings(StandIns.CatalogUrl + path);

            Assert.ThrowsAny<Exception>(() => new PartsDownloader().GetResponse(settings));
        }

        [Fact]
        public void GetFormattedUrl_PutsCodeAndIdIntoTemplate()
        {
            var settings = StandIns.Settings("http://host/{0}?key={1}");
            Assert.Equal("http://host/111?key=abc", settings.GetFormattedUrl());

            settings.UrlFormatString = "http://host/{2}";
            // Only two values are passed into the template, so index {2} has nothing to fill it.
            Assert.Throws<FormatException>(() => settings.GetFormattedUrl());
        }
    }
}
