using System;
using System.Windows.Forms;

namespace Chromedriver_VelbeBex
{
    internal static class Program
    {
        /// <summary>
        /// Starts the program on its main form, as the Visual Basic application framework did.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new VelbeBex());
        }
    }
}
