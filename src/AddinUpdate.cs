/*
 * Decides whether a staged update folder is ready by reading the State marker file that
 * Entry.AddToUpdateFolder writes.
 */
using System;
using System.IO;
using Evritra.VantageService.Utilities;

namespace Evritra.Vantage.AddinInstaller
{
    public class AddinUpdate
    {
        public static bool IsReady(DirectoryInfo directory)
        {
            try
            {
                // True only when State holds exactly "ready" in any letter case. There is no
                // trimming, so "ready\r\n" is false, and a missing or unreadable file is logged at
                // debug level and reported as false.
                return File.ReadAllText(directory.FullName + "\\State").Equals("ready", StringComparison.InvariantCultureIgnoreCase);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Debug("Failed to get ready state, " + e.Message);
            }

            return false;
        }
    }
}
