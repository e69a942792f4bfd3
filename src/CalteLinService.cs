/*
 * Exposes a COM-visible service that opens a modal download dialog filled with settings read from
 * disk plus the caller's connection string and target table. When the user clicks Download, the
 * download runs on a background task. On success a continuation passes the parsed XML to the
 * inserter, and further continuations report a failed download or the insert result through the
 * form's progress display. When the form closes, the FinishedDownloading COM event is raised, the
 * edited settings are written back, and both handlers are detached before the form is disposed.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalteLin
{
    /// <summary>
    /// ComSourceInterfaces ties the FinishedDownloading event to the IDownloadEvents method of the
    /// same name, which is how COM clients receive it.
    /// </summary>
    [Guid("C3698BE6-3387-449C-AB67-A5C6353CD054"),
     ComSourceInterfaces(typeof (IDownloadEvents)),
     ClassInterface(ClassInterfaceType.None),
     ComVisible(true)]
    public class CalteLinService : IDownloadService
    {
        public void ShowDialog(string connectionString, string insertTableName)
        {
            // The two caller-supplied values overwrite the loaded ones because they are never
            // serialized and must come from each call.
            var settings = _TryReadSettings();
            settings.ConnectionString = connectionString;
            settings.TableName = insertTableName;

            var form = new DownloadForm {Settings = settings};
            form.DownloadClicked += _HandleDownloadClicked;
            form.FormClosed += _HandleFormClosed;

            // Blocks until the form closes, while the download and insert work runs on background
            // tasks.
            form.ShowDialog();
        }

        private static DownloadSettings _TryReadSettings()
        {
            try
            {
                var reader = new Serializer();
                return reader.ReadSettings();
            }
            catch (Exception)
            {
                // Any failure, such as a malformed settings file, yields placeholder values
                // instead of stopping the dialog from opening.
                return DownloadSettings.NewExampleSettings();
            }
        }

        private void _HandleFormClosed(object sender, FormClosedEventArgs e)
        {
            // Raised before the sender check, so COM listeners are notified even when the sender
            // is not a DownloadForm.
            if (FinishedDownloading != null)
            {
                FinishedDownloading();
            }

            var form = sender as DownloadForm;
            if (form == null)
            {
                return;
            }

            // Saves whatever the bound text boxes last wrote into Settings, then detaches both
            // handlers before disposal.
            _TrySaveSettings(form.Settings);
            form.DownloadClicked -= _HandleDownloadClicked;
            form.FormClosed -= _HandleFormClosed;
            form.Dispose();
        }

        private void _HandleDownloadClicked(object sender, EventArgs e)
        {
            var form = sender as DownloadForm;
            if (form == null)
            {
                return;
            }

            _Go(form);
        }

        private void _Go(DownloadForm form)
        {
            // Uses the default showSpinner of true, which disables the inputs and the button until
            // a later call passes false.
            form.ShowProgress("Downloading ...");

            var settings = form.Settings;
            var taskFactory = new TaskFactory();
            // The continuations run on thread-pool threads, so every UI update goes through
            // ShowProgress, which marshals to the UI thread.
            var download = taskFactory.StartNew(
                () => new PartsDownloader().GetResponse(settings));
            // Runs only if the download completed without throwing, so reading t.Result cannot
            // rethrow the download's exception.
            var insert = download.ContinueWith(t =>
                                                   {
                                                       form.ShowProgress("Finished downloading. Saving parts ...");
                                                       return new PartsInserter().Insert(
                                                           settings.ConnectionString,
                                                           settings.TableName,
                                                           t.Result);
                                                   },
                                               TaskContinuationOptions.OnlyOnRanToCompletion);
            // A faulted download cancels the insert continuation, so this separate continuation is
            // what re-enables the form after a download error.
            download.ContinueWith(
                t => form.ShowProgress("An error occurred while downloading. Verify your settings and try again.", showSpinner: false),
                TaskContinuationOptions.OnlyOnFaulted);
            // Insert reports its own errors as false rather than throwing, so this branch shows a
            // message for both outcomes and re-enables the inputs.
            insert.ContinueWith(
                t =>
                    {
                        var message = t.Result
                                          ? "Finished saving parts."
                                          : "An error occurred saving parts.";
                        form.ShowProgress(message, showSpinner: false);
                    },
                TaskContinuationOptions.OnlyOnRanToCompletion);
        }

        /// <summary>
        /// Swallows every exception so a failure to write the file never stops the form from
        /// finishing its close handling.
        /// </summary>
        private void _TrySaveSettings(DownloadSettings settings)
        {
            try
            {
                var writer = new Serializer();
                writer.WriteSettings(settings);
            }
            catch (Exception)
            {
            }
        }

        public event VoidDelegate FinishedDownloading;
    }
}
