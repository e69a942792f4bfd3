/*
 * A dispatch-only COM source interface whose method name matches the service's FinishedDownloading
 * event, so COM clients can sink it.
 */
using System.Runtime.InteropServices;

namespace CalteLin
{
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch),
     Guid("36BCEF3C-A3A8-4836-9A0F-7F5916C9DA4B"),
     ComVisible(true)]
    public interface IDownloadEvents
    {
        void FinishedDownloading();
    }
}
