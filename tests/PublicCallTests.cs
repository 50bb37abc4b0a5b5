using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace TaldeLio.Tests
{
    // Public calls that no provider path reaches, made in this process against the same stand-ins.
    public class PublicCallTests
    {
        const string Site = "localhost", User = "tivoli", Password = "secret";
        /// <summary>
        /// Full object references under Agent.Root; CRAC_B has one child, Humidity, and Supply
        /// accepts the Adjust command.
        /// </summary>
        const string CRAC_B = Agent.Root + ".CRAC.CRAC_B", Supply = Agent.Root + ".CRAC.CRAC_A.SupplyTemp";
        static readonly Agent agent = new Agent("webServiceRetryInterval=0");
        static MSSOAPLib30.SoapClient30 client;

        /// <summary>
        /// Runs once before the first test. The variables must be set before
        /// processEnvironmentVariables and ProcessEnvironmentFile run, and the connection is opened
        /// only after settings are loaded.
        /// </summary>
        static PublicCallTests()
        {
            // From here on, relative paths resolve against the agent folder for the whole process.
            Directory.SetCurrentDirectory(agent.Folder);
            Environment.SetEnvironmentVariable("AGENT_BIN_DIR", agent.Folder);
            Environment.SetEnvironmentVariable("KE6_SITE_FILE", agent.FilePath("site.txt"));
            Environment.SetEnvironmentVariable("KE6_INSTANCE_NAME", "inprocess");
            JALBERIOLogger.LogInit("test");
            JALBERIOUtils.processEnvironmentVariables();
            JALBERIOUtils.ProcessEnvironmentFile();
            client = JALBERIOWebServices.SetupConnection(Site, User, Password, null, "ReadProperty", false);
        }

        /// <summary>
        /// Swaps Console.Out for a StringWriter, runs the call and returns the captured text. The
        /// finally block puts the console back even when the call throws, including an assertion
        /// that fails inside it.
        /// </summary>
        static string Printed(Action call)
        {
            TextWriter console = Console.Out;
            StringWriter printed = new StringWriter();
            Console.SetOut(printed);
            try { call(); }
            finally { Console.SetOut(console); }
            return printed.ToString();
        }

        [Fact]
        public void ListingCalls_PrintTheDevicesObjectsAndCommands()
        {
            Assert.Equal("NAE1;device;NAE1\n", Printed(() => JALBERIOWebServices.PrintDeviceList(client, Site, User, Password, new string[1])));
            // With true, the output lists CRAC_B itself before its child Humidity, one reference
            // per line.
            Assert.Equal(CRAC_B + "\n" + CRAC_B + ".Humidity\n", Printed(() => JALBERIOWebServices.PrintObjectList(client, Site, User, Password, new[] { CRAC_B }, true)));
            Assert.Equal(Supply + ";Adjust\n", Printed(() => JALBERIOWebServices.PrintCommandList(client, Site, User, Password, new[] { Supply })));
        }

        [Fact]
        public void WriteAndCommand_ChangeWhatIsReadAfterwards()
        {
            // The assertion runs inside Printed, so both the return code 0 and the "True" line
            // that writeProperty prints are checked.
            string printed = Printed(() => Assert.Equal(0, JALBERIOWebServices.writeProperty(client, Site, User, Password, new[] { Supply }, new[] { "Description" }, "Adjusted supply air")));
            Assert.Equal("True\n", printed);
            Assert.Equal("Adjusted supply air", JALBERIOWebServices.getProperty(client, Site, User, Password, Supply, "Description"));

            // After Adjust with "66", Present Value reads back as "66". Release is not among the
            // commands that PrintCommandList lists for Supply, so it returns a nonzero code.
            Assert.Equal(0, JALBERIOWebServices.sendCommand(client, Site, User, Password, Supply, "Adjust", new[] { "66" }));
            Assert.Equal("66", JALBERIOWebServices.getProperty(client, Site, User, Password, Supply, "Present Value"));
            Assert.NotEqual(0, JALBERIOWebServices.sendCommand(client, Site, User, Password, Supply, "Release", new[] { "70" }));
        }

        [Fact]
        public void PropertyCalls_PrintValuesAndPropertyNames()
        {
            // Prints one line per object, the parent before its child, with semicolon-separated
            // fields.
            Assert.Equal(CRAC_B + ";Present Value;;0;;;\n" + CRAC_B + ".Humidity;Present Value;50;50;;;\n",
                Printed(() => JALBERIOWebServices.displayPropertyRecurse(client, Site, User, Password, CRAC_B, "Present Value", true, null)));
            // OneLinePerProperty prints a reference;property line for each property. Contains is
            // used because other property lines come between the two that are checked.
            string names = Printed(() => JALBERIOWebServices.PrintPropertyList("OneLinePerProperty", client, Site, User, Password, new[] { CRAC_B + ".Humidity" }));
            Assert.Contains(CRAC_B + ".Humidity;Object Type\n", names);
            Assert.Contains(CRAC_B + ".Humidity;Present Value\n", names);
            // OneLinePerRef prints one line per reference: two property names for CRAC_B and five
            // for Humidity.
            Assert.Equal("Object Type;Name\nObject Type;Name;Description;Units;Present Value\n",
                Printed(() => JALBERIOWebServices.PrintPropertyList("OneLinePerRef", client, Site, User, Password, new[] { CRAC_B, CRAC_B + ".Humidity" })));
        }

        [Fact]
        public void Reads_AfterALostSession_SignInAgainAndKeepWhatTheRetryRead()
        {
            // a client whose session the site director no longer knows, as after a reset of the Metasys device
            MSSOAPLib30.SoapClient30 lost = new MSSOAPLib30.SoapClient30Class();
            // Initialised against the service WSDL, but no sign-in is ever made on this client.
            lost.MSSoapInit("http://" + Site + "/MetasysIII/WS/BasicServices.asmx?WSDL", "BasicServices", "BasicServicesSoap", "");
            // The private static field is set by reflection so that the library's own connection
            // is the lost one.
            FieldInfo connection = typeof(JALBERIOWebServices).GetField("soapClient", BindingFlags.NonPublic | BindingFlags.Static);

            connection.SetValue(null, lost);
            Assert.Equal("Return air", JALBERIOWebServices.getProperty(lost, Site, User, Password, Agent.Root + ".CRAC.CRAC_A.ReturnTemp", "Description"));
            // Set again so that the second read also starts from the lost client, whatever the
            // first read left in the field.
            connection.SetValue(null, lost);
            Assert.Equal(new[] { CRAC_B + ".Humidity" }, JALBERIOWebServices.getObjectList(lost, Site, User, Password, CRAC_B));
        }

        [Fact]
        public void DLLsExist_OnlyWhenAllFiveMetasysFilesAreThere()
        {
            // The files are empty; only their existence under these five names is checked.
            string metasys = Directory.CreateTempSubdirectory("ke6metasys").FullName;
            Directory.CreateDirectory(Path.Combine(metasys, ".NET App"));
            string[] dlls = { "MetasysSystemSecureDataAccess.dll", ".NET App/Interop.MetasysSystemSecureDataAccess.dll", ".NET App/Interop.MSHeaderHandler.dll", ".NET App/Interop.MSSOAPLib30.dll", ".NET App/Interop.MSXML2.dll" };
            foreach (string dll in dlls)
                File.WriteAllText(Path.Combine(metasys, dll), "");
            Environment.SetEnvironmentVariable("KE6_METASYS_DLL_LOCATION", metasys);
            JALBERIOUtils.processEnvironmentVariables();
            // Clearing the variable afterwards shows that DLLsExist uses the location kept by
            // processEnvironmentVariables.
            Environment.SetEnvironmentVariable("KE6_METASYS_DLL_LOCATION", null);

            Assert.True(JALBERIOUtils.DLLsExist());
            // dlls[3] is Interop.MSSOAPLib30.dll; removing any one of the five files makes
            // DLLsExist return false.
            File.Delete(Path.Combine(metasys, dlls[3]));
            Assert.False(JALBERIOUtils.DLLsExist());
        }

        [Fact]
        public void ConvertStringtoUTF8_GivesTheUTF8Bytes()
        {
            byte[] utf8 = null;
            // ° is U+00B0, which encodes in UTF-8 as C2 B0 and is followed by the single byte for
            // 'C'. The ref array is filled in by the call.
            JALBERIOUtils.ConvertStringtoUTF8("°C", ref utf8);
            Assert.Equal(new byte[] { 0xC2, 0xB0, (byte)'C' }, utf8);
        }

        [Fact]
        public void Logging_FollowsTheToggledLevelAndTheLogFileSettings()
        {
            // At the error level, the 4000 entry is dropped and the 6000 entry is written with an
            // ERROR: prefix. After the toggle to info, 4000 entries are written with INFO:.
            JALBERIOLogger.ToggleLoggingLevel("error");
            JALBERIOLogger.LogEntry(4000, "PublicCallTests", "Logging", "info while at error level");
            JALBERIOLogger.LogEntry(6000, "PublicCallTests", "Logging", "error while at error level");
            JALBERIOLogger.ToggleLoggingLevel("info");
            JALBERIOLogger.LogEntry(4000, "PublicCallTests", "Logging", "info while at info level");
            // The file is found by pattern; its name carries the instance name "inprocess" and the
            // "test" name given to LogInit.
            string log = File.ReadAllText(Directory.GetFiles(agent.FilePath("logs"), "ke6_provider__inprocess_test_*")[0]);
            Assert.DoesNotContain("info while at error level", log);
            Assert.Contains("ERROR: error while at error level", log);
            Assert.Contains("INFO: info while at info level", log);
            // An unrecognised level is not logged to the file; it prints a DEBUG line on the
            // console instead.
            Assert.Equal("DEBUG: ERROR: lvl=<1234> not recognized\n", Printed(() => JALBERIOLogger.LogEntry(1234, "PublicCallTests", "Logging", "unknown level")));

            CCLogger logger = new CCLogger("rotationLogger", agent.FilePath("ke6_provider.property"), "jciagentLog.cat");
            logger.SetFileHandler("rotationLogger");
            // The file name gains a JALBERIO. prefix. The assertions below show that after 50
            // lines the file stays at 1 KB or less, with a .1 backup and no .2.
            JALBERIOLogger.SetLoggingFile(logger, agent.FilePath("rotation/"), "test.log", "2", "1");
            for (int i = 0; i < 50; i++)
                CCLogger.CCgLogText(logger.Logger, "line " + i + " written to a log file of at most 1 KB");
            Assert.InRange(new FileInfo(agent.FilePath("rotation/JALBERIO.test.log")).Length, 1, 1024);
            Assert.True(File.Exists(agent.FilePath("rotation/JALBERIO.test.log.1")));
            Assert.False(File.Exists(agent.FilePath("rotation/JALBERIO.test.log.2")));
        }
    }
}
