// Stand-in for the service's process helpers (Evritra.VantageService.Utilities: Impersonate.ImpersonateHelper,
// ProcessUtil.ProcessLauncher). There is no signed-in user's session to start a program in here:
// the launcher starts it as this user.
using System;
using System.Diagnostics;
using System.Security.Principal;

namespace Evritra.VantageService.Utilities.Impersonate
{
    public static class ImpersonateHelper
    {
        public static bool IsSystem() => WindowsIdentity.GetCurrent().IsSystem;
    }
}

namespace Evritra.VantageService.Utilities.ProcessUtil
{
    public class ProcessLauncher : IDisposable
    {
        public Process LaunchUserProcess(string app, string args, string workingDirectory, bool visible, bool elevated)
        {
            return Process.Start(new ProcessStartInfo(app, args)
            {
                UseShellExecute = false,
                CreateNoWindow = !visible,
                WorkingDirectory = workingDirectory ?? string.Empty,
            });
        }

        public void Dispose()
        {
        }
    }
}
