using System;
using System.Windows.Forms;

namespace ELogFileConfigTool
{
    static class Program
    {
        /// <summary>
        /// Runs the main window. Arguments: the platform bin path, then, optionally, the variant
        /// bin path.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            string sPlatformBinPath = args.Length > 0 ? args[0] : string.Empty;
            string sVariantBinPath = args.Length > 1 ? args[1] : string.Empty;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(sPlatformBinPath, sVariantBinPath));
        }
    }
}
