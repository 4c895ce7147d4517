// Stand-in for WindowsControls, a library of Windows shell wrappers: the UAC check, the shell's progress dialog
// (written to the console here) and shell links (written as "Name=value" lines here).
using System;
using System.IO;
using System.Security.Principal;

namespace WindowsControls
{
    public static class UACManager
    {
        /// <summary>
        /// True when the current user is in the Administrators role.
        /// </summary>
        public static bool HasAdminPrivileges()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    [Flags]
    public enum ProgressDialogFlags
    {
        ShowProgressBar = 1,
        ProgressBarMarqueeStyle = 2,
    }

    /// <summary>
    /// The shell's progress dialog: a title and three lines of text.
    /// </summary>
    public class ProgressDialog
    {
        private readonly string title;
        private readonly string[] lines;

        public ProgressDialog(string title, string line1, string line2, string line3)
        {
            this.title = title;
            lines = new[] { line1, line2, line3 };
        }

        public void Show(ProgressDialogFlags flags)
        {
            Console.WriteLine(title);
            foreach (string line in lines)
            {
                Console.WriteLine("  " + line);
            }
        }
    }

    /// <summary>
    /// A shell link (.lnk) file.
    /// </summary>
    public class ShellLink : IDisposable
    {
        public string Target { get; set; }
        public string WorkingDirectory { get; set; }
        public string IconPath { get; set; }
        public int IconIndex { get; set; }
        public string Description { get; set; }

        public void Save(string path)
        {
            File.WriteAllLines(path, new[]
            {
                "Target=" + Target,
                "WorkingDirectory=" + WorkingDirectory,
                "IconPath=" + IconPath,
                "IconIndex=" + IconIndex,
                "Description=" + Description,
            });
        }

        public void Dispose()
        {
        }
    }
}
