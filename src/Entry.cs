/*
 * Command-line entry point that dispatches on the first argument to install, update, uninstall or
 * file-removal routines. Install and update copy manifests and catalogs into place and sort
 * add-ins by RunAs into the static UserAddins and SystemAddins lists. System add-ins' installers
 * then run in this process, while a de-elevated copy of this executable handles user add-ins
 * through /di or /dr. Removal follows the same split and ends by launching another copy with /DEL
 * to delete the files. Outside /di and /dr, the CV bypass is set and the parent process must pass
 * a check first, and each dispatched mode ends by killing the current process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Evritra.Vantage.ConfigService.ConfigService;
using Evritra.Vantage.SetupUtility.Utilities;
using Evritra.Vantage.Utilities.CVHelper;
using Evritra.Vantage.Utilities.CVHelper.Catalog;
using Evritra.Vantage.Utilities.CVHelper.Validation;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.DeviceInformation;

namespace Evritra.Vantage.AddinInstaller
{
    public class Entry
    {
        /// <summary>
        /// Path of this executable, reused to relaunch itself with /di, /dr and /DEL.
        /// </summary>
        private static readonly string InstallerPath = typeof(Entry).Assembly.Location;

        /// <summary>
        /// Filled by the install, update and removal routines and read later by
        /// CreateUserExecutionTask. A process runs only one mode, so the lists start empty each
        /// time.
        /// </summary>
        private static readonly List<string> UserAddins = new List<string>();
        private static readonly List<string> SystemAddins = new List<string>();

        // Imc tag location
        private const string TagLocation = @"HKLM\SOFTWARE\Evritra\ImController\Applicability\Tags";

        // first install catalog registry item
        private const string VantageServiceKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Evritra\VantageService";
        /// <summary>
        /// Both values must read as true for InitialCatalogInstallation to be skipped.
        /// </summary>
        private const string SacSupportValueName = "SACSupportV4";
        private const string SacSupportValueNameV42 = "SACSupportV4_2";
        public static void Main(string[] args)
        {
            // With no arguments nothing is logged or run.
            if (args.Length < 1)
            {
                return;
            }

            LogUtil.Logger.Setup("AddinInstaller");
            LogUtil.Logger.Trace(string.Join(",", args));

            string mode = args[0];

            // to support addin developer for testing only
            if (!Regex.IsMatch(mode, "/d[ir]"))
            {
                // bypass cv only when try to install or update, otherwise follow preference settings
                CvHelper.SetBypassCv(CvHelper.ShouldBypassCv());
            }

            // verify vantagesvc.exe
            if (!Regex.IsMatch(mode, "/d[ir]"))
            {
                // The regex is unanchored and case-sensitive, so any mode containing "/di" or
                // "/dr" skips this check, while "/DEL" goes through it. When RemoveAllFiles
                // launches /DEL, the parent being checked is that installer instance.
                if (!Process.GetCurrentProcess().IsParentProcessTrusted())
                {
                    LogUtil.Logger.Fatal("Parent Process not trusted");
                    return;
                }
            }

            // restArgs drops the mode; /installFrom and /update read args[1] directly instead.
            var restArgs = args.Skip(1).ToArray();
            switch (mode)
            {
                case "/installFrom":
                    InitialCatalogInstallation();
                    InstallFrom(args[1]);
                    break;
                case "/update":
                    InitialCatalogInstallation();

                    // Prepare update preload
                    PrepareUpdateForSpecificAddins(args[1]);

                    // Runs after staging, so folders added by PrepareUpdateForSpecificAddins are
                    // processed in the same pass.
                    LegacyUpdate(args[1]);
                    break;
                case "/fullUninstall":
                    FullUninstall();
                    break;
                case "/removeInapplicables":
                    RemoveInapplicableAddins(restArgs);
                    break;
                case "/di":
                    AddinInstall.Execute(restArgs);
                    break;
                case "/dr":
                    AddinUninstall.Execute(restArgs);
                    break;
                case "/DEL":
                    DeleteAll(restArgs);
                    break;
            }

            // Ends the process at once, which also stops any background installer threads or
            // in-process tasks still running after their timeouts.
            Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// Stages a ready update for each add-in in the cloud config's InstallAddinList whose
        /// install folder has more than one subfolder, for example Foo holding 1.0.0 and 1.1.0.
        /// LegacyUpdate then copies that manifest back over itself and reruns the current version's
        /// installer, passing the other folder as the previous version. Cleanup then deletes that
        /// other folder.
        /// </summary>
        private static void PrepareUpdateForSpecificAddins(string updateRoot)
        {
            using (var vantageConfigService = new VantageConfigService())
            {
                var cloudConfig = vantageConfigService.GetVantageServiceCloudConfig();
                var installAddinList = cloudConfig.InstallAddinList;
                if (installAddinList == null)
                {
                    return;
                }

                foreach (var addin in installAddinList)
                {
                    string installDir = VantageConfigUtil.AddinRootFolder + "\\" + addin;
                    if (Directory.Exists(installDir) && Directory.GetDirectories(installDir).Length > 1)
                    {
                        AddToUpdateFolder(updateRoot, addin);
                    }
                }
            }
        }

        /// <summary>
        /// An existing State file means the folder is already staged, so it is left alone.
        /// Otherwise the folder is created, State is set to "ready" and the installed root manifest
        /// is copied in. State is written before the copy, so a failed copy leaves a ready folder
        /// without a manifest, which LegacyUpdate logs and skips.
        /// </summary>
        private static void AddToUpdateFolder(string updateRoot, string addin)
        {
            try
            {
                var updateFolder = Path.Combine(updateRoot, addin);
                
                var stateFile = new FileInfo(updateFolder + "\\State");
                if (stateFile.Exists)
                {
                    return;
                }

                if (!DirectoryUtil.CreateFolderIfNotExisted(updateFolder))
                {
                    return;
                }

                File.WriteAllText(stateFile.FullName, "ready");
                var src = VantageConfigUtil.AddinRootFolder + "\\" + addin + "\\AddinManifest.xml";
                var dest = updateFolder + "\\AddinManifest.xml";
                FileUtil.Copy(src, dest);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message ?? "");
            }
        }

        /// <summary>
        /// Kills the process that ParentProcessId names before deleting files. When launched by
        /// RemoveAllFiles, that is the installer instance waiting on this one. A failure to kill is
        /// logged, and deletion still goes ahead.
        /// </summary>
        private static void DeleteAll(string[] args)
        {
            try
            {
                // terminate helper process in order to unlock manifests completely
                try
                {
                    var pid = Process.GetCurrentProcess().ParentProcessId();
                    using (var helperProcess = Process.GetProcessById(pid))
                    {
                        helperProcess.Kill();
                    }
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Warn(e.Message);
                }

                AddinUninstall.RemoveAddinFiles(args);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
        }

        /// <summary>
        /// Handles each applicable add-in whose source manifest passes CvHelper and carries a newer
        /// version. It copies the whole add-in folder into the add-in root, installs the catalog
        /// and records the RunAs. Add-ins failing any check are skipped silently.
        /// </summary>
        private static void InstallFrom(string addinsFolder)
        {
            LogUtil.Logger.Trace("Start to install from " + addinsFolder);
            try
            {
                using (var vantageConfigService = new VantageConfigService())
                {
                    var applicableAddins = vantageConfigService.GetApplicableAddins();
                    foreach (var addin in applicableAddins)
                    {
                        string manifestPath = addinsFolder + "\\" + addin + "\\AddinManifest.xml";
                        if (!File.Exists(manifestPath))
                        {
                            continue;
                        }

                        string manifestContent = File.ReadAllText(manifestPath, Encoding.UTF8);
                        if (!CvHelper.IsXmlStringTrusted(manifestContent, out _))
                        {
                            continue;
                        }

                        var manifest = AddinManifest.FromXml(manifestContent);
                        if (!AddinInstall.ShouldInstall(manifest))
                        {
                            continue;
                        }

                        string destFolder = VantageConfigUtil.AddinRootFolder + "\\" + addin;
                        DirectoryUtil.CopyFolder(addinsFolder + "\\" + addin, destFolder);
                        // Example: source Foo\1.2.0\AddinManifest.xml, if present, overwrites
                        // Foo\AddinManifest.xml, which the later version lookup, cleanup and
                        // uninstall read.
                        var updateManifest = destFolder + "\\" + manifest.Version + "\\AddinManifest.xml";
                        if (File.Exists(updateManifest))
                        {
                            File.Copy(updateManifest, destFolder + "\\AddinManifest.xml", true);
                        }

                        InstallAddinCatalog(manifest);

                        switch (manifest.RunAs)
                        {
                            case RunAs.Software:
                                UserAddins.Add(addin);
                                break;
                            case RunAs.System:
                                SystemAddins.Add(addin);
                                break;
                        }
                    }

                    // The user task starts before the system installers, so both run at the same
                    // time; UserAddins is complete by this point. This wait has no timeout, unlike
                    // update (90 seconds) and removal (30 seconds).
                    var updateTask = CreateUserExecutionTask("/di");
                    AddinInstall.Execute(SystemAddins.ToArray());
                    updateTask.Wait();

                    // Cleanup comes only after the installers finish or their joins time out,
                    // because they are given the previous version folder.
                    AddinInstall.CleanUpAddinInstallations(SystemAddins);
                    AddinInstall.CleanUpAddinInstallations(UserAddins);
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
        }

        /// <summary>
        /// Processes every subfolder of updateRoot whose State is ready. The folder name picks the
        /// install location, the staged manifest is copied over the installed root manifest and its
        /// catalog is installed. A failing folder is logged and the rest continue.
        /// </summary>
        private static void LegacyUpdate(string updateRoot)
        {
            try
            {
                LogUtil.Logger.Trace("Start to update from " + updateRoot);
                var updateDir = new DirectoryInfo(updateRoot);
                if (!updateDir.Exists)
                {
                    return;
                }

                foreach (var dir in updateDir.GetDirectories())
                {
                    if (!AddinUpdate.IsReady(dir))
                    {
                        continue;
                    }

                    try
                    {
                        var src = dir.FullName + "\\AddinManifest.xml";
                        var dest = VantageConfigUtil.AddinRootFolder + "\\" + dir.Name + "\\AddinManifest.xml";
                        var manifest = AddinManifest.FromXml(File.ReadAllText(src, Encoding.UTF8));

                        switch (manifest.RunAs)
                        {
                            case RunAs.Software:
                                UserAddins.Add(manifest.Name);
                                break;
                            case RunAs.System:
                                SystemAddins.Add(manifest.Name);
                                break;
                        }

                        FileUtil.Copy(src, dest);

                        InstallAddinCatalog(manifest);
                    }
                    catch (Exception e)
                    {
                        LogUtil.Logger.Warn(e.Message);
                    }
                }

                var task = CreateUserExecutionTask("/di");
                AddinInstall.Execute(SystemAddins.ToArray());
                // If the user-side process outlasts 90 seconds, cleanup proceeds while it may
                // still be running.
                task.Wait(TimeSpan.FromSeconds(90));

                AddinInstall.CleanUpAddinInstallations(SystemAddins);
                AddinInstall.CleanUpAddinInstallations(UserAddins);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
        }

        /// <summary>
        /// Looks for &lt;root&gt;\&lt;Name&gt;\&lt;Version&gt;\&lt;Name&gt;.cat, for example Foo
        /// and 1.2.0 give ...\Foo\1.2.0\Foo.cat; nothing happens when the file is absent.
        /// </summary>
        private static void InstallAddinCatalog(AddinManifest addin)
        {
            var catalog = new FileInfo(Path.Combine(VantageConfigUtil.AddinRootFolder, addin.Name, addin.Version, addin.Name + ".cat"));

            if (catalog.Exists)
            {
                AddinCatalogHelper.InstallAddinCatalog(catalog);
            }
        }

        /// <summary>
        /// Treats every folder under the add-in root as an add-in to remove. isFullUninstall is
        /// passed, so settings tables are not cleared.
        /// </summary>
        private static void FullUninstall()
        {
            try
            {
                var dir = new DirectoryInfo(VantageConfigUtil.AddinRootFolder + "\\");
                var names = dir.GetDirectories().Select(it => it.Name).ToArray();
                RemoveInapplicableAddins(names, true);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
        }

        /// <summary>
        /// Manifests are read by folder name, but the lists and registry tag use manifest.Name. An
        /// add-in with an unreadable manifest gets no uninstaller run, yet its catalogs and files
        /// are still removed, because RemoveAllFiles uses the original names.
        /// </summary>
        private static void RemoveInapplicableAddins(string[] args, bool isFullUninstall = false)
        {
            try
            {
                foreach (var addin in args)
                {
                    try
                    {
                        var manifest = AddinManifest.FromXml(File.ReadAllText(VantageConfigUtil.AddinRootFolder + "\\" + addin + "\\AddinManifest.xml", Encoding.UTF8));

                        switch (manifest.RunAs)
                        {
                            case RunAs.Software:
                                UserAddins.Add(manifest.Name);
                                break;
                            case RunAs.System:
                                SystemAddins.Add(manifest.Name);
                                break;
                        }

                        RemoveAddinTagInImc(manifest.Name);
                    }
                    catch (Exception e)
                    {
                        LogUtil.Logger.Warn(e.Message);
                    }
                }

                var task = CreateUserExecutionTask("/dr");
                AddinUninstall.Execute(SystemAddins.ToArray());
                // Settings and files are removed after at most 30 seconds, even if the user-side
                // uninstall is still running.
                task.Wait(TimeSpan.FromSeconds(30));

                if (!isFullUninstall)
                {
                    AddinUninstall.ClearAddinSettings(args);
                }

                // Comes last because the uninstallers load AddinInstaller.dll from the folders
                // this removes.
                RemoveAllFiles(args);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
        }

        /// <summary>
        /// Deletes the value InstalledAddin_&lt;name&gt; under TagLocation, and only when the
        /// service checked by ServiceUtil is installed; any failure is logged, not thrown.
        /// </summary>
        private static void RemoveAddinTagInImc(string addinName)
        {
            try
            {
                if (!ServiceUtil.IsServiceInstalled("ImControllerService"))
                {
                    return;
                }

                Device.Registry.DeleteValue(TagLocation, "InstalledAddin_" + addinName, false);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("failed to remove tag for " + addinName + ", " + e.Message);
            }
        }

        private static void RemoveAllFiles(string[] addinNames)
        {
            RemoveAllAddinCatalogFiles(addinNames);
            // File deletion happens in a separate /DEL process, with the add-in names passed
            // space-separated on its command line.
            Process.Start(InstallerPath, "/DEL " + string.Join(" ", addinNames))?.WaitForExit();
        }

        private static void RemoveAllAddinCatalogFiles(string[] addinNames)
        {
            foreach (var addinName in addinNames)
            {
                AddinCatalogHelper.RemoveAddinCatalogs(addinName);
            }
        }

        /// <summary>
        /// The lambda reads UserAddins when it runs, not when it is created, so callers must finish
        /// filling the list first. With no user add-ins it does nothing. Otherwise it launches this
        /// executable de-elevated as "&lt;command&gt; name1 name2" and waits for it to exit.
        /// </summary>
        private static Task CreateUserExecutionTask(string command)
        {
            return Task.Run(() =>
            {
                try
                {
                    if (UserAddins.Any())
                    {
                        ProcessUtil.CreateDeElevateProcess(InstallerPath, command + " " + string.Join(" ", UserAddins))?.WaitForExit();
                    }
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Warn(e.Message);
                }
            });
        }

        /// <summary>
        /// Unless both registry flags read as true, every *Addin.cat anywhere under the add-in root
        /// is installed and both flags are then written. Any error, including a missing root
        /// folder, is ignored and leaves the flags unset, so the next run tries again.
        /// </summary>
        private static void InitialCatalogInstallation()
        {
            try
            {
                if (!IsSACSupportFlagSet())
                {
                    var catalogs = Directory.GetFiles(VantageConfigUtil.AddinRootFolder, "*Addin.cat", SearchOption.AllDirectories);
                    foreach (var catalog in catalogs)
                    {
                        // first time install catalog regardless of whether cv is enabled or not
                        AddinCatalogHelper.InstallAddinCatalog(new FileInfo(catalog));
                    }

                    SetFirstInstallCat();
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Both values must parse with bool.TryParse, which accepts "true" in any case, and both
        /// must be true. Example: V4 "true" with V4_2 missing returns false, so the catalogs are
        /// installed again.
        /// </summary>
        private static bool IsSACSupportFlagSet()
        {
            try
            {
                var isSet = Device.Registry.QueryValue(VantageServiceKey, SacSupportValueName, true);
                var isSetV42 = Device.Registry.QueryValue(VantageServiceKey, SacSupportValueNameV42, true);
                if (bool.TryParse(isSet, out var sacSupport) && bool.TryParse(isSetV42, out var sacSupportV42))
                {
                    return sacSupport && sacSupportV42;
                }
            }
            catch
            {
                // ignore
            }

            return false;
        }

        private static void SetFirstInstallCat()
        {
            try
            {
                // Writes both flags as the string "true"; if writing fails the error is ignored
                // and the next run repeats the catalog install.
                Device.Registry.WriteValue(VantageServiceKey, SacSupportValueName,
                    "true", true, RegistryUtil.RegistryValueType.String);

                Device.Registry.WriteValue(VantageServiceKey, SacSupportValueNameV42,
                    "true", true, RegistryUtil.RegistryValueType.String);
            }
            catch
            {
                // ignore
            }
        }
    }
}
