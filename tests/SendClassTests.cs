/*
 * One shared gateway process serves every test in this class, and each test then drives the real
 * program end to end. Each test writes its settings to a 32-bit current-user registry key and runs
 * SendClass.exe under mono with https_proxy pointed at the gateway. It then checks the exit code
 * and the last line of outbox.jsonl in the gateway's folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace SysaNia
{
    // Runs the providers' stand-in (stubs/sms_gateway.py) on a fixed port with a fresh outbox folder.
    public class GatewayFixture : IDisposable
    {
        /// <summary>
        /// The supplier 3 test addresses Port + 1, so that port is needed as well.
        /// </summary>
        public const int Port = 8025;
        /// <summary>
        /// A random folder means outbox.jsonl starts absent, which Sent counts as zero.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly Process gateway;

        public GatewayFixture()
        {
            Directory.CreateDirectory(Folder);
            string stub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/sms_gateway.py");
            gateway = Process.Start("python3", $"\"{stub}\" {Port} \"{Folder}\"");
            // Polls up to 100 times, 200 ms apart, so it waits about 20 seconds at most. If the
            // gateway never answers, construction still completes and the tests fail later.
            for (int i = 0; i < 100; i++)
            {
                try { new TcpClient("localhost", Port).Close(); return; }
                catch (SocketException) { Thread.Sleep(200); }
            }
        }

        public void Dispose() => gateway.Kill();
    }

    public class SendClassTests : IClassFixture<GatewayFixture>
    {
        static readonly string Http = "http://localhost:" + GatewayFixture.Port;
        readonly string outbox;

        /// <summary>
        /// The class fixture is shared, so lines accumulate across tests, and counts are compared
        /// with the count taken before each send.
        /// </summary>
        public SendClassTests(GatewayFixture gateway) => outbox = Path.Combine(gateway.Folder, "outbox.jsonl");

        int Sent() => File.Exists(outbox) ? File.ReadAllLines(outbox).Length : 0;

        /// <summary>
        /// The doubled brace writes one literal closing brace, and the match depends on the exact
        /// spacing of each JSON line.
        /// </summary>
        void AssertLastSent(string to, string text) => Assert.EndsWith($"\"to\": \"{to}\", \"text\": \"{text}\"}}", File.ReadAllLines(outbox).Last());

        // Fills the key as the application that starts SendClass does, then runs the program.
        static int Send(int supplier, string mainUrl, string cellPhone, string message)
        {
            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32).CreateSubKey(@"Software\Norvarix\Kalut-Kfula\ZenmetorSys"))
            {
                // Name and value pairs; Supplier is written separately as an integer value.
                string[] values = { "MainUrl", mainUrl, "SiteUrl", "/send", "UserName", "AC123", "PassWord", "token", "SenderCell", "+15550001", "CellPhone", cellPhone, "Message", message, "AccountNo", "42" };
                for (int i = 0; i < values.Length; i += 2)
                    key.SetValue(values[i], values[i + 1]);
                key.SetValue("Supplier", supplier);
            }
            var start = new ProcessStartInfo("mono", "SendClass.exe") { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
            start.EnvironmentVariables["https_proxy"] = Http;
            using (Process program = Process.Start(start))
            {
                program.WaitForExit();
                return program.ExitCode;
            }
        }

        [Fact]
        public void UnknownSupplierSendsNothingAndEndsWithZero()
        {
            int before = Sent();
            Assert.Equal(0, Send(9, Http, "+15550002", "Hello"));
            Assert.Equal(before, Sent());
        }

        [Fact]
        public void Supplier2SendsByGetAndEndsWithTheProvidersNumber()
        {
            // Sent() runs before Send, so with 3 lines beforehand the exit code must be 4.
            Assert.Equal(Sent() + 1, Send(2, Http, "+15550002", "Hello & bye #1"));
            AssertLastSent("+15550002", "Hello & bye #1");
        }

        [Fact]
        public void Supplier3PostsOverHttpsAndEndsWithTheProvidersNumber()
        {
            // MainUrl here has no scheme.
            Assert.Equal(Sent() + 1, Send(3, "localhost:" + (GatewayFixture.Port + 1), "+15550003", "Bulk & more"));
            AssertLastSent("+15550003", "Bulk & more");
        }

        [Fact]
        public void Supplier4SendsThroughTwilioAndEndsWithOneWhenQueued()
        {
            // Expects exit code 1 no matter how many lines were sent earlier.
            Assert.Equal(1, Send(4, "", "+15550004", "Twilio"));
            AssertLastSent("+15550004", "Twilio");
        }

        [Fact]
        public void MessageRefusedByTheProviderEndsWithZeroAndIsNotStored()
        {
            int before = Sent();
            Assert.Equal(0, Send(2, Http, "", "Hello"));
            Assert.Equal(before, Sent());
        }
    }
}
