using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;


namespace LaddieCon
{
    class ClassMain
    {
        Tpdd _tpdd;
        /// <summary>
        /// Shared by every class through ClassMain.Config; it is null until Main creates it, so
        /// nothing that reads it may run earlier.
        /// </summary>
        public static Config Config = null;

        public void Run()
        {
            // Serial mode uses LaddieIoWin32 when -win32 was given and LaddieIo otherwise; either
            // is built here, after Main has filled Config.
            switch (Config.CommMode) {
                case CommMode.SerialMode:
                    _tpdd = new Tpdd(
                            Config.Win32Mode ? new LaddieIoWin32() : new LaddieIo(),
                            Config);
                    break;
                case CommMode.TcpMode:
                    _tpdd = new Tpdd(new LaddieTcpSvc(Config), Config);
                    break;
                default:
                    // Reached only if CommMode holds a value outside the two cases; the catch in
                    // Main prints it.
                    throw new ArgumentOutOfRangeException();
            }
            
            // Activate is called once; after that ExitNow is checked before each call to
            // ProcessCommand, and the loop ends when it returns true.
            _tpdd.Activate();

            while (!_tpdd.ExitNow())
                _tpdd.ProcessCommand();
        }

        // --[ MAIN ]---------------------------------------------
        [STAThread]
        static void Main(string[] args)
        {
            try {
                ShowHeader();
                Config = new Config();
                // With no arguments the defaults stay: serial mode on COM1.
                if (args.Length > 0) {
                    if (!ParseTCP(args[0])) {
                        Config.ComPort = args[0];
                        Config.CommMode = CommMode.SerialMode;
                    }

                    // ushort.Parse limits ExtOfs to 0..65535 even though the field is a uint; text
                    // such as '70000' throws and ends in the catch below.
                    if (args.Length > 1)
                        Config.ExtOfs = ushort.Parse(args[1]);

                    //Additional options
                    if (args.Length >= 3) {
                        // Options start at the third argument, so the port and ExtOfs must come
                        // first. Valued options need the '-name=value' form: '-baud=9600' gives
                        // cmdline[1] = '9600', while '-baud' alone has no cmdline[1] and throws.
                        for (int i = 2; i < args.Length; i++) {
                            string opt = args[i];
                            string[] cmdline = opt.Split('=');
                            // Only the exact text '-win32' sets Win32Mode to true; a longer option
                            // with that prefix, such as '-win32=x', sets it to false.
                            if (opt.StartsWith("-win32"))
                                Config.Win32Mode = opt.ToLower().Equals("-win32");
                            else if (opt.StartsWith("-baud"))
                                Config.BaudRate = int.Parse(cmdline[1].Trim());
                            else if (opt.StartsWith("-resp"))
                                Config.RespSz = int.Parse(cmdline[1].Trim());
                            else if (opt.StartsWith("-req"))
                                Config.ReqSz = int.Parse(cmdline[1].Trim());
                            else if (opt.StartsWith("-ext"))
                                Config.ExtLen = uint.Parse(cmdline[1].Trim());
                        }
                    }
                }

                if (Config.Win32Mode)
                    Console.WriteLine("NATIVE WIN32 SERIAL API MODE");

                new ClassMain().Run();
            }
            catch (Exception ex) {
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
            }
        }

        static bool ParseTCP(string portString)
        {
            const string regExpression = @"tcp:\/\/(?<address>[^:]*)(?::(?<port>[0-9]*))?";
            Regex reg = new Regex(regExpression);
            var m = reg.Match(portString);
            if (!m.Success)
                return false;
            // Loopback is the starting value and is kept for an empty host or '-'.
            Config.IPAddress = IPAddress.Loopback;
            if (m.Groups["address"].Success) {
                string ipString = m.Groups["address"].Value;
                if (ipString.Equals("-"))
                    Config.IPAddress = IPAddress.Loopback;
                else if (ipString.Equals("*"))
                    Config.IPAddress = IPAddress.Any;
                else {
                    var ipAddresses = Dns.GetHostAddresses(ipString);
                    if (ipString.Length > 0)
                        Config.IPAddress = ipAddresses[0];
                }
            }
            if (m.Groups["port"].Success) {
                int port;
                if (!int.TryParse(m.Groups["port"].Value, out port))
                    port = 8085; //default
                Config.TcpPort = port;
            }
            Config.CommMode = CommMode.TcpMode;
            return true;
        }

        static void ShowHeader()
        {
            Console.WriteLine("================================================================================");
            Console.WriteLine("{0} {1} ({2})", Title, Description, CompanyName);
            Console.WriteLine("Built        : " + RetrieveLinkerTimestamp());
            Console.WriteLine("File Version : " + FileVersion);
            Console.WriteLine("Version      : " + AssemblyVersion);
            Console.WriteLine("Copyright    : " + CopyrightHolder);
            Console.WriteLine("Working Dir  : " + Directory.GetCurrentDirectory());
            Console.WriteLine("================================================================================");
        }

        #region-[ Assembly Attribute accessors ]---------------

        static string FileVersion
        {
            get
            {
                var executingAssembly = Assembly.GetExecutingAssembly();
                FileVersionInfo myFileVersionInfo =
                    FileVersionInfo.GetVersionInfo(executingAssembly.Location);
                return myFileVersionInfo.FileVersion;
            }
        }

        static Version AssemblyVersion
        {
            get { return Assembly.GetCallingAssembly().GetName().Version; }
        }

        static string Title
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(
                    typeof (AssemblyTitleAttribute), false);
                if (attributes.Length > 0) {
                    AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute) attributes[0];
                    if (titleAttribute.Title.Length > 0)
                        return titleAttribute.Title;
                }
                // Falls back to the assembly's file name when there is no title attribute or its
                // title is empty.
                return Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
            }
        }

        static string ProductName
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(
                    typeof (AssemblyProductAttribute), false);
                return attributes.Length == 0 ? "" : ((AssemblyProductAttribute) attributes[0]).Product;
            }
        }

        static string Description
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(
                    typeof (AssemblyDescriptionAttribute), false);
                return attributes.Length == 0 ? "" : ((AssemblyDescriptionAttribute) attributes[0]).Description;
            }
        }

        static string CopyrightHolder
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(
                    typeof (AssemblyCopyrightAttribute), false);
                return attributes.Length == 0 ? "" : ((AssemblyCopyrightAttribute) attributes[0]).Copyright;
            }
        }

        static string CompanyName
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(
                    typeof (AssemblyCompanyAttribute), false);
                return attributes.Length == 0 ? "" : ((AssemblyCompanyAttribute) attributes[0]).Company;
            }
        }

        /// <summary>
        /// Get linker appended build timestamp.
        /// Retrieve the time & date that the specified assembly was linked.
        /// </summary>
        static DateTime RetrieveLinkerTimestamp()
        {
            string filePath = Assembly.GetExecutingAssembly().Location;
            // In the PE file format, offset 60 holds the file offset of the PE signature, and the
            // COFF header's TimeDateStamp lies 8 bytes after it. Only the first 2048 bytes are
            // read, so that offset plus 12 must fall inside them or ToInt32 throws.
            const int c_PeHeaderOffset = 60;
            const int c_LinkerTimestampOffset = 8;
            byte[] b = new byte[2048];
            Stream s = null;

            try {
                s = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                s.Read(b, 0, 2048);
            }
            finally {
                // The stream is closed even if Read throws.
                if (s != null) s.Close();
            }

            int i = BitConverter.ToInt32(b, c_PeHeaderOffset);
            // The stamp counts seconds from the Unix epoch, so it is added to that base; the
            // result stays UTC until the offset below is applied.
            int secondsSince1970 = BitConverter.ToInt32(b, i + c_LinkerTimestampOffset);
            DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0);
            dt = dt.AddSeconds(secondsSince1970);
            // The whole local offset, minutes included, is added.
            dt = dt.Add(TimeZone.CurrentTimeZone.GetUtcOffset(dt));
            return dt;
        }
        #endregion
    }
}
