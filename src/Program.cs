/*
 * Starts the installer by running a SetupForm with visual styles until it closes.
 */
using System;
using System.Windows.Forms;

namespace DeskSetup
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new SetupForm());
        }
    }
}
