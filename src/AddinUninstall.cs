/*
 * Runs each add-in's uninstall logic and removes what it leaves behind: its folder trees and its
 * settings table. Execute(string[]) mirrors AddinInstall.Execute with one background thread per
 * add-in. Each thread loads the root AddinManifest.xml, checks it with CvHelper and calls
 * Uninstall on the loader for the current version's installer library. RemoveAddinFiles and
 * ClearAddinSettings are separate calls, and the uninstall step needs the installer library still
 * on disk. Execute and ClearAddinSettings log failures per add-in and move on.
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
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.Contract.LocalConfig;
using Environment = System.Environment;

namespace Evritra.Vantage.AddinInstaller
{
    public class AddinUninstall
    {
        /// <summary>
        /// Same threading and 90-second per-join limit as AddinInstall.Execute; an uninstall that
        /// overruns keeps going on a background thread until the process ends.
        /// </summary>
        public static void Execute(string[] args)
        {
            CrashHelper.Setup();

            var threads = new List<Thread>(args.Length);
            foreach (var addin in args)
            {
                var uninstallThread = new Thread(() => { Execute(addin); })
                {
                    Name = addin + "-Uninstall",
                    IsBackground = true,
                };
                uninstallThread.Start();
                threads.Add(uninstallThread);
            }

            foreach (var thread in threads)
            {
                thread.Join(TimeSpan.FromSeconds(90));
            }
        }

        public static void RemoveAddinFiles(IEnumerable<string> addins)
        {
            // The per-user folder resolves against the profile of the account running this
            // process, so a run under SYSTEM reaches SYSTEM's profile, not the signed-in user's.
            var contentRoot = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Evritra\\Vantage\\AddinData";
            foreach (var addin in addins)
            {
                // Three trees are deleted for each name: the add-in root folder, the add-in config
                // root folder and the per-user AddinData folder.
                DirectoryUtil.TryDeleteDirectory(VantageConfigUtil.AddinRootFolder + "\\" + addin);
                DirectoryUtil.TryDeleteDirectory(VantageConfigUtil.AddinConfigRoot + "\\" + addin);
                DirectoryUtil.TryDeleteDirectory(contentRoot + "\\" + addin);
            }
        }

        /// <summary>
        /// Sends one request per add-in, in order; a failure for one add-in is logged inside
        /// DeleteDbTable and does not stop the rest.
        /// </summary>
        public static void ClearAddinSettings(string[] addins)
        {
            foreach (var addinName in addins)
            {
                LogUtil.Logger.Trace("Delete DbSetting info of " + addinName);
                DeleteDbTable(addinName);
            }
        }

        /// <summary>
        /// Only AddinManifest.xml is read here, not AddinManifest_.xml. Returns quietly when the
        /// manifest or installer library is missing or when the manifest fails the CvHelper check.
        /// </summary>
        private static void Execute(string addin)
        {
            try
            {
                var addinFolder = VantageConfigUtil.AddinRootFolder + "\\" + addin;
                var configFile = addinFolder + "\\AddinManifest.xml";
                if (!File.Exists(configFile))
                {
                    return;
                }

                var xml = File.ReadAllText(configFile);
                if (!CvHelper.IsXmlStringTrusted(xml, out var message))
                {
                    LogUtil.Logger.Warn("Addin Validation failed, Manifest file is not trusted: " + configFile + ", " + message);
                    return;
                }

                var manifest = AddinManifest.FromXml(xml);
                var installerPath = addinFolder + "\\" + manifest.Version + "\\" + AddinInstall.AddinInstallerName;

                if (!File.Exists(installerPath))
                {
                    return;
                }
                
                LogUtil.Logger.Trace("Executing UninstallScript of " + addin);
                
                using (var loader = new AddinInstallationLoader(installerPath))
                {
                    loader.Uninstall();
                }
                
                LogUtil.Logger.Trace("Finish UninstallScript of " + addin);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
        }

        private static void DeleteDbTable(string addinName)
        {
            try
            {
                var rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                // Serialized twice: the setting becomes JSON in Payload, then the whole Request
                // becomes JSON for MakeRequest. Only Component carries the add-in name; Key,
                // UserName and Value are single spaces.
                var input = new Request
                {
                    Command = "DeleteTable",
                    Contract = "Evritra.Vantage.AddinSetting",
                    Payload = new LocalSetting
                    {
                        Component = addinName,
                        Key = " ",
                        UserName = " ",
                        Value = " ",
                    }.ToJson(),
                };

                // The return value is not examined; only a thrown exception is logged.
                rpcClient.MakeRequest(input.ToJson());
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
        }
    }
}
