/*
 * Hands an add-in's catalog files to CatalogFileUtil and takes them back out of the store. Each
 * stored name is built from the catalog's file name and the name of the folder that holds it.
 * InstallAddinCatalog adds one catalog. RemoveAddinCatalogs walks the version folders under the
 * add-in's folder in the add-in root and removes the stored entry for each .cat file, skipping the
 * folder named keepVersion. Both go through GetStoreName, so a catalog is only found again while
 * it lies in the folder it was installed from.
 */
using System.IO;
using Evritra.Vantage.AddinInstaller;
using Evritra.VantageService.Utilities;

namespace Evritra.Vantage.Utilities.CVHelper.Catalog
{
    public static class AddinCatalogHelper
    {
        /// <summary>
        /// Adds the catalog to the store as "name_version.cat", version being its folder's name.
        /// </summary>
        public static void InstallAddinCatalog(FileInfo catalog)
        {
            CatalogFileUtil.AddCatalog(catalog.FullName, GetStoreName(catalog));
        }

        public static void RemoveAddinCatalogs(string addinName)
        {
            // A null keepVersion equals no folder name, so the catalogs of every version folder
            // are removed.
            RemoveAddinCatalogs(addinName, null);
        }

        /// <summary>
        /// Removes the catalogs of every version folder of the add-in but keepVersion's.
        /// </summary>
        public static void RemoveAddinCatalogs(string addinName, string keepVersion)
        {
            var addinFolder = new DirectoryInfo(VantageConfigUtil.AddinRootFolder + "\\" + addinName);
            if (!addinFolder.Exists)
            {
                // An add-in with no folder under the add-in root has nothing to remove, so this is
                // not an error.
                return;
            }

            foreach (var versionFolder in addinFolder.GetDirectories())
            {
                if (versionFolder.Name == keepVersion)
                {
                    continue;
                }

                foreach (var catalog in versionFolder.GetFiles("*.cat"))
                {
                    CatalogFileUtil.RemoveCatalog(GetStoreName(catalog));
                }
            }
        }

        private static string GetStoreName(FileInfo catalog)
        {
            return Path.GetFileNameWithoutExtension(catalog.Name) + "_" + catalog.Directory.Name + ".cat";
        }
    }
}
