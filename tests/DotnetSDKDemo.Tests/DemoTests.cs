/*
 * These tests run Demo.Main against an in-process Service on a free loopback port, which is
 * reached through the KASSENSICHV_API environment variable. Each test writes one Beleg_DE.txt line
 * into a fresh temp folder, runs the demo on that folder and reads KassensichV.txt. The fixture is
 * shared by the whole class, so its in-memory TSSs persist across tests; distinct TSS ids keep
 * their counters apart.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using SigningService;
using Xunit;

namespace DotnetSDKDemo.Tests
{
    public class ServiceFixture : IDisposable
    {
        readonly Service service;

        public ServiceFixture()
        {
            // Binding port 0 lets the OS pick an unused port, which is read back and released for
            // the Service to bind.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The base URL ends in /api/v2, matching the api/v2 route segments the Service accepts
            // under its "/" prefix.
            Environment.SetEnvironmentVariable("KASSENSICHV_API", "http://127.0.0.1:" + port + "/api/v2");
            service = new Service("http://127.0.0.1:" + port + "/", "demo-key", "demo-secret");
        }

        public void Dispose() => service.Stop();
    }

    public class DemoTests : IClassFixture<ServiceFixture>
    {
        static string Folder(string line)
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(folder, "Beleg_DE.txt"), line);
            return folder;
        }

        static string Run(string line)
        {
            string folder = Folder(line);
            Demo.Main(new[] { folder });
            return Path.Combine(folder, "KassensichV.txt");
        }

        static Match Signed(string line)
        {
            // The whole file must be exactly one record of quoted names and values; number,
            // counter and QR data are captured for the checks.
            Match m = Regex.Match(File.ReadAllText(Run(line)),
                "^\"number\";(?<number>\\d+);\"time_start\";\\d+;\"time_end\";\\d+;\"signature\";\"value\";\"[^\"]+\";" +
                "\"certificate_serial\";\"[0-9a-f]{64}\";\"counter\";(?<counter>\\d+);\"algorithm\";\"[^\"]+\";" +
                "\"public_key\";\"[^\"]+\";\"qr_code_data\";\"(?<qr>[^\"]+)\"$");
            Assert.True(m.Success);
            return m;
        }

        [Fact]
        public void TwoReceiptsOnOneTssAreSignedInTurn()
        {
            Match first = Signed("demo-key;demo-secret;tss-job;client-1;tx-1;19;CASH;12.50");
            // The trailing CRLF means the run must also succeed when the line has a line ending.
            Match second = Signed("demo-key;demo-secret;tss-job;client-1;tx-2;7;NON_CASH;3.99\r\n");
            // Both receipts use tss-job, so the Service numbers them 1 and 2 in order.
            Assert.Equal("1", first.Groups["number"].Value);
            Assert.Equal("2", second.Groups["number"].Value);
            Assert.True(int.Parse(second.Groups["counter"].Value) > int.Parse(first.Groups["counter"].Value));
            Assert.Contains("12.50", first.Groups["qr"].Value);
            Assert.Contains("3.99", second.Groups["qr"].Value);
        }

        [Fact]
        public void FailuresStopWithAnError()
        {
            string wrongSecret = Folder("demo-key;wrong;tss-fail;client-1;tx-1;19;CASH;12.50");
            // Assert.Throws matches only the exact type Exception, not subclasses.
            Assert.Throws<Exception>(() => Demo.Main(new[] { wrongSecret }));
            Assert.False(File.Exists(Path.Combine(wrongSecret, "KassensichV.txt")));
            string unwritable = Folder("demo-key;demo-secret;tss-fail;client-1;tx-2;19;CASH;12.50");
            // A directory named KassensichV.txt makes writing the output file fail.
            Directory.CreateDirectory(Path.Combine(unwritable, "KassensichV.txt"));
            Assert.Throws<Exception>(() => Demo.Main(new[] { unwritable }));
        }

        [Fact]
        public void LineWithTooFewFieldsThrows()
        {
            // Seven fields instead of eight, because the payment type is missing.
            Assert.Throws<ArgumentOutOfRangeException>(() => Run("demo-key;demo-secret;tss-short;client-1;tx-1;19;12.50"));
        }
    }
}
