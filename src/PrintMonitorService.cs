/*
 * Runs as a Windows service that periodically probes IPv4 hosts over SNMP and reports the readings
 * to an HTTP API. A timer tick calls PM_Monitor.Start, which loads config.ini through PM_Config,
 * authenticates with PM_Service.AgentCheck, builds the address list, and fetches OID prefixes from
 * the server. It then probes each address and, for each device whose identifier matches a prefix,
 * fetches that prefix's OID list, reads those OIDs and posts the values back. State is shared
 * through static fields: PM_Config.ReadConfig must run before any PM_Config getter, and
 * PM_Service.BaseURL must be set before any API call.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Text;
using System.Configuration.Install;
using System.Net;
using System.Net.Sockets;
using SnmpSharpNet;
using System.IO;
using System.Collections.Specialized;
using System.Web;
using IniParser;
using IniParser.Model;

namespace PrintMonitorService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // ServiceBase.Run blocks until the service stops, and the service control manager
            // drives OnStart and OnStop.
            ServiceBase.Run(new ServiceBase[] { new PrintMonitorService() });
        }
    }


    /// <summary>
    /// RunInstaller(true) lets the installer tool find this class and register the service with the
    /// settings below.
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private System.ComponentModel.IContainer components = null;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
        {
            InitializeComponent();
            // Starting the service right after installation means the first scan runs without
            // waiting for a reboot, even though the start type is Automatic.
            this.AfterInstall += ProjectInstaller_AfterInstall;
        }

        private void ProjectInstaller_AfterInstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            // The controller looks the service up by the name the installer registered, so it must
            // match the ServiceName set in the installer and in PrintMonitorService.
            using (ServiceController sc = new ServiceController(this.serviceInstaller1.ServiceName))
            {
                sc.Start();
            }
        }

        /// <summary> 
        /// Limpiar los recursos que se estén usando.
        /// </summary>
        /// <param name="disposing">true si los recursos administrados se deben desechar; false en caso contrario.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Código generado por el Diseñador de componentes

        /// <summary> 
        /// Método necesario para admitir el Diseñador. No se puede modificar
        /// el contenido de este método con el editor de código.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.Description = "Print Monitor Service";
            this.serviceInstaller1.DisplayName = "Print Monitor Service";
            this.serviceInstaller1.ServiceName = "Print Monitor Service";
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});

        }
        #endregion
    }

    public class PrintMonitorService : ServiceBase
    {
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, and its Interval also
        /// records whether the first scan has run.
        /// </summary>
        System.Timers.Timer timer1;
        private System.ComponentModel.IContainer components = null;

        public PrintMonitorService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            timer1 = new System.Timers.Timer();
            // A short first interval makes the first scan run soon after start; timer1_Tick then
            // switches to the long interval.
            timer1.Interval = 10000; //10 seconds
            timer1.Elapsed += new System.Timers.ElapsedEventHandler(this.timer1_Tick);
            timer1.Enabled = true;
            PM_Logs.WriteErrorLog("Print Monitor Service started");
        }

        private void timer1_Tick(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Interval equals 10000 only until the first tick changes it, so this branch runs once
            // per service start.
            if (timer1.Interval == 10000)
            {
                // From now on ticks arrive every 7 hours, and only those falling in the hour
                // window below start a scan.
                timer1.Interval = 25200000; // 7 horas (25200000 ms)
                PM_Logs.WriteErrorLog("Primer Escaneado Started");
                PM_Monitor.Start();
            }
            else
            {
                int hour_now = DateTime.Now.Hour;
                
                // The test accepts hours 11 through 16, so 10:45 is skipped and 16:59 runs. For
                // example, if the first scan is at 09:00, later ticks at 16:00, 23:00, 06:00 and
                // 13:00 give scans at 16:00 and 13:00 only.
                if(hour_now > 10 && hour_now < 17)
                {
                    PM_Logs.WriteErrorLog("Escaneado Programado Iniciado");
                    PM_Monitor.Start();
                }
            }
            
        }

        protected override void OnStop()
        {
            // Disabling the timer stops future ticks, but a scan already in progress keeps
            // running.
            timer1.Enabled = false;
            PM_Logs.WriteErrorLog("Print Monitor Service stopped");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "Print Monitor Service";
        }
    }

    /// <summary>
    /// Static access to config.ini, and configData stays null until ReadConfig has run.
    /// </summary>
    class PM_Config
    {
        /// <summary>
        /// The path is built from the application base directory so the file is found beside the
        /// executable, whatever the service's working directory is.
        /// </summary>
        public static string configFile = AppDomain.CurrentDomain.BaseDirectory + @"\config.ini";
        public static FileIniDataParser parser = new FileIniDataParser();
        public static IniData configData;

        public static void ReadConfig()
        {
            configData = parser.ReadFile(configFile);
        }

        public static void WriteConfig() //Write Any parameter if you want
        {
            parser.WriteFile(configFile,configData);
        }

        public static string getResellerKey()
        {
            return configData["license"]["key"];
        }

        public static string getAgentKey()
        {
            return configData["license"]["agent"];
        }

        /// <summary>
        /// A server-issued agent key is stored only while the configured one is blank; an existing
        /// key is kept. WriteConfig rewrites the whole loaded file.
        /// </summary>
        public static void checkAgentKey(string AgentKey)
        {
            if(configData["license"]["agent"].Trim() == "")
            {
                configData["license"]["agent"] = AgentKey;
                PM_Config.WriteConfig();
            }
        }

        public static string getHostURL()
        {
            bool ssl = bool.Parse(configData["host"]["ssl"]);
            string host = configData["host"]["host"];
            return (ssl ? "https://" : "http://") + host;
        }
        
        /// <summary>
        /// Collects the values of every key in the [IPList] section in file order; the key names
        /// themselves are ignored.
        /// </summary>
        public static List<string> getIPsList()
        {
            List<string> ipsList = new List<string>();
            foreach(KeyData key in configData["IPList"])
            {
                ipsList.Add(key.Value);
            }
            return ipsList;
        }

        public static bool scanAllNetwork()
        {
            return bool.Parse(configData["scan"]["all"]);
        }

        /// <summary>
        /// Reads keys ip1, ip2 and so on from the [scan] section; GenerateIpsList uses positions 1
        /// to 3.
        /// </summary>
        public static String getIpFixed(int position)
        {
            return configData["scan"]["ip"+position];
        }


    }

    /// <summary>
    /// Appends timestamped lines to logs.txt beside the executable and swallows every exception, so
    /// a logging failure never interrupts a scan or a start or stop.
    /// </summary>
    class PM_Logs
    {
        public static void WriteErrorLog(string Message)
        {
            try
            {
                using (StreamWriter sw = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + @"\logs.txt", true))
                {
                    sw.WriteLine(DateTime.Now.ToString() + ": " + Message);
                    sw.Flush();
                    sw.Close();
                }
            }
            catch
            {
            }
        }
    }

    class PM_Monitor
    {
        /// <summary>
        /// Failures before the per-IP loop abort the whole scan with one log entry, while a failure
        /// for one device is logged and the loop moves on. Because the config is reloaded here,
        /// edits to config.ini take effect on the next scan without a restart.
        /// </summary>
        public static void Start()
        {
            try
            {
                PM_Logs.WriteErrorLog("Inicio Scan");
                PM_Config.ReadConfig();

                PM_Service.BaseURL = PM_Config.getHostURL();

                NameValueCollection response = PM_Service.AgentCheck(PM_Config.getResellerKey(), PM_Config.getAgentKey());
                // A response code of 0 means success, and any other code aborts the scan.
                if (int.Parse(response["response"]) != 0) throw new Exception("Reseller Key or Agent Key security issues: " + (response["response"]));
                string session = (response["session"]);
                string a_key = (response["a_key"]);
                // Persists the agent key returned by the server so later runs send it.
                PM_Config.checkAgentKey(a_key);

                List<string> IPsList = GenerateIpsList(); //Scan the network

                NameValueCollection response_OIDsIndex = PM_Service.OIDsIndex(session, a_key); //POST to server with the agent id "session and A_KEY"
                if (int.Parse(response_OIDsIndex["response"]) != 0) throw new Exception("Error geting the OIDS index: " + (response_OIDsIndex["response"]));

                List<string> OIDsIndexList = GenerateOIDsList(response_OIDsIndex); //Build a List of OIDS ex: 1.3.6.1.4.1.38526 ...

                foreach (string ip in IPsList)
                {
                    // An empty string means the host did not answer or its identifier matched no
                    // prefix.
                    string oid_index = isSNMP(ip, OIDsIndexList);
                    if (oid_index != "") //La consulta SNMP funciono en este IP con alguno de los prefijos de OID
                    {
                        PM_Logs.WriteErrorLog("Query IP: " + ip + " con index: " + oid_index);
                        try
                        {
                            QueryMFP(session, a_key, ip, oid_index);
                        }
                        catch(Exception e)
                        {
                            PM_Logs.WriteErrorLog("ERROR Query IP: " + ip + " con index: " + oid_index + ": " + e.Message);
                        }                        
                    }
                }
            }
            catch (Exception ex)
            {
                PM_Logs.WriteErrorLog("Error durante el programa: " + ex.Message);
            }
            PM_Logs.WriteErrorLog("Fin Scan");
        }

        /// <summary>
        /// Returns the addresses listed in [IPList], plus a full sweep of one /24 range when [scan]
        /// all is true. Duplicates between the two are kept.
        /// </summary>
        public static List<string> GenerateIpsList()
        {
            List<string> Ips = PM_Config.getIPsList();

            if (PM_Config.scanAllNetwork())
            {
                // Each of the first three octets can be overridden from the config; a blank value
                // falls back to the machine's own address.
                string manual = PM_Config.getIpFixed(1).Trim();
                string manual2 = PM_Config.getIpFixed(2).Trim();
                string manual3 = PM_Config.getIpFixed(3).Trim();

                string[] myIP = GetMyIp();
                string currentIP = myIP[0] + "." + myIP[1] + "." + myIP[2] + "." + myIP[3];

                string P1 = (manual == "") ? myIP[0] : manual;
                string P2 = (manual2 == "") ? myIP[1] : manual2;
                string P3 = (manual3 == "") ? myIP[2] : manual3;

                // The loop includes .0 and .255, so one sweep adds up to 256 addresses.
                for (int i = 0; i <= 255; i++)
                {
                    string ip = P1 + "." + P2 + "." + P3 + "." + i;
                    if (ip != currentIP) // Not add yourself
                        Ips.Add(ip);
                }

            }
            return Ips;
        }

        /// <summary>
        /// Reads oidNum and then keys oid[0] to oid[n-1]; oidNum = 2 yields the values of oid[0]
        /// and oid[1]. A missing key adds a null entry.
        /// </summary>
        public static List<string> GenerateOIDsList(NameValueCollection response)
        {
            List<string> OIDsIndexList = new List<string>();
            int total = int.Parse(response["oidNum"]);
            for (int i = 0; i < total; i++)
            {
                OIDsIndexList.Add(response["oid[" + i + "]"]);
            }
            return OIDsIndexList;
        }

        /// <summary>
        /// Queries one fixed OID with community "public" and returns the first server prefix, in
        /// server order, that the returned value starts with. When prefixes nest, their order
        /// decides which one is chosen.
        /// </summary>
        public static string isSNMP(string ip, List<string> OIDsIndex)
        {
            string OID = "1.3.6.1.2.1.1.2.0";
            string community = "public";

            List<string> OIDs = new List<string>();
            OIDs.Add(OID);
            Dictionary<string, string> result = SNMPGET(ip, community, OIDs);

            if (result.ContainsKey(OID))
            {
                string SNMPvalue = result[OID]; //ej: 1.3.6.1.4.1.38526.13 HP M227
                foreach (string OIDIndexValue in OIDsIndex)
                {
                    int OIDIndexValueLength = OIDIndexValue.Length;
                    // Checking the length first keeps Substring from throwing when the value is
                    // shorter than the prefix.
                    if (OIDIndexValueLength <= SNMPvalue.Length)
                        if (SNMPvalue.Substring(0, OIDIndexValueLength) == OIDIndexValue)
                            return OIDIndexValue; //Ej: 1.3.6.1.4.1.38526
                }
            }
            return "";
        }

        /// <summary>
        /// Sends one SNMPv1 GET per OID with a 3000 ms timeout and keys the results by OID string.
        /// OIDs that get no reply are simply absent from the dictionary, so callers cannot tell a
        /// silent host from an invalid one.
        /// </summary>
        public static Dictionary<string, string> SNMPGET(string ip, string community, List<string> OIDs)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();

            SimpleSnmp snmp = new SimpleSnmp(ip, community);
            snmp.Timeout = 3000;

            // An agent that fails validation yields the same empty dictionary as a host that does
            // not answer.
            if (!snmp.Valid)
                return result;

            foreach (string OID in OIDs)
            {
                Dictionary<Oid, AsnType> response = snmp.Get(SnmpVersion.Ver1, new string[] { OID });

                if (response != null)
                    foreach (KeyValuePair<Oid, AsnType> kvp in response)
                    {
                        result[kvp.Key.ToString()] = kvp.Value.ToString();
                    }
            }
            return result;
        }

        /// <summary>
        /// Returns the four octets of the first host address whose text splits into four
        /// dot-separated parts, or an empty array if there is none.
        /// </summary>
        public static string[] GetMyIp()
        {
            //GET MY IP HERE
            string[] myIP = new string[0];
            IPAddress[] host = Dns.GetHostAddresses(Dns.GetHostName());
            foreach (IPAddress ipa in host)
            {
                string[] IPParts = ipa.ToString().Split(".".ToCharArray());
                if(IPParts.Length == 4)
                {
                    myIP = IPParts;
                    break;
                }
            }
            return myIP;
        }

        /// <summary>
        /// Fetches the OID list for the matched prefix, reads those OIDs from the device and posts
        /// the values. A non-zero code from either call throws, and the caller logs it per device.
        /// </summary>
        public static void QueryMFP(string session, string a_key, string ip, string OID_index)
        {
            NameValueCollection response = PM_Service.OIDsAttributes(session, a_key, OID_index); //Get SNMP attributes
            if (int.Parse(response["response"]) != 0) throw new Exception("Error geting the OIDS attributes: " + (response["response"]));

            List<string> OIDs = new List<string>();
            
            //WE GENERATE THE LIST OF ALL SNMP OIDS THAT WE NEED TO QUERY BASED ON THE RESPONSE
            int total = int.Parse(response["oidNum"]);
            for (int i = 0; i < total; i++)
            {
                OIDs.Add(response["oid[" + i + "]"]); //ADD every OID to the OIDs list
            }

            //MAKE THE SNMP GET REQUEST
            Dictionary<string, string> SNMPvalues = SNMPGET(ip, "public", OIDs);

            // Only OIDs that answered are sent, because SNMPGET leaves out the rest.
            NameValueCollection response_OIDsValues = PM_Service.OIDsValues(session, a_key, OID_index, SNMPvalues, ip); //Send all values to the server

            if (int.Parse(response_OIDsValues["response"]) != 0)
            {
                Console.WriteLine(response_OIDsValues["msg"]);
                throw new Exception("Error sending all values to the server: " + (response_OIDsValues["response"]));
            }
        }
    }

    class PM_Service
    {
        public static string BaseURL;
        /// <summary>
        /// POSTs the UTF-8 body and parses the reply as a query string, so a reply of
        /// "response=0&amp;session=s" gives response["response"] = "0". WebClient throws on HTTP
        /// errors, and the exception propagates to the caller.
        /// </summary>
        public static NameValueCollection API(string url, string data)
        {
            NameValueCollection result = new NameValueCollection();
            using (WebClient client = new WebClient())
            {
                Byte[] postData = System.Text.Encoding.UTF8.GetBytes(data);

                Byte[] responseBytes = client.UploadData(url, "POST", postData);

                result = HttpUtility.ParseQueryString(System.Text.Encoding.UTF8.GetString(responseBytes, 0, responseBytes.Length));
            }
            return result;
        }
        
        public static NameValueCollection AgentCheck(string ResellerKey, string AgentKey)
        {
            // A blank reseller key returns an empty collection without calling the server. The
            // caller's int.Parse of the missing "response" then throws, and Start logs the scan as
            // failed.
            if (ResellerKey.Trim().Length == 0) return new NameValueCollection() {};
            string request_url = BaseURL + "/api/rCheck";
            string data = "r_key=" + ResellerKey + "&a_key=" + AgentKey;
            return API(request_url, data);
        }

        public static NameValueCollection OIDsIndex(string session, string AgentKey)
        {
            // The same short-circuit applies here: a blank session or agent key skips the request
            // and returns an empty collection.
            if (AgentKey.Trim().Length == 0 || session.Trim().Length == 0) return new NameValueCollection() { };
            string request_url = BaseURL + "/api/OIDsIndex";
            string data = "session="+session+"&a_key=" + AgentKey;
            return API(request_url, data);
        }

        public static NameValueCollection OIDsAttributes(string session, string AgentKey, string OID_index)
        {
            if (AgentKey.Trim().Length == 0 || session.Trim().Length == 0 || OID_index.Trim().Length == 0) return new NameValueCollection() { };
            string request_url = BaseURL + "/api/OIDsAttributes";
            string data = "session=" + session + "&a_key=" + AgentKey + "&OID_index=" + OID_index;
            return API(request_url, data);
        }

        public static NameValueCollection OIDsValues(string session, string AgentKey, string OID_index, Dictionary<string, string> SNMPvalues, string ip)
        {
            if (AgentKey.Trim().Length == 0 || session.Trim().Length == 0 || OID_index.Trim().Length == 0) return new NameValueCollection() { };
            string request_url = BaseURL + "/api/OIDsValues";
            string data = "session=" + session + "&a_key=" + AgentKey + "&OID_index=" + OID_index + "&ip=" + ip;

            foreach (KeyValuePair<string, string> kvp in SNMPvalues)
            {
                // Each OID becomes a field name and its value is URL-escaped, so key k with value
                // "a b" appends "&k=a%20b".
                data = data + "&"+kvp.Key+"=" + Uri.EscapeDataString(kvp.Value);
            }

            return API(request_url, data);
        }
    }
}
