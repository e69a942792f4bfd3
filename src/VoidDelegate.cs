/*
 * The parameterless delegate type used for the service's FinishedDownloading event.
 */
using System.Runtime.InteropServices;

namespace CalteLin
{
    [ComVisible(false)]
    public delegate void VoidDelegate();
}
