// Stand-in for the Vanara.PInvoke.User32 package, which is not served: the two user32.dll imports that
// ProcessUtil calls. Only its non-system branch calls them, which Windows alone reaches.
using System.Runtime.InteropServices;

namespace Vanara.PInvoke
{
    public static class User32
    {
        [DllImport("user32.dll")]
        public static extern HWND GetShellWindow();

        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint GetWindowThreadProcessId(HWND hWnd, out uint lpdwProcessId);
    }
}
