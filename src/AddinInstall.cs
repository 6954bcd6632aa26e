/*
 * Runs each add-in's own installer library for its current version and then prunes the other
 * version folders under the add-in root. Execute(string[]) starts one background thread per add-in
 * name. Each thread resolves the manifest, preferring AddinManifest_.xml, and checks it with
 * CvHelper. It then locates <root>\<addin>\<version>\AddinInstaller.dll and passes the loader's
 * Install the name of another version folder. CleanUpAddinInstallations has to run after Execute,
 * because it deletes the non-current version folders that GetAddinPreviousVersion reads. Installer
 * and cleanup failures are logged per add-in rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Evritra.Vantage.SetupUtility.Addin;
using Evritra.Vantage.SetupUtility.Utilities;
using Evritra.Vantage.Utilities.CVHelper.Catalog;
using Evritra.Vantage.Utilities.CVHelper.Validation;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;

namespace Evritra.Vantage.AddinInstaller
{
    public class AddinInstall
    {
        /// <summary>
        /// Installer library file name expected inside each version folder; AddinUninstall builds
        /// its path from this constant too.
        /// </summary>
        internal const string AddinInstallerName = "AddinInstaller.dll";

        /// <summary>
        /// Returns true when no installed version can be read or when the incoming version is
        /// strictly greater. A missing folder, an unreadable manifest and an unparsable version all
        /// give null. Version compares component by component as numbers, so incoming "1.10.0"
        /// beats installed "1.2.0", while an equal version gives false. An incoming version string
        /// that Version cannot parse throws to the caller.
        /// </summary>
        public static bool ShouldInstall(AddinManifest addin)
        {
            var oldVersion = GetAddinInstalledVersion(addin.Name);

            return oldVersion == null || new Version(addin.Version) > oldVersion;
        }

        /// <summary>
        /// Joins wait up to 90 seconds each, one after another, so a whole run can take longer than
        /// 90 seconds. A thread still working after its join times out is abandoned, not stopped,
        /// because background threads do not keep the process alive.
        /// </summary>
        public static void Execute(string[] args)
        {
            CrashHelper.Setup();

            var threads = new List<Thread>(args.Length);

            foreach (var addin in args)
            {
                // In C# 5 and later the foreach variable is fresh on every iteration, so each
                // lambda installs its own add-in rather than the last one.
                var installThread = new Thread(() => { Execute(addin); })
                {
                    Name = addin + "-Install",
                    IsBackground = true,
                };
                installThread.Start();
                threads.Add(installThread);
            }

            foreach (var thread in threads)
            {
                thread.Join(TimeSpan.FromSeconds(90));
            }
        }

        public static void CleanUpAddinInstallations(List<string> addins)
        {
            foreach (var addin in addins)
            {
                CleanPreviousInstallation(addin);
            }
        }

        /// <summary>
        /// Keeps only the version folder named by the installed root manifest. Example: folder Foo
        /// holding 1.0.0 and 1.1.0, with a root manifest at version 1.1.0, ends with only 1.1.0.
        /// Unlike the install path, only AddinManifest.xml is read here, without the CvHelper
        /// check.
        /// </summary>
        private static void CleanPreviousInstallation(string addin)
        {
            try
            {
                var addinFolder = VantageConfigUtil.AddinRootFolder + "\\" + addin;
                var configFile = addinFolder + "\\AddinManifest.xml";
                
                // Compatible check: skip if the installed addin does not have runtime info config
                if (!File.Exists(configFile))
                {
                    // An add-in with no root manifest is left untouched, including all of its
                    // version folders.
                    return;
                }
                
                var manifest = AddinManifest.FromXml(File.ReadAllText(configFile));
                
                // invalidate old catalogs
                AddinCatalogHelper.RemoveAddinCatalogs(manifest.Name, manifest.Version);

                var directory = new DirectoryInfo(addinFolder);
                foreach (var childDir in directory.GetDirectories())
                {
                    // An exact ordinal match against the manifest's version text decides which
                    // folder survives.
                    if (childDir.Name != manifest.Version)
                    {
                        DirectoryUtil.TryDeleteDirectory(childDir.FullName);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
        }

        /// <summary>
        /// Returns quietly when there is no manifest, when the manifest fails the CvHelper check,
        /// or when the current version folder has no installer library. The loader is disposed
        /// right after Install returns.
        /// </summary>
        private static void Execute(string addin)
        {
            try
            {
                var addinFolder = VantageConfigUtil.AddinRootFolder + "\\" + addin;
                var manifest = LoadAddinManifest(addinFolder);

                if (manifest == null)
                {
                    return;
                }

                var installerPath = addinFolder + "\\" + manifest.Version + "\\" + AddinInstallerName;

                if (!File.Exists(installerPath))
                {
                    return;
                }
                
                LogUtil.Logger.Trace("Executing Installer of " + addin);
                // Must be read before cleanup removes the other folders; null when the current
                // version folder is the only subfolder.
                var previousVersion = GetAddinPreviousVersion(addinFolder, manifest.Version);
                using (var loader = new AddinInstallationLoader(installerPath))
                {
                    loader.Install(previousVersion);
                }
                
                LogUtil.Logger.Trace("Finished Executing Installer of " + addin);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
        }

        /// <summary>
        /// Returns null for a missing manifest, or for one CvHelper rejects, logging the rejection
        /// with its message. Parse errors from FromXml propagate to Execute's catch.
        /// </summary>
        private static AddinManifest LoadAddinManifest(string addinFolder)
        {
            var manifestFile = GetManifestPath(addinFolder);
            if (string.IsNullOrEmpty(manifestFile))
            {
                return null;
            }

            var xml = File.ReadAllText(manifestFile);
            if (!CvHelper.IsXmlStringTrusted(xml, out var message))
            {
                LogUtil.Logger.Warn("Addin Validation failed, Manifest file is not trusted: " + manifestFile + ", " + message);
                return null;
            }

            return AddinManifest.FromXml(xml);
        }

        private static string GetManifestPath(string addinFolder)
        {
            // AddinManifest_.xml takes precedence over AddinManifest.xml when both exist; null
            // means neither exists.
            var configFile = Path.Combine(addinFolder, "AddinManifest_.xml");
            if (File.Exists(configFile))
            {
                return configFile;
            }

            configFile = Path.Combine(addinFolder, "AddinManifest.xml");
            if (File.Exists(configFile))
            {
                return configFile;
            }

            return null;
        }

        private static Version GetAddinInstalledVersion(string addinName)
        {
            try
            {
                // Any failure here is swallowed, so the caller sees null and treats the add-in as
                // not installed. That covers a missing folder or file, bad XML or an unparsable
                // version.
                return new Version(AddinManifest.FromXml(File.ReadAllText(VantageConfigUtil.AddinRootFolder + "\\" + addinName + "\\AddinManifest.xml")).Version);
            }
            catch (Exception)
            {
                // ignored
            }
            return null;
        }

        /// <summary>
        /// Returns the first subdirectory whose name differs from currentVersion, in whatever order
        /// GetDirectories yields them. With folders 1.0.0 and 1.1.0 and current 1.1.0 it returns
        /// "1.0.0". With three or more folders only one is reported, and any non-version folder
        /// counts as well.
        /// </summary>
        private static string GetAddinPreviousVersion(string addinFolder, string currentVersion)
        {
            try
            {
                var dir = new DirectoryInfo(addinFolder);
                var dirs = dir.GetDirectories();
                foreach (var child in dirs)
                {
                    if (!child.Name.Equals(currentVersion))
                    {
                        return child.Name;
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
            return null;
        }
    }
}
