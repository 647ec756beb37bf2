using System;
using System.Diagnostics;
using Microsoft.Win32;
using Xunit;

namespace SysaNia
{
    public class SendClassTests
    {
        // Fills the key as the application that starts SendClass does, then runs the program.
        static int Send(int supplier, string mainUrl, string cellPhone, string message)
        {
            using (RegistryKey kg = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32).CreateSubKey(@"Software\Norvarix\Kalut-Kfula\ZenmetorSys"))
            {
                kg.SetValue("MainUrl", mainUrl);
                kg.SetValue("SiteUrl", "/send");
                kg.SetValue("UserName", "AC123");
                kg.SetValue("PassWord", "token");
                kg.SetValue("SenderCell", "+15550001");
                kg.SetValue("CellPhone", cellPhone);
                kg.SetValue("Message", message);
                kg.SetValue("AccountNo", "42");
                kg.SetValue("Supplier", supplier);
            }
            var start = new ProcessStartInfo("mono", "SendClass.exe") { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
            using (Process program = Process.Start(start))
            {
                program.WaitForExit();
                return program.ExitCode;
            }
        }

        [Fact]
        public void UnknownSupplierSendsNothingAndEndsWithZero()
        {
            Assert.Equal(0, Send(9, "http://localhost:8025", "+15550002", "Hello"));
        }
    }
}
