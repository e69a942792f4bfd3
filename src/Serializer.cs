/*
 * Loads and stores DownloadSettings as XML in one fixed file in the user's temp folder.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace CalteLin
{
    [ComVisible(false)]
    public class Serializer
    {
        private  string _Path;
        public Serializer()
        {
            _Path = Path.Combine(Path.GetTempPath(),
                           "DalroNia.CalteLin.config");

        }
        public DownloadSettings ReadSettings()
        {
            // On first use, the example settings are written out so the file exists next time; an
            // exception from that write reaches the caller.
            if (!File.Exists(_Path))
            {
                var settings = DownloadSettings.NewExampleSettings();
                WriteSettings(settings);
                return settings;
            }

            var serializer = new XmlSerializer(typeof (DownloadSettings));
            // FileShare.ReadWrite lets the read open the file even while another handle has it
            // open for writing.
            using (var reader = new FileStream(
                _Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return serializer.Deserialize(reader) as DownloadSettings;
            }
        }

        public void WriteSettings(DownloadSettings settings)
        {
            var serializer = new XmlSerializer(settings.GetType());
            // The StreamWriter creates or overwrites the file, so each save replaces the previous
            // contents entirely.
            using (var writer = new StreamWriter(_Path))
            {
                serializer.Serialize(writer, settings);
                writer.Close();
            }
        }
    }
}
