/*
 * The COM interface through which a client opens the download dialog with its connection string
 * and table name.
 */
using System.Runtime.InteropServices;

namespace CalteLin
{
    [Guid("E9064F9A-6003-43B5-8D4C-2F5660263D22")]
    public interface IDownloadService
    {
        void ShowDialog(string connectionString, string insertTableName);
    }
}
