/*
 * Runs a new SendClass as the Windows Forms application.
 */
using System;
using System.Windows.Forms;

namespace SysaNia
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new SendClass());
        }
    }
}
