// Stand-in for the Windows Script Host object model (IWshRuntimeLibrary), a COM interop that only
// Windows has. It holds the members that FormUpdate.CreateShortcuts calls. Save() writes the
// shortcut as plain text, one Name=value line per property, not in the binary .lnk format.
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        string Arguments { get; set; }
        string Description { get; set; }
        string WorkingDirectory { get; set; }
        string IconLocation { get; set; }
        int WindowStyle { get; set; }
        void Save();
    }

    public class WshShell
    {
        public object CreateShortcut(string PathLink)
        {
            return new WshShortcut(PathLink);
        }
    }

    class WshShortcut : IWshShortcut
    {
        readonly string fullName;

        public WshShortcut(string PathLink)
        {
            fullName = PathLink;
        }

        public string TargetPath { get; set; }
        public string Arguments { get; set; }
        public string Description { get; set; }
        public string WorkingDirectory { get; set; }
        public string IconLocation { get; set; }
        public int WindowStyle { get; set; }

        public void Save()
        {
            File.WriteAllLines(fullName, new[]
            {
                "TargetPath=" + TargetPath,
                "Arguments=" + Arguments,
                "Description=" + Description,
                "WorkingDirectory=" + WorkingDirectory,
                "IconLocation=" + IconLocation,
                "WindowStyle=" + WindowStyle
            });
        }
    }
}
