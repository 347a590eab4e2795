// Stand-in for IWshRuntimeLibrary, Windows Script Host's COM interop, which cannot be had here
// (there is no COM). Save writes the shortcut's fields as text to its path, not a Windows .lnk.
using System.IO;

namespace IWshRuntimeLibrary;

public interface IWshShortcut
{
    string Description { get; set; }
    string WorkingDirectory { get; set; }
    string TargetPath { get; set; }
    string Arguments { get; set; }
    void Save();
}

public class WshShell
{
    public IWshShortcut CreateShortcut(string path)
    {
        return new WshShortcut(path);
    }

    private class WshShortcut : IWshShortcut
    {
        private readonly string path;

        public WshShortcut(string path)
        {
            this.path = path;
        }

        public string Description { get; set; }
        public string WorkingDirectory { get; set; }
        public string TargetPath { get; set; }
        public string Arguments { get; set; }

        public void Save()
        {
            File.WriteAllLines(path, new[]
            {
                "TargetPath=" + TargetPath,
                "Arguments=" + Arguments,
                "WorkingDirectory=" + WorkingDirectory,
                "Description=" + Description
            });
        }
    }
}
