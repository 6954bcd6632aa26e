using System;
using System.IO;

namespace SampleAddin
{
    /// <summary>
    /// Appends "version Install previousVersion" or "version Uninstall" to %ProgramData%\Marks\addin.log,
    /// the add-in and version being read from the folder it was loaded from.
    /// </summary>
    public class SampleInstaller
    {
        public void Install(string previousVersion)
        {
            Mark("Install " + previousVersion);
        }

        public void Uninstall()
        {
            Mark("Uninstall");
        }

        private void Mark(string text)
        {
            var versionFolder = new FileInfo(GetType().Assembly.Location).Directory;
            var marks = Path.Combine(Environment.GetEnvironmentVariable("ProgramData"), "Marks");
            Directory.CreateDirectory(marks);
            File.AppendAllText(Path.Combine(marks, versionFolder.Parent.Name + ".log"), versionFolder.Name + " " + text + "\n");
        }
    }
}
