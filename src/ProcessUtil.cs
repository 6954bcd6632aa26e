/*
 * Starts a process at the user's privilege level from this possibly elevated installer. Under the
 * SYSTEM account it delegates to ProcessLauncher. Otherwise it creates the process with the
 * desktop shell's process as parent through an extended startup attribute, so the child takes the
 * shell's token instead of this process's. The returned Process is then looked up by the new
 * process id.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Evritra.VantageService.Utilities.Impersonate;
using Vanara.PInvoke;

namespace Evritra.Vantage.AddinInstaller
{
    internal static class ProcessUtil
    {
        /// <summary>
        /// visible chooses a new console over no window, and only in the non-SYSTEM path; the
        /// SYSTEM path ignores it.
        /// </summary>
        public static Process CreateDeElevateProcess(string app, string args, bool visible = false)
        {
            Process ret;
            if (ImpersonateHelper.IsSystem())
            {
                using (var launcher = new VantageService.Utilities.ProcessUtil.ProcessLauncher())
                {
                    ret = launcher.LaunchUserProcess(app, args, null, false, false);
                }
            }
            else
            {

                // GetShellWindow returns the desktop shell's window, and the process that owns it
                // becomes the new process's parent.
                User32.GetWindowThreadProcessId(User32.GetShellWindow(), out var id);
                var shellProcess = Kernel32.OpenProcess((uint)Kernel32.ProcessAccess.PROCESS_CREATE_PROCESS, false, id);
                var startupInfo = new Kernel32.STARTUPINFOEX
                {
                    StartupInfo = { cb = (uint)Marshal.SizeOf<Kernel32.STARTUPINFOEX>() }
                };

                SizeT sizeOfAttributeList = 0;
                // The first call only reports the buffer size needed for one attribute; the second
                // call initializes the allocated buffer.
                Kernel32.InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref sizeOfAttributeList);
                startupInfo.lpAttributeList = Marshal.AllocHGlobal((int)sizeOfAttributeList);
                Kernel32.InitializeProcThreadAttributeList(startupInfo.lpAttributeList, 1, 0, ref sizeOfAttributeList);
                // UpdateProcThreadAttribute takes a pointer to the handle value, so the handle is
                // written into its own unmanaged slot.
                var parentHandlePointer = Marshal.AllocHGlobal(IntPtr.Size);
                Marshal.WriteIntPtr(parentHandlePointer, shellProcess.DangerousGetHandle());

                Kernel32.UpdateProcThreadAttribute(startupInfo.lpAttributeList, 0, Kernel32.PROC_THREAD_ATTRIBUTE.PROC_THREAD_ATTRIBUTE_PARENT_PROCESS, parentHandlePointer, IntPtr.Size);

                Kernel32.CREATE_PROCESS dwCreationFlags = Kernel32.CREATE_PROCESS.EXTENDED_STARTUPINFO_PRESENT;
                dwCreationFlags |= visible ? Kernel32.CREATE_PROCESS.CREATE_NEW_CONSOLE : Kernel32.CREATE_PROCESS.CREATE_NO_WINDOW;

                StringBuilder appArgs = new StringBuilder();
                // With no application name passed, CreateProcess takes the executable from the
                // first token of the command line, and the quotes keep a path with spaces intact.
                // Example: app C:\Program Files\X\a.exe with args "/di Foo" gives "\"C:\Program
                // Files\X\a.exe\" /di Foo".
                appArgs.Append($"\"{app}\" ");

                appArgs.Append(args);

                Kernel32.SafePROCESS_INFORMATION procInfo;
                try
                {
                    // On failure this throws with the Win32 message, after the finally block has
                    // released the attribute list, both allocations and the shell handle.
                    if (!Kernel32.CreateProcess(null, appArgs, null, null, false, dwCreationFlags, null, null, ref startupInfo, out procInfo))
                    {
                        var e = Kernel32.GetLastError();
                        e.ThrowIfFailed(e.FormatMessage());
                    }
                }
                finally
                {
                    Kernel32.DeleteProcThreadAttributeList(startupInfo.lpAttributeList);
                    Marshal.FreeHGlobal(startupInfo.lpAttributeList);
                    Marshal.FreeHGlobal(parentHandlePointer);
                    shellProcess.Close();
                }

                // Looked up while procInfo.hProcess is still open, so the id cannot yet belong to another process.
                ret = Process.GetProcessById((int)procInfo.dwProcessId);
                // The thread and process handles from CreateProcess are closed here; the Process
                // object opened by GetProcessById holds its own.
                procInfo.hThread.Close();
                procInfo.hProcess.Close();
            }

            return ret;
        }
    }
}
