// Stand-in for the PelsaLia application, which is not part of this project: setup installs and
// launches it, and all it does is open a window with a title.
using System;
using System.Windows.Forms;

namespace PelsaLia {
    public static class Program {
        [STAThread]
        public static void Main() {
            Application.Run(new Form { Text = "PelsaLia" });
        }
    }
}
