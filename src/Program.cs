/*
 * Runs the installer form as the application's window on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace FatalFrameIICZ
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.Run(new InstallerForm());
        }
    }
}
