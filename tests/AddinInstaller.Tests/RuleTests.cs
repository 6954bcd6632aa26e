using System.IO;
using System.Linq;
using Xunit;

namespace AddinInstaller.Tests
{
    /// <summary>
    /// The rules that the jobs rest on, through the built program.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void InstallFromInstallsOnlyNewerVersionsOfAddinsInTheFolder()
        {
            using (var machine = new Machine())
            {
                var packages = machine.Folder("packages");
                machine.Lay(machine.Addins, "SameAddin", "1.0.0.0");
                machine.Lay(packages, "SameAddin", "1.0.0.0");
                machine.Lay(machine.Addins, "OlderAddin", "2.0.0.0");
                machine.Lay(packages, "OlderAddin", "1.0.0.0");
                machine.Lay(machine.Addins, "NewerAddin", "1.0.0.0");
                machine.Lay(packages, "NewerAddin", "2.0.0.0");
                // AbsentAddin is listed but laid in neither folder, so the run must cope with a
                // listed name that has no package.
                machine.Config("{\"ApplicableAddins\": [\"AbsentAddin\", \"SameAddin\", \"OlderAddin\", \"NewerAddin\"]}");

                machine.Run("/installFrom", packages);

                Assert.Equal(new[] { "2.0.0.0 Install 1.0.0.0" }, machine.Marks("NewerAddin"));
                Assert.Empty(machine.Marks("SameAddin"));
                Assert.Empty(machine.Marks("OlderAddin"));
                Assert.Equal(new[] { "2.0.0.0" }, Directory.GetDirectories(Path.Combine(machine.Addins, "OlderAddin")).Select(Path.GetFileName));
                Assert.False(Directory.Exists(Path.Combine(machine.Addins, "AbsentAddin")));
            }
        }

        [Fact]
        public void WithoutBypassCvAnUntrustedParentOrManifestRunsNothing()
        {
            // bypassCv: false leaves on the checks that the other tests, built with the default
            // Machine, do not meet.
            using (var machine = new Machine(bypassCv: false))
            {
                machine.Lay(machine.Addins, "SystemAddin", "1.0.0.0");

                // Each run is expected to stop at a different check, one on the manifest and one
                // on the parent process, as the two log messages asserted below show.
                machine.Run("/di", "SystemAddin");
                machine.Run("/DEL", "SystemAddin");

                Assert.Contains("Manifest file is not trusted", machine.Log);
                Assert.Empty(machine.Marks("SystemAddin"));
                Assert.Contains("Parent Process not trusted", machine.Log);
                // The folder still existing shows that the /DEL run removed nothing.
                Assert.True(Directory.Exists(Path.Combine(machine.Addins, "SystemAddin")));
            }
        }

        [Fact]
        public void InstallerRunsTheVersionOfTheUnderscoreManifest()
        {
            using (var machine = new Machine())
            {
                machine.Lay(machine.Addins, "SystemAddin", "2.0.0.0");
                File.Move(Path.Combine(machine.Addins, "SystemAddin", "AddinManifest.xml"), Path.Combine(machine.Addins, "SystemAddin", "AddinManifest_.xml"));
                machine.Lay(machine.Addins, "SystemAddin", "1.0.0.0");

                machine.Run("/di", "SystemAddin");

                Assert.Equal(new[] { "2.0.0.0 Install 1.0.0.0" }, machine.Marks("SystemAddin"));
            }
        }

        [Fact]
        public void FirstCatalogInstallationHappensOnce()
        {
            using (var machine = new Machine())
            {
                machine.Lay(machine.Addins, "SystemAddin", "1.0.0.0");

                // The updates folder is empty, yet the run is expected to install the add-in's
                // catalog and set both SACSupportV4 values to "true".
                machine.Run("/update", machine.Folder("updates"));

                Assert.Equal(new[] { "SystemAddin_1.0.0.0.cat" }, machine.Catalogs);
                Assert.Equal("true", machine.GetRegistry(Machine.VantageKey, "SACSupportV4"));
                Assert.Equal("true", machine.GetRegistry(Machine.VantageKey, "SACSupportV4_2"));

                // After the catalog is removed from the store, a second /update must not bring it
                // back.
                File.Delete(Path.Combine(machine.Store, "SystemAddin_1.0.0.0.cat"));
                machine.Run("/update", machine.Folder("updates"));

                Assert.Empty(machine.Catalogs);
            }
        }

        [Fact]
        public void ImcTagStaysWhenImControllerIsNotRegistered()
        {
            using (var machine = new Machine())
            {
                machine.Lay(machine.Addins, "SystemAddin", "1.0.0.0");
                // The tag is preset. After the uninstall it must still read "true", which the test
                // name ties to the IM controller not being registered.
                machine.SetRegistry(Machine.TagsKey, "InstalledAddin_SystemAddin", "true");

                machine.Run("/removeInapplicables", "SystemAddin");

                Assert.Equal("true", machine.GetRegistry(Machine.TagsKey, "InstalledAddin_SystemAddin"));
                Assert.Equal(new[] { "1.0.0.0 Uninstall" }, machine.Marks("SystemAddin"));
            }
        }

        [Fact]
        public void UpdatePreparesListedAddinsWithTwoVersionsAndSkipsUnreadyFolders()
        {
            using (var machine = new Machine())
            {
                machine.Lay(machine.Addins, "OneAddin", "1.0.0.0");
                machine.Lay(machine.Addins, "TwoAddin", "1.0.0.0");
                machine.Lay(machine.Addins, "TwoAddin", "2.0.0.0");
                machine.Lay(machine.Addins, "UnlistedAddin", "1.0.0.0");
                machine.Lay(machine.Addins, "UnlistedAddin", "2.0.0.0");
                machine.Lay(machine.Addins, "PendingAddin", "1.0.0.0");
                // Only OneAddin and TwoAddin are listed, so UnlistedAddin is left alone despite
                // having two versions.
                machine.Config("{\"InstallAddinList\": [\"OneAddin\", \"TwoAddin\"]}");
                var updates = machine.Folder("updates");
                var pending = Directory.CreateDirectory(Path.Combine(updates, "PendingAddin")).FullName;
                // This folder's State is "downloading" rather than "ready", so PendingAddin must
                // be skipped and keep its folder.
                File.WriteAllText(Path.Combine(pending, "State"), "downloading");
                File.Copy(Path.Combine(machine.Addins, "PendingAddin", "AddinManifest.xml"), Path.Combine(pending, "AddinManifest.xml"));

                machine.Run("/update", updates);

                Assert.Equal("ready", File.ReadAllText(Path.Combine(updates, "TwoAddin", "State")));
                Assert.Equal(Machine.Manifest("TwoAddin", "2.0.0.0"), File.ReadAllText(Path.Combine(updates, "TwoAddin", "AddinManifest.xml")));
                Assert.Equal(new[] { "2.0.0.0 Install 1.0.0.0" }, machine.Marks("TwoAddin"));
                // OneAddin, with a single version, gets no update folder. OrderBy keeps the check
                // independent of the order in which directories are enumerated.
                Assert.Equal(new[] { "PendingAddin", "TwoAddin" }, Directory.GetDirectories(updates).Select(Path.GetFileName).OrderBy(n => n));
                Assert.Empty(machine.Marks("PendingAddin"));
                Assert.Empty(machine.Marks("UnlistedAddin"));
            }
        }
    }
}
