// Stand-in for the service's configuration paths (Evritra.VantageService.Utilities.VantageConfigUtil):
// the folders lie under %ProgramData%\Evritra\Vantage.
using System;

namespace Evritra.VantageService.Utilities
{
    public static class VantageConfigUtil
    {
        public static string AddinRootFolder => VantageRoot + "\\Addins";

        public static string AddinConfigRoot => VantageRoot + "\\AddinConfig";

        internal static string VantageRoot =>
            (Environment.GetEnvironmentVariable("ProgramData") ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)) + "\\Evritra\\Vantage";
    }
}
