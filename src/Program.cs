using System;
using System.Windows.Forms;

namespace InputEnhancer
{
    internal static class Program
    {
        /// <summary>
        /// The program's window is the licence dialog.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LicenseForm());
        }
    }
}
