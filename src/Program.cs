/*
 * Runs the viewer window for a device number and password, echoing its name and status callbacks
 * to the console.
 */
using System;
using System.Windows.Forms;

namespace PrivateRemote {
    internal static class Program {
        [STAThread]
        private static int Main(string[] args) {
            // Any other argument count exits with 2 before a window opens.
            if (args.Length != 2) { Console.Error.WriteLine("用法：PrivateRemote.exe <设备号> <密码>"); return 2; }
            Application.EnableVisualStyles();
            Application.Run(new ViewerWindow(args[0], args[1], name => Console.WriteLine(name), status => Console.WriteLine(status)));
            return 0;
        }
    }
}
