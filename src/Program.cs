/*
 * Entry point: runs the update form on an STA thread with visual styles; the form's Load handler
 * ends the process.
 */
using System;
using System.Windows.Forms;

namespace ElectronUpdate
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FormUpdate());
        }
    }
}
