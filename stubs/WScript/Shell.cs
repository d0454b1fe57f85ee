// Stand-in for the Windows Script Host's WScript.Shell COM object, which Mono does not have.
// It makes only shortcuts, and a shortcut is saved as plain Name=value lines, not a .lnk file.
using System.IO;

namespace WScript {
    public class Shell {
        public Shortcut CreateShortcut(string path) {
            return new Shortcut(path);
        }
    }

    public class Shortcut {
        private readonly string path;

        public Shortcut(string path) {
            this.path = path;
        }

        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }
        public string Arguments { get; set; }
        public string IconLocation { get; set; }
        public string Description { get; set; }

        public void Save() {
            File.WriteAllLines(path, new[] {
                "TargetPath=" + TargetPath,
                "WorkingDirectory=" + WorkingDirectory,
                "Arguments=" + Arguments,
                "IconLocation=" + IconLocation,
                "Description=" + Description
            });
        }
    }
}
