/*
 * Installs and removes Windows security catalog files through the wintrust catalog administrator
 * API, and checks whether a catalog file exists in the system CatRoot folder. AddCatalog and
 * RemoveCatalog each acquire an administrator context for the DriverActionVerify subsystem, make
 * one NativeMethods call, release the handles they obtained and log the outcome before returning a
 * success flag. IsCatInstall makes no native call and only checks for a file.
 */
using System;
using System.Runtime.InteropServices;
using Evritra.VantageService.Utilities;
using IO = System.IO;


namespace Evritra.Vantage.AddinInstaller
{
	internal static class CatalogFileUtil
	{
		/// <summary>
		/// Subsystem GUID for every context acquired here; the folder in IsCatInstall is named by
		/// the same GUID, so the two must change together.
		/// </summary>
		public static readonly Guid DriverActionVerify = new Guid("{f750e6c3-38ee-11d1-85e5-00c04fc295ee}");

		/// <summary>
		/// Adds strFilePart to the catalog
		/// </summary>
		public static bool AddCatalog(string strFullPath, string strFilePart)
		{
			IntPtr hcatadmin;
			if (!NativeMethods.CryptCATAdminAcquireContext(out hcatadmin, DriverActionVerify, 0))
			{
				LogUtil.Logger.Trace("CAPI Error: Unable to obtain catalog administrator context");
				return false;
			}

			// strFullPath is the catalog file to install and strFilePart the name it is stored
			// under; a zero handle means failure, and the admin context must still be released
			// before returning.
			IntPtr catinfo = NativeMethods.CryptCATAdminAddCatalog(hcatadmin, strFullPath, strFilePart, 0);
			if (catinfo == IntPtr.Zero)
			{
				NativeMethods.CryptCATAdminReleaseContext(hcatadmin, 0);
				LogUtil.Logger.Trace("CAPI Error: Unable to add catalog file" + strFilePart);
				return false;
			}
			// The catalog info handle is released first, while the admin context it came from is
			// still open, then the context itself.
			NativeMethods.CryptCATAdminReleaseCatalogContext(hcatadmin, catinfo, 0);
			NativeMethods.CryptCATAdminReleaseContext(hcatadmin, 0);
			LogUtil.Logger.Trace(strFilePart + " added successfully");
			return true;
		}

		public static bool RemoveCatalog(string strFile)
		{
			IntPtr hcatadmin;
			if (!NativeMethods.CryptCATAdminAcquireContext(out hcatadmin, DriverActionVerify, 0))
			{
				LogUtil.Logger.Trace("CAPI Error: Unable to obtain catalog administrator context");
				return false;
			}

			bool removed = NativeMethods.CryptCATAdminRemoveCatalog(hcatadmin, strFile, 0);
			if (!removed)
			{
				LogUtil.Logger.Trace("CAPI Error: Unable to remove catalog");
			}
			else
			{
				LogUtil.Logger.Trace(strFile + " removed successfully");
			}

			// The context is released whether or not removal succeeded; the returned flag reflects
			// only the removal call.
			if (hcatadmin != IntPtr.Zero)
			{
				NativeMethods.CryptCATAdminReleaseContext(hcatadmin, 0);
				LogUtil.Logger.Trace(strFile + " cleanup successfully");
			}
			return removed;
		}

		/// <summary>
		/// Builds a fixed path under the CatRoot folder named by the DriverActionVerify GUID and
		/// reports only whether that file exists.
		/// </summary>
		public static bool IsCatInstall(string strFilename)
		{
			string strPath = @"C:\Windows\System32\CatRoot\{F750E6C3-38EE-11D1-85E5-00C04FC295EE}\" + strFilename;
			return IO.File.Exists(strPath);
		}

		/// <summary>
		/// SetLastError lets a caller read Marshal.GetLastWin32Error after a false or zero result;
		/// the methods above only log.
		/// </summary>
		internal class NativeMethods
		{
			const string WintrustDll = "wintrust.dll";

			/// <summary>
			/// LPStruct marshals the Guid as a pointer to a GUID structure; every caller here
			/// passes 0 for flags.
			/// </summary>
			[DllImport(
				WintrustDll,
				SetLastError = true,
				CharSet = CharSet.Unicode,
				EntryPoint = "CryptCATAdminAcquireContext",
				ExactSpelling = false,
				PreserveSig = true)]
			public static extern bool CryptCATAdminAcquireContext(
				out IntPtr catAdminHandle,
				[In, MarshalAs(UnmanagedType.LPStruct)] Guid subsystem,
				[In] int flags);

			[DllImport(
				WintrustDll,
				SetLastError = true,
				CharSet = CharSet.Unicode,
				EntryPoint = "CryptCATAdminReleaseContext",
				ExactSpelling = false,
				PreserveSig = true)]
			public static extern bool CryptCATAdminReleaseContext(
				[In] IntPtr catAdminHandle,
				[In] int flags);

			[DllImport(
				WintrustDll,
				SetLastError = true,
				CharSet = CharSet.Unicode,
				EntryPoint = "CryptCATAdminReleaseCatalogContext",
				ExactSpelling = false,
				PreserveSig = true)]
			public static extern bool CryptCATAdminReleaseCatalogContext(
				[In] IntPtr catAdminHandle,
				[In] IntPtr catInfoHandle,
				[In] int flags);

			/// <summary>
			/// Returns IntPtr.Zero on failure; any non-zero handle must later be freed with
			/// CryptCATAdminReleaseCatalogContext.
			/// </summary>
			[DllImport(
				WintrustDll,
				SetLastError = true,
				CharSet = CharSet.Unicode,
				EntryPoint = "CryptCATAdminAddCatalog",
				ExactSpelling = false,
				PreserveSig = true)]
			public static extern IntPtr CryptCATAdminAddCatalog(
				[In] IntPtr catAdminHandle,
				[In, MarshalAs(UnmanagedType.LPWStr)] string strFile,
				[In, MarshalAs(UnmanagedType.LPWStr)] string strBase,
				[In] int flags);

			[DllImport(
				WintrustDll,
				SetLastError = true,
				CharSet = CharSet.Unicode,
				EntryPoint = "CryptCATAdminRemoveCatalog",
				ExactSpelling = false,
				PreserveSig = true)]
			public static extern bool CryptCATAdminRemoveCatalog(
				[In] IntPtr catAdminHandle,
				[In, MarshalAs(UnmanagedType.LPWStr)] string strFile,
				[In] int flags);
		}
	}
}
