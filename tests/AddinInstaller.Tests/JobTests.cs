using System.IO;
using System.Linq;
using Xunit;

namespace AddinInstaller.Tests
{
    /// <summary>
    /// One test a mode of Entry.Main, through the built program.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void InstallFromInstallsSystemAndSoftwareAddins()
        {
            using (var machine = new Machine())
            {
                machine.InstallBoth();

                Assert.Equal(new[] { "1.0.0.0 Install " }, machine.Marks("SystemAddin"));
                Assert.Equal(new[] { "1.0.0.0 Install " }, machine.Marks("SoftwareAddin"));
                // SoftwareAddin is the RunAs Software add-in, and the log must show a /di run
                // naming it, while SystemAddin is checked by its mark alone.
                Assert.Contains("/di,SoftwareAddin", machine.Log);
                // Catalogs returns names sorted by ordinal order, so this order says nothing about
                // the order of install.
                Assert.Equal(new[] { "SoftwareAddin_1.0.0.0.cat", "SystemAddin_1.0.0.0.cat" }, machine.Catalogs);
                // Both values are read back from the sandbox's registry files after the program
                // has ended.
                Assert.Equal("true", machine.GetRegistry(Machine.VantageKey, "SACSupportV4"));
                Assert.Equal("true", machine.GetRegistry(Machine.VantageKey, "SACSupportV4_2"));
            }
        }

        [Fact]
        public void UpdateInstallsReadyUpdateAndRemovesOldVersion()
        {
            using (var machine = new Machine())
            {
                machine.Lay(machine.Addins, "SystemAddin", "2.0.0.0");
                machine.Lay(machine.Addins, "SystemAddin", "1.0.0.0");
                var update = Directory.CreateDirectory(Path.Combine(machine.Folder("updates"), "SystemAddin")).FullName;
                File.WriteAllText(Path.Combine(update, "State"), "ready");
                File.WriteAllText(Path.Combine(update, "AddinManifest.xml"), Machine.Manifest("SystemAddin", "2.0.0.0"));
                // A ready update with no manifest sits beside the real one, and the assertions
                // below still need SystemAddin's update to go through.
                var withoutManifest = Directory.CreateDirectory(Path.Combine(machine.Folder("updates"), "OtherAddin")).FullName;
                File.WriteAllText(Path.Combine(withoutManifest, "State"), "ready");

                machine.Run("/update", machine.Folder("updates"));

                Assert.Equal(new[] { "2.0.0.0 Install 1.0.0.0" }, machine.Marks("SystemAddin"));
                Assert.Equal(new[] { "2.0.0.0" }, Directory.GetDirectories(Path.Combine(machine.Addins, "SystemAddin")).Select(Path.GetFileName));
                Assert.Equal(new[] { "SystemAddin_2.0.0.0.cat" }, machine.Catalogs);
            }
        }

        [Fact]
        public void FullUninstallRemovesEveryAddin()
        {
            using (var machine = new Machine())
            {
                machine.InstallBoth();

                // /fullUninstall takes no argument. The Rpc folder is created on the first
                // request, so its absence afterwards means no RPC request was made.
                machine.Run("/fullUninstall");

                // Last is used because the install before it wrote an Install mark first.
                Assert.Equal("1.0.0.0 Uninstall", machine.Marks("SystemAddin").Last());
                Assert.Equal("1.0.0.0 Uninstall", machine.Marks("SoftwareAddin").Last());
                Assert.Empty(Directory.GetDirectories(machine.Addins));
                Assert.Empty(machine.Catalogs);
                Assert.False(Directory.Exists(Path.Combine(machine.Vantage, "Rpc")));
            }
        }

        [Fact]
        public void RemoveInapplicablesUninstallsAndDeletesTheNamedAddins()
        {
            using (var machine = new Machine())
            {
                machine.InstallBoth();
                machine.Lay(machine.Addins, "OtherAddin", "1.0.0.0");
                // Creates only the service's key folder in the file registry, so
                // ServiceUtil.IsServiceInstalled sees ImControllerService as installed.
                machine.RegisterService("ImControllerService");
                machine.SetRegistry(Machine.TagsKey, "InstalledAddin_SystemAddin", "true");

                // Only the two named add-ins are removed; OtherAddin lies in the add-in root but
                // is not named, so it must stay untouched.
                machine.Run("/removeInapplicables", "SystemAddin", "SoftwareAddin");

                Assert.Equal("1.0.0.0 Uninstall", machine.Marks("SystemAddin").Last());
                Assert.Equal("1.0.0.0 Uninstall", machine.Marks("SoftwareAddin").Last());
                Assert.Empty(machine.Marks("OtherAddin"));
                Assert.Null(machine.GetRegistry(Machine.TagsKey, "InstalledAddin_SystemAddin"));
                // Each line of this log is one request, so the length is the request count:
                // exactly two, DeleteTable first and then one naming SoftwareAddin.
                var requests = File.ReadAllLines(Path.Combine(machine.Vantage, "Rpc", "8EEFA2E8-D033-4A08-A484-139C0B09371D.log"));
                Assert.Equal(2, requests.Length);
                Assert.Contains("DeleteTable", requests[0]);
                Assert.Contains("SoftwareAddin", requests[1]);
                Assert.Equal(new[] { "OtherAddin" }, Directory.GetDirectories(machine.Addins).Select(Path.GetFileName));
                // OtherAddin was laid directly and never had a catalog stored, so the store must
                // be empty once both named add-ins are gone.
                Assert.Empty(machine.Catalogs);
            }
        }

        [Fact]
        public void DiRunsTheInstallersOfTheNamedAddins()
        {
            using (var machine = new Machine())
            {
                machine.Lay(machine.Addins, "SystemAddin", "1.0.0.0");
                machine.Lay(machine.Addins, "OtherAddin", "1.0.0.0");

                // /di must run only the named add-in's installer, with an empty previous version,
                // on an add-in laid straight into the add-in root.
                machine.Run("/di", "SystemAddin");

                Assert.Equal(new[] { "1.0.0.0 Install " }, machine.Marks("SystemAddin"));
                Assert.Empty(machine.Marks("OtherAddin"));
            }
        }

        [Fact]
        public void DrRunsTheUninstallersOfTheNamedAddins()
        {
            using (var machine = new Machine())
            {
                machine.Lay(machine.Addins, "SystemAddin", "1.0.0.0");
                machine.Lay(machine.Addins, "OtherAddin", "1.0.0.0");

                machine.Run("/dr", "SystemAddin");

                Assert.Equal(new[] { "1.0.0.0 Uninstall" }, machine.Marks("SystemAddin"));
                Assert.Empty(machine.Marks("OtherAddin"));
                // /dr only runs the uninstaller, so the add-in's folder must still exist
                // afterwards.
                Assert.True(Directory.Exists(Path.Combine(machine.Addins, "SystemAddin")));
            }
        }

        [Fact]
        public void DelDeletesTheNamedAddinsFiles()
        {
            using (var machine = new Machine())
            {
                machine.Lay(machine.Addins, "SystemAddin", "1.0.0.0");
                machine.Lay(machine.Addins, "OtherAddin", "1.0.0.0");
                Directory.CreateDirectory(Path.Combine(machine.Vantage, "AddinConfig", "SystemAddin"));

                // The switch is given in upper case, so this test expects modes to match without
                // regard to case.
                machine.Run("/DEL", "SystemAddin");

                Assert.Equal(new[] { "OtherAddin" }, Directory.GetDirectories(machine.Addins).Select(Path.GetFileName));
                Assert.False(Directory.Exists(Path.Combine(machine.Vantage, "AddinConfig", "SystemAddin")));
                // /DEL deletes the add-in's folder and its AddinConfig folder without running the
                // uninstaller, so no mark may appear.
                Assert.Empty(machine.Marks("SystemAddin"));
            }
        }
    }
}
