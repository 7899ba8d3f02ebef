/*
 * Starts the application with visual styles and runs FormTester as the main window until it
 * closes.
 */
using System;
using System.Windows.Forms;

namespace Tester
{
    static class Program
    {
        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FormTester());
        }
    }
}
