// Stand-in for the setup library (Evritra.Vantage.SetupUtility): folder and file helpers, and the
// loader that runs an add-in's own AddinInstaller.dll.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Evritra.VantageService.Utilities;

namespace Evritra.Vantage.SetupUtility.Utilities
{
    public static class DirectoryUtil
    {
        public static bool CreateFolderIfNotExisted(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Failed to create " + path + ", " + e.Message);
            }

            return Directory.Exists(path);
        }

        public static void CopyFolder(string source, string dest)
        {
            Directory.CreateDirectory(dest);
            foreach (var file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), true);
            }

            foreach (var folder in Directory.GetDirectories(source))
            {
                CopyFolder(folder, Path.Combine(dest, Path.GetFileName(folder)));
            }
        }

        public static void TryDeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Failed to delete " + path + ", " + e.Message);
            }
        }
    }

    public static class FileUtil
    {
        public static void Copy(string source, string dest)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            File.Copy(source, dest, true);
        }
    }
}

namespace Evritra.Vantage.SetupUtility.Addin
{
    /// <summary>
    /// Loads an add-in's own installer assembly by its path, so that add-ins whose installers share an
    /// assembly name each run their own code, and calls its Install or Uninstall.
    /// </summary>
    public class AddinInstallationLoader : IDisposable
    {
        private object installer;
        private MethodInfo install;
        private MethodInfo uninstall;

        public AddinInstallationLoader(string installerPath)
        {
            var assembly = Assembly.LoadFile(Path.GetFullPath(installerPath));
            foreach (var type in assembly.GetExportedTypes())
            {
                install = type.GetMethod("Install", new[] { typeof(string) });
                uninstall = type.GetMethod("Uninstall", Type.EmptyTypes);
                if (type.IsClass && !type.IsAbstract && install != null && uninstall != null)
                {
                    installer = Activator.CreateInstance(type);
                    return;
                }
            }

            throw new InvalidOperationException("No installer class in " + installerPath);
        }

        public void Install(string previousVersion) => Invoke(install, previousVersion);

        public void Uninstall() => Invoke(uninstall);

        public void Dispose()
        {
            installer = null;
        }

        private void Invoke(MethodInfo method, params object[] args)
        {
            try
            {
                method.Invoke(installer, args);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }
}
