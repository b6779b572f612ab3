// Stand-in for the Windows Script Host shortcut object (the IWshRuntimeLibrary COM library),
// which does not exist outside Windows. It holds only what FileUtils calls. A shortcut here is a
// small text file, its target path on the first line and its description on the second; it is
// not a Windows .lnk file.
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        string Description { get; set; }
        void Save();
    }

    public class WshShellClass
    {
        /// <summary>
        /// Like the real shell object, this reads an existing shortcut or starts a new one, and
        /// writes nothing until Save.
        /// </summary>
        public object CreateShortcut(string path)
        {
            return new WshShortcut(path);
        }

        private class WshShortcut : IWshShortcut
        {
            private readonly string path;

            public string TargetPath { get; set; }
            public string Description { get; set; }

            public WshShortcut(string path)
            {
                this.path = path;
                TargetPath = string.Empty;
                Description = string.Empty;
                if (File.Exists(path))
                {
                    string[] lines = File.ReadAllLines(path);
                    if (lines.Length > 0)
                        TargetPath = lines[0];
                    if (lines.Length > 1)
                        Description = lines[1];
                }
            }

            public void Save()
            {
                File.WriteAllLines(path, new string[] { TargetPath, Description });
            }
        }
    }
}
