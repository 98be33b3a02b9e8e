/*
 * Starts the Windows Forms app on its main form, after storing a numeric first argument as the
 * profile index.
 */
using System;
using System.Windows.Forms;

namespace CyvoLio
{
    static class Program
    {
        /// <summary>
        /// The optional first argument is the profile number (default 1).
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // A non-numeric argument is ignored, leaving the index as it was.
            if (args.Length > 0 && int.TryParse(args[0], out var profile))
            {
                Constants.ProfileIndex = profile;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
