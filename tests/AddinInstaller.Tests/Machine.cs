/*
 * Gives each test a private sandbox under the temp folder and drives the built program inside it.
 * Every path (Vantage, Addins, Store, registry) derives from one random root. Run points
 * ProgramData, SystemRoot and Mono's registry path at that root through environment variables, so
 * the program's files, logs, catalogs and registry values all land there. SetRegistry and
 * GetRegistry edit the registry's values.xml files directly, which lets tests seed preferences
 * before a run and read results after it. Dispose deletes the whole root, so each test needs its
 * own Machine inside a using block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace AddinInstaller.Tests
{
    /// <summary>
    /// A machine of one test's own: ProgramData, SystemRoot and Mono's registry lie in a temporary folder,
    /// and the built AddinInstaller.exe runs there as a child process under Mono, as the service starts it.
    /// </summary>
    public sealed class Machine : IDisposable
    {
        /// <summary>
        /// Key paths carry no hive; KeyFile always places them under LocalMachine.
        /// </summary>
        public const string VantageKey = @"SOFTWARE\WOW6432Node\Evritra\VantageService";
        public const string TagsKey = @"SOFTWARE\Evritra\ImController\Applicability\Tags";

        private static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Example: the output folder repo/tests/AddinInstaller.Tests/bin/Debug/net48/ gives Debug,
        /// and Built then looks for the program and the sample installer in that same
        /// configuration, five levels up under the repository root.
        /// </summary>
        private static readonly string Configuration = new DirectoryInfo(Output.TrimEnd('/')).Parent.Name;
        private static readonly string Exe = Built("src", "AddinInstaller.exe");
        private static readonly string SampleInstaller = Built("tests/SampleAddin", "AddinInstaller.dll");

        /// <summary>
        /// A new GUID per Machine keeps tests that run side by side from sharing files, and IsOurs
        /// relies on it to tell this machine's processes from others.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "addin-tests-" + Guid.NewGuid().ToString("N"));

        public Machine(bool bypassCv = true)
        {
            // Only Addins is created up front; the store and registry folders appear when
            // something writes them, which is why Catalogs and GetRegistry accept their absence.
            Directory.CreateDirectory(Addins);
            if (bypassCv)
            {
                // With BypassCV set to true under VantageKey, CvHelper accepts any manifest and
                // parent process, so the unsigned sample packages install; passing false leaves
                // validation on.
                SetRegistry(VantageKey, "BypassCV", "true");
            }
        }

        public string ProgramData => Path.Combine(root, "data");

        public string Vantage => Path.Combine(ProgramData, "Evritra", "Vantage");

        public string Addins => Path.Combine(Vantage, "Addins");

        public string Store => Path.Combine(root, "windows", "System32", "CatRoot", "{F750E6C3-38EE-11D1-85E5-00C04FC295EE}");

        public string Log => File.ReadAllText(Path.Combine(Vantage, "Logs", "AddinInstaller.log"));

        /// <summary>
        /// An empty array, not an exception, when the program never created the store.
        /// </summary>
        public string[] Catalogs => Directory.Exists(Store) ? Directory.GetFiles(Store).Select(Path.GetFileName).OrderBy(n => n).ToArray() : new string[0];

        public string Folder(string name) => Path.Combine(root, name);

        public static string Manifest(string addin, string version, string runAs = "System") =>
            $"<AddinManifest><Name>{addin}</Name><Version>{version}</Version><RunAs>{runAs}</RunAs></AddinManifest>";

        /// <summary>
        /// Lays out an add-in as a package or, with Addins as the folder, as installed.
        /// </summary>
        public void Lay(string folder, string addin, string version, string runAs = "System")
        {
            // The version folder gets the sample installer and a catalog named after the add-in,
            // while the manifest goes one level up in the add-in folder, so laying a second
            // version overwrites it.
            var versionFolder = Directory.CreateDirectory(Path.Combine(folder, addin, version)).FullName;
            File.Copy(SampleInstaller, Path.Combine(versionFolder, "AddinInstaller.dll"));
            File.WriteAllText(Path.Combine(versionFolder, addin + ".cat"), addin + " " + version);
            File.WriteAllText(Path.Combine(folder, addin, "AddinManifest.xml"), Manifest(addin, version, runAs));
        }

        /// <summary>
        /// Installs SystemAddin (RunAs System) and SoftwareAddin (RunAs Software) 1.0.0.0 from a package folder.
        /// </summary>
        public void InstallBoth()
        {
            var packages = Folder("packages");
            Lay(packages, "SystemAddin", "1.0.0.0");
            Lay(packages, "SoftwareAddin", "1.0.0.0", "Software");
            // Both add-ins are listed as applicable in the config before the run; the config file
            // is written over on every call.
            Config("{\"ApplicableAddins\": [\"SystemAddin\", \"SoftwareAddin\"]}");
            Run("/installFrom", packages);
        }

        public void Config(string json) => File.WriteAllText(Path.Combine(Vantage, "VantageServiceConfig.json"), json);

        /// <summary>
        /// What the sample installer of the add-in wrote: "version Install previousVersion" or "version Uninstall".
        /// </summary>
        public string[] Marks(string addin)
        {
            var file = Path.Combine(ProgramData, "Marks", addin + ".log");
            return File.Exists(file) ? File.ReadAllLines(file) : new string[0];
        }

        public void SetRegistry(string key, string name, string value)
        {
            var file = KeyFile(key);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Values are appended as new elements, so setting the same name twice keeps both, and
            // GetRegistry returns the first.
            var values = File.Exists(file) ? XElement.Load(file) : new XElement("values");
            values.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", "string"), value));
            values.Save(file);
        }

        public string GetRegistry(string key, string name)
        {
            var file = KeyFile(key);
            // A missing file or missing name gives null, which is how tests check that the program
            // deleted a value.
            return File.Exists(file) ? (string)XElement.Load(file).Elements("value").FirstOrDefault(v => (string)v.Attribute("name") == name) : null;
        }

        /// <summary>
        /// Only the key's folder is created, with no values file, so the key exists but holds no
        /// values.
        /// </summary>
        public void RegisterService(string name) => Directory.CreateDirectory(Path.GetDirectoryName(KeyFile(@"SYSTEM\CurrentControlSet\Services\" + name)));

        /// <summary>
        /// Starts the program under an intermediate shell (/DEL kills its parent), and waits for it and for
        /// every process it started.
        /// </summary>
        public void Run(params string[] args)
        {
            // The program and each argument become positional parameters after "sh", and mono runs
            // them. The trailing true makes the shell's exit code independent of the program's.
            // Each argument is wrapped in single quotes, so no argument may itself contain a
            // single quote.
            var start = new ProcessStartInfo("/bin/sh", "-c 'mono \"$@\"; true' sh " + string.Join(" ", new[] { Exe }.Concat(args).Select(a => "'" + a + "'")))
            {
                UseShellExecute = false,
            };
            // MONO_IOMAP=all has Mono map the program's backslash paths and mixed-case names onto
            // this file system.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["ProgramData"] = ProgramData;
            start.EnvironmentVariables["SystemRoot"] = Path.Combine(root, "windows");
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "registry");
            using (var process = Process.Start(start))
            {
                // The program gets two minutes; if it runs longer, the assert fails the test.
                Assert.True(process.WaitForExit(120000), "the program did not end");
            }

            // Processes the program started can outlive the shell, so /proc is polled every 50 ms
            // until none carries this machine's ProgramData, again for up to two minutes.
            var deadline = DateTime.Now.AddMinutes(2);
            while (Directory.GetDirectories("/proc").Any(IsOurs))
            {
                Assert.True(DateTime.Now < deadline, "a child of the program did not end");
                Thread.Sleep(50);
            }
        }

        public void Dispose() => Directory.Delete(root, true);

        private static string Built(string project, string file) =>
            Path.GetFullPath(Path.Combine(Output, "../../../../..", project, "bin", Configuration, "net48", file));

        private bool IsOurs(string process)
        {
            try
            {
                // environ is NUL-separated, so the trailing \0 stops a longer path that begins
                // with this ProgramData from matching; processes that vanish or cannot be read
                // count as not ours.
                return File.ReadAllText(process + "/environ").Contains("ProgramData=" + ProgramData + "\0");
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Example: SOFTWARE\WOW6432Node\Evritra\VantageService maps to
        /// root/registry/LocalMachine/software/wow6432node/evritra/vantageservice/values.xml, with
        /// every key segment lowercased.
        /// </summary>
        private string KeyFile(string key) =>
            Path.Combine(new[] { root, "registry", "LocalMachine" }.Concat(key.ToLowerInvariant().Split('\\')).Concat(new[] { "values.xml" }).ToArray());
    }
}
