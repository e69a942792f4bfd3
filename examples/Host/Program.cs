using System;

namespace CalteLin.Host
{
    /// <summary>
    /// Plays the COM host's part, since there is no COM here: creates the service, listens for
    /// FinishedDownloading and opens the dialog with the connection string and table name given.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: Host.exe CONNECTION-STRING TABLE-NAME");
                Environment.Exit(2);
            }

            var service = new CalteLinService();
            service.FinishedDownloading += () => Console.WriteLine("Host: FinishedDownloading");
            service.ShowDialog(args[0], args[1]);
        }
    }
}
