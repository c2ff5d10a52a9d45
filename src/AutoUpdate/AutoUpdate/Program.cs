/*
 * Starts the updater form only when at least four command-line arguments are given, passing a
 * fifth as extra data when present, and otherwise exits without showing anything.
 */
using System;
using System.Windows.Forms;

using AutoUpdate;

namespace AutoUpdate
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length >= 4)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Arguments map in order to update URL, current version, application name, process
                // name and optional extra data.
                if (args.Length >= 5)
                {
                    Application.Run(new AutoUpdater(args[0], args[1], args[2], args[3], args[4]));
                }
                else
                {
                    Application.Run(new AutoUpdater(args[0], args[1], args[2], args[3]));
                }
            }
            else
            {
                Application.Exit();
            }            
        }
    }
}
