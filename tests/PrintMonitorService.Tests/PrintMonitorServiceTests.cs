/*
 * xUnit tests that drive the monitor service, its config reader and its scanner against a local
 * server and printer. Each test rewrites the config file and rereads it before it acts. The
 * constructor points the service's base URL at the local server and deletes the log, so log
 * assertions see only that test's output. A nested subclass calls the protected start and stop
 * hooks, and reaches the private timer and its tick handler through reflection. Most assertions
 * check the order and presence of log lines, the address and prefix lists, and what the server
 * received.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Xunit;

namespace PrintMonitorService.Tests
{
    // Runs against the stand-ins that stubs/standins.sh starts: the server on 127.0.0.1:8765 and the
    // printer on 127.0.0.2. Each test writes its own config.ini beside the program.
    public class PrintMonitorServiceTests
    {
        /// <summary>
        /// Silent is an address that is expected not to answer, so isSNMP gives "" for it. Family
        /// is the prefix the printer is expected to match.
        /// </summary>
        const string Printer = "127.0.0.2", Silent = "127.0.0.3", Family = "1.3.6.1.4.1.11.2.3.9";
        static readonly string LogFile = AppDomain.CurrentDomain.BaseDirectory + @"\logs.txt";

        public PrintMonitorServiceTests()
        {
            PM_Service.BaseURL = "http://127.0.0.1:8765";
            File.Delete(LogFile);
        }

        static void WriteConfig(string key = "", string ssl = "false", string scan = "all = false", string ipList = "")
        {
            // The scan text goes in as written, so a test can add ip1 to ip3 keys. ReadConfig has
            // to follow, or the static config would still hold the previous test's file.
            File.WriteAllText(PM_Config.configFile, "[license]\nkey = " + key + "\nagent =\n[host]\nssl = " + ssl +
                "\nhost = 127.0.0.1:8765\n[scan]\n" + scan + "\n[IPList]\n" + ipList);
            PM_Config.ReadConfig();
        }

        class Service : PrintMonitorService
        {
            public void Start() { OnStart(null); }
            public new void Stop() { OnStop(); }
            /// <summary>
            /// The private handler is invoked with a null sender and null event arguments.
            /// </summary>
            public void Tick() { typeof(PrintMonitorService).GetMethod("timer1_Tick", Private).Invoke(this, new object[] { null, null }); }
            public double Interval { get { return ((System.Timers.Timer)typeof(PrintMonitorService).GetField("timer1", Private).GetValue(this)).Interval; } }
            const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        }

        [Fact]
        public void ServiceStartsScansOnFirstTickOnlyInHoursAfterAndStops()
        {
            WriteConfig();
            Service service = new Service();
            service.Start();
            service.Tick();
            // After the first tick the interval becomes 25,200,000 ms, which is seven hours.
            Assert.Equal(25200000, service.Interval);
            service.Tick();
            service.Stop();

            string log = File.ReadAllText(LogFile);
            int started = log.IndexOf("Print Monitor Service started"), first = log.IndexOf("Primer Escaneado Started");
            Assert.True(started >= 0 && started < first && first < log.IndexOf("Inicio Scan"));
            Assert.True(log.IndexOf("Fin Scan") < log.IndexOf("Print Monitor Service stopped"));
            int hour = DateTime.Now.Hour;
            // The scheduled-scan line is expected only when the current hour is 11 to 16
            // inclusive.
            Assert.Equal(hour > 10 && hour < 17, log.Contains("Escaneado Programado Iniciado"));
        }

        [Fact]
        public void ScanEndsAtTheLicenceCheck()
        {
            WriteConfig();
            // With a blank key the scan stops at the licence check and logs an error.
            PM_Monitor.Start();
            Assert.Contains("Error durante el programa", File.ReadAllText(LogFile));

            File.Delete(LogFile);
            WriteConfig(key: "RESELLER-1");
            PM_Monitor.Start();
            string log = File.ReadAllText(LogFile);
            Assert.Contains("Error durante el programa: Reseller Key or Agent Key security issues: 1", log);
            Assert.True(log.IndexOf("security issues") < log.IndexOf("Fin Scan"));
        }

        [Fact]
        public void HostUrlFollowsSsl()
        {
            WriteConfig(ssl: "TRUE");
            Assert.Equal("https://127.0.0.1:8765", PM_Config.getHostURL());
            WriteConfig(ssl: "false");
            Assert.Equal("http://127.0.0.1:8765", PM_Config.getHostURL());
            WriteConfig(ssl: "yes");
            Assert.Throws<FormatException>(() => PM_Config.getHostURL());
        }

        [Fact]
        public void AgentKeyIsWrittenOnlyWhenBlank()
        {
            WriteConfig();
            PM_Config.checkAgentKey("AGENT-1");
            PM_Config.ReadConfig();
            Assert.Equal("AGENT-1", PM_Config.getAgentKey());
            PM_Config.checkAgentKey("AGENT-2");
            PM_Config.ReadConfig();
            Assert.Equal("AGENT-1", PM_Config.getAgentKey());
        }

        [Fact]
        public void AddressListHasIPListInFileOrderThenTheSweepWithoutOwnAddress()
        {
            WriteConfig(ipList: "z = 127.0.0.9\na = 127.0.0.8\n");
            Assert.Equal(new List<string> { "127.0.0.9", "127.0.0.8" }, PM_Monitor.GenerateIpsList());

            WriteConfig(scan: "all = true\nip1 = 127\nip2 = 0\nip3 = 0", ipList: "z = 127.0.0.9\n");
            List<string> ips = PM_Monitor.GenerateIpsList();
            string own = string.Join(".", PM_Monitor.GetMyIp());
            int swept = own.StartsWith("127.0.0.") ? 255 : 256;
            Assert.Equal(1 + swept, ips.Count);
            Assert.Equal(new[] { "127.0.0.9", "127.0.0.0" }, ips.GetRange(0, 2));
            Assert.DoesNotContain(own, ips);

            WriteConfig(scan: "all = true\nip1 = 127\nip2 = 0\nip3 =");
            // A blank ip3 falls back to the third octet of the machine's own address.
            Assert.StartsWith("127.0." + PM_Monitor.GetMyIp()[2] + ".", PM_Monitor.GenerateIpsList()[0]);
        }

        [Fact]
        public void DeviceIsIdentifiedByTheFirstMatchingPrefix()
        {
            List<string> prefixes = PM_Monitor.GenerateOIDsList(PM_Service.OIDsIndex("session", "agent"));
            Assert.Contains(Family, prefixes);
            Assert.Equal(Family, PM_Monitor.isSNMP(Printer, prefixes));
            Assert.Equal("", PM_Monitor.isSNMP(Printer, new List<string> { "1.3.6.1.4.1.1602" }));
            Assert.Equal("", PM_Monitor.isSNMP(Silent, prefixes));
        }

        [Fact]
        public void CountersAreReportedToTheServer()
        {
            // The server writes what it receives to this file, five directories above the test
            // output folder.
            string received = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/server/received.log");
            File.Delete(received);
            PM_Monitor.QueryMFP("session", "agent", Printer, Family);
            string report = File.ReadAllText(received);
            Assert.Contains("ip=" + Printer, report);
            Assert.Contains("OID_index=" + Family, report);
            Assert.Contains("1.3.6.1.2.1.1.5.0=PRN-STANDIN", report);
            Assert.Contains("1.3.6.1.2.1.43.5.1.1.17.1=CNB1234567", report);
            Assert.Contains("1.3.6.1.2.1.43.10.2.1.4.1.1=48213", report);

            // An empty address makes the send fail. The prefix 1.3.6.1.4.1.9 has no attribute
            // list, so the lookup fails.
            Exception e = Assert.Throws<Exception>(() => PM_Monitor.QueryMFP("session", "agent", "", Family));
            Assert.StartsWith("Error sending all values to the server", e.Message);
            e = Assert.Throws<Exception>(() => PM_Monitor.QueryMFP("session", "agent", Printer, "1.3.6.1.4.1.9"));
            Assert.StartsWith("Error geting the OIDS attributes", e.Message);
        }
    }
}
