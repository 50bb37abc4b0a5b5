/*
 * Exercises the built provider end to end. Each test prepares an Agent, sometimes overwriting its
 * site, env or mapping file, runs the provider with newline-separated requests, and checks the
 * "row:" and "end:" lines on standard output, the log text and the files left in the agent folder.
 * Expected numbers are traced from Agent.Site. For example, SupplyTemp 64.4 deg F is (64.4 - 32) *
 * 5 / 9 = 18 deg C, reported as 180. Most runs end with "shutdown"; the rest end by closing input
 * or by a failure that stops the provider.
 */
using System;
using System.IO;
using System.Xml.Linq;
using Xunit;

namespace TaldeLio.Tests
{
    // The provider as the agent runs it: the built program, started in an agent folder, fed requests.
    public class ProviderTests
    {
        /// <summary>
        /// The file that discovery writes and cached discovery reads, one
        /// "reference;name;type;description;units" line per object.
        /// </summary>
        const string Discovery = "ke6_discovery_" + Agent.Instance + ".txt";

        [Fact]
        public void StartUp_RegistersTheGroupsWritesItsLogAndDeletesOldLogsOfItsInstance()
        {
            Agent agent = new Agent();
            Directory.CreateDirectory(agent.FilePath("logs"));
            string[] logs = { "logs/ke6_provider__" + Agent.Instance + "_old.log", "logs/ke6_provider__other_old.log", "logs/ke6_provider__" + Agent.Instance + "_new.log" };
            foreach (string log in logs)
                agent.Write(log, "earlier run");
            // Own-instance logs 721 minutes old are deleted and those 700 minutes old are kept, so
            // the age limit lies between the two. The other instance's 721-minute log shows that
            // only this instance's logs are removed.
            File.SetLastWriteTime(agent.FilePath(logs[0]), DateTime.Now.AddMinutes(-721));
            File.SetLastWriteTime(agent.FilePath(logs[1]), DateTime.Now.AddMinutes(-721));
            File.SetLastWriteTime(agent.FilePath(logs[2]), DateTime.Now.AddMinutes(-700));

            agent.Run("shutdown\n");

            Assert.Contains("25 attribute groups registered", agent.Output);
            Assert.Contains("JALBERIO Metasys agent data provider started", agent.Log);
            Assert.False(File.Exists(agent.FilePath(logs[0])));
            Assert.True(File.Exists(agent.FilePath(logs[1])));
            Assert.True(File.Exists(agent.FilePath(logs[2])));
        }

        [Fact]
        public void Discovery_WritesTheObjectsUnderTheRootFolderAndTheDeviceXml()
        {
            Agent agent = new Agent();
            // A description with a quote, an ampersand and angle brackets checks that the
            // discovery file keeps it as is while the device XML escapes it.
            agent.Write("site.txt", Agent.Site.Replace("|Supply air|", "|Supply \"air\" & <fan>|"));

            agent.Run("shutdown\n");

            string[] discovered = File.ReadAllLines(agent.FilePath(Discovery));
            // 10 is the count of non-folder objects under Root in Agent.Site; the folders and the
            // two NAE1/Building objects are left out.
            Assert.Equal(10, discovered.Length);
            Assert.Contains(Agent.Root + ".CRAC.CRAC_A.SupplyTemp;SupplyTemp;AV;Supply \"air\" & <fan>;deg F", discovered);
            // Fan has no units in the site file, and its line ends in a single space where the
            // units go.
            Assert.Contains(Agent.Root + ".CRAC.CRAC_A.Fan;Fan;BV;Fan status; ", discovered);
            string[] devices = File.ReadAllLines(agent.FilePath("ke6_fullyqualified_devices_" + Agent.Instance + ".xml"));
            Assert.Equal(16, devices.Length);
            Assert.Contains(devices, d => d.StartsWith("<device device_type=\"derived\"") && d.Contains(" subnode=\"CRAC_A\"")
                && d.Contains(" fqattrname=\"CRAC_Summary.supply_air_temperature\" reference=\"" + Agent.Root + ".CRAC.CRAC_A.SupplyTemp\""));
            // XElement.Parse succeeds and gives back the original text only if the attribute was
            // written XML-escaped.
            Assert.Contains(devices, d => XElement.Parse(d).Attribute("metasysDescription").Value == "Supply \"air\" & <fan>");
        }

        [Fact]
        public void CachedDiscovery_UsesTheDiscoveryFileAndMarksObjectsThatAreGone()
        {
            // The cached file lists only CRAC_A objects, one of them missing from the site, so the
            // answers come from this file and not from the site's objects.
            Agent agent = new Agent("usecachedMetasysDevices=yes");
            string cached = Agent.Root + ".CRAC.CRAC_A.SupplyTemp;SupplyTemp;AV;Supply air;deg F\n"
                          + Agent.Root + ".CRAC.CRAC_A.Gone;Gone;AV;Removed sensor;deg F\n";
            agent.Write(Discovery, cached);

            agent.Run("CRAC_nodes\nCRAC_Analog_Devices CRAC_A\nshutdown\n");

            // The discovery file is left exactly as written, so cached discovery does not rewrite
            // it.
            Assert.Equal(cached, agent.Read(Discovery));
            Assert.Contains("end: CRAC_nodes , 1 rows", agent.Output);
            Assert.Contains("row: SupplyTemp | Supply air | 180 | deg C", agent.Output);
            // Gone has no Metasys object, so every value column gives -1002.
            Assert.Contains("row: Gone | -1002 | -1002 | -1002", agent.Output);
        }

        [Fact]
        public void CachedDiscovery_WithoutADiscoveryFile_DiscoversAnew()
        {
            // With no discovery file the provider discovers the site again: it writes all 10
            // objects and finds both CRAC_A and CRAC_B.
            Agent agent = new Agent("usecachedMetasysDevices=yes").Run("CRAC_nodes\nshutdown\n");

            Assert.Equal(10, File.ReadAllLines(agent.FilePath(Discovery)).Length);
            Assert.Contains("end: CRAC_nodes , 2 rows", agent.Output);
        }

        [Fact]
        public void FileBasedDiscovery_MonitorsTheObjectsOfTheMappingFile()
        {
            Agent agent = new Agent();
            // The first line starts with "*" and is skipped. The second maps a Tivoli name without
            // the Root prefix to a real object.
            agent.Write("itm_metasysmapping_" + Agent.Instance + ".txt", "* Tivoli name,Metasys reference\nCRAC.CRAC_A.SupplyTemp,NAE1/Building.AHU_1.SAT\n");

            agent.Run("CRAC_nodes\nCRAC_Analog_Devices CRAC_A\nshutdown\n");

            // The discovery line takes the Tivoli name but the real object's type (AI),
            // description and units; SAT's 59 deg F becomes 15 deg C, reported as 150.
            Assert.Equal(new[] { "CRAC.CRAC_A.SupplyTemp;SupplyTemp;AI;AHU supply air;deg F" }, File.ReadAllLines(agent.FilePath(Discovery)));
            Assert.Contains("row: Reserved | %IBM.KE6CRC | CRC | CRAC_A | 06.21.00 | CRAC_A", agent.Output);
            Assert.Contains("row: SupplyTemp | AHU supply air | 150 | deg C", agent.Output);
        }

        [Fact]
        public void MappingFile_MalformedMissingAndTwiceMappedLines()
        {
            Agent agent = new Agent();
            agent.Write("itm_metasysmapping_" + Agent.Instance + ".txt",
                "CRAC.CRAC_A.SupplyTemp,NAE1/Building.AHU_1.SAT\n" +
                "Pump.P_1.Flow,NAE1/Building.AHU_1.Valve\n" +
                "CRAC.CRAC_A,NAE1/Building.AHU_1.Valve\n" +
                "CRAC.CRAC_A.Gone,NAE1/Building.AHU_1.Gone\n" +
                "CRAC.CRAC_A.Valve,Building.AHU_1.Valve\n" +
                "CRAC.CRAC_A.ReturnTemp,NAE1/Building.AHU_1.SAT\n" +
                "CRAC.CRAC_A.Fan\n");

            agent.Run("CRAC_nodes\nshutdown\n");

            string[] discovered = File.ReadAllLines(agent.FilePath(Discovery));
            Assert.Equal(2, discovered.Length);
            Assert.StartsWith("CRAC.CRAC_A.ReturnTemp;ReturnTemp;AI", discovered[1]);
            Assert.Contains("<Pump> is not a valid type", agent.Log);
            Assert.Contains("line[3]: <CRAC.CRAC_A> is malformed", agent.Log);
            Assert.Contains("<NAE1/Building.AHU_1.Gone> however no Metasys object matches that name", agent.Log);
            Assert.Contains("<Building.AHU_1.Valve> is malformed. The expected format is device_reference/reference", agent.Log);
            Assert.Contains("<NAE1/Building.AHU_1.SAT> has been mapped to 2 Tivoli objects", agent.Log);
            Assert.Contains("line[7] is not formated correctly", agent.Log);
            Assert.Contains("end: CRAC_nodes , 1 rows", agent.Output);
        }

        [Fact]
        public void Mapping_ReadsTheRealObjectForTheTivoliObject()
        {
            Agent agent = new Agent();
            // A mapping file without the instance in its name, keyed by full Root references, is
            // used alongside normal discovery. SupplyTemp reads SAT (59 deg F, 150) while
            // ReturnTemp 240 and Humidity 450 still come from their own objects.
            agent.Write("itm_metasysmapping.txt", Agent.Root + ".CRAC.CRAC_A.SupplyTemp,NAE1/Building.AHU_1.SAT\n");

            agent.Run("CRAC_Summary CRAC_A\nCRAC_Analog_Devices CRAC_A\nshutdown\n");

            Assert.Contains("row: CRAC_A | 150 | 240 | 450", agent.Output);
            Assert.Contains("row: SupplyTemp | Supply air | 150 | deg C", agent.Output);
        }

        [Fact]
        public void MappingValidation_IgnoresIncompatibleAndSecondMappings()
        {
            // The first mapping is rejected for units (deg F against %) and the second for type
            // (BV against AV). The third names a missing object. The fourth is accepted, and the
            // fifth repeats it.
            Agent agent = new Agent("metasysMappingFileValidation=yes");
            agent.Write("itm_metasysmapping.txt",
                Agent.Root + ".CRAC.CRAC_A.SupplyTemp,NAE1/Building.AHU_1.Valve\n" +
                Agent.Root + ".CRAC.CRAC_A.Fan,NAE1/Building.AHU_1.Valve\n" +
                Agent.Root + ".CRAC.CRAC_A.ReturnTemp,NAE1/Building.AHU_1.Gone\n" +
                Agent.Root + ".CRAC.CRAC_A.Humidity,NAE1/Building.AHU_1.Valve\n" +
                Agent.Root + ".CRAC.CRAC_A.Humidity,NAE1/Building.AHU_1.Valve\n");

            agent.Run("CRAC_Summary CRAC_A\nshutdown\n");

            // Supply 180 and return 240 keep their own values because their mappings were
            // rejected; humidity shows Valve's 30 % as 300.
            Assert.Contains("row: CRAC_A | 180 | 240 | 300", agent.Output);
            Assert.Contains("has units of <deg F>  and the real object has units of <%>", agent.Log);
            Assert.Contains("has a type of <BV>  and the real object has a type of <AV>", agent.Log);
            Assert.Contains("<NAE1/Building.AHU_1.Gone> however no Metasys object matches that name", agent.Log);
            Assert.Contains("has already been mapped to <NAE1/Building.AHU_1.Valve>", agent.Log);
        }

        [Fact]
        public void NodesRequest_GivesOneReservedRowPerSubnodeOfItsType()
        {
            // The CRAC folder has two subfolders, CRAC_A and CRAC_B, and the site has no Chiller
            // folder, so the answer has no rows.
            Agent agent = new Agent().Run("CRAC_nodes\nChiller_nodes\nshutdown\n");

            Assert.Contains("row: Reserved | %IBM.KE6CRC | CRC | CRAC_A | 06.21.00 | CRAC_A", agent.Output);
            Assert.Contains("end: CRAC_nodes , 2 rows", agent.Output);
            Assert.Contains("end: Chiller_nodes , 0 rows", agent.Output);
        }

        [Fact]
        public void SubnodeNames_AreMadeTEPCompatibleAndUnique()
        {
            // CRAC_B comes out without a space even though its Name is "CRAC B". PDU and Sensor
            // both have a Room_1, and the Sensor one becomes Room_11.
            Agent agent = new Agent().Run("CRAC_nodes\nPDU_nodes\nSensor_nodes\nshutdown\n");

            Assert.Contains("row: Reserved | %IBM.KE6CRC | CRC | CRAC_B | 06.21.00 | CRAC_B", agent.Output);
            Assert.Contains("row: Reserved | %IBM.KE6PDU | PDU | Room_1 | 06.21.00 | Room_1", agent.Output);
            Assert.Contains("row: Reserved | %IBM.KE6SNS | SNS | Room_11 | 06.21.00 | Room_11", agent.Output);
        }

        [Fact]
        public void SummaryRequest_GivesDegreesFahrenheitAsCelsiusTimesTen()
        {
            // 64.4 deg F gives 180, 75.2 deg F gives 240, and 45 % humidity gives 450.
            Agent agent = new Agent().Run("CRAC_Summary CRAC_A\nshutdown\n");

            Assert.Contains("row: CRAC_A | 180 | 240 | 450", agent.Output);
        }

        [Fact]
        public void Conversions_PowerFactorAsPercentAndAnalogValuesTimesTen()
        {
            Agent agent = new Agent().Run("PDU_Summary Room_1\nPDU_Analog_Devices Room_1\nshutdown\n");

            // Power 42.7 kW gives 427 and power factor 0.97 gives 970; the middle column gives -2.
            Assert.Contains("row: Room_1 | 427 | -2 | 970", agent.Output);
            // The site gives PF_TOTAL no units, yet the row reports %.
            Assert.Contains("row: PF_TOTAL | Power factor | 970 | %", agent.Output);
            Assert.Contains("row: Power | PDU power | 427 | kW", agent.Output);
        }

        [Fact]
        public void SummaryRequest_MarksMissingObjectsNotCollectedByTypeOfUnits()
        {
            // CRAC_B has only Humidity (50 gives 500), so both temperature columns give -1002.
            // UPS_9 does not exist and gives -2, -2 and -1002.
            Agent agent = new Agent().Run("CRAC_Summary CRAC_B\nUPS_Summary UPS_9\nshutdown\n");

            Assert.Contains("row: CRAC_B | -1002 | -1002 | 500", agent.Output);
            Assert.Contains("row: UPS_9 | -2 | -2 | -1002", agent.Output);
        }

        [Fact]
        public void RawRequests_GiveOneRowPerAnalogOrBinaryObject()
        {
            Agent agent = new Agent();
            // DewPoint has an empty Present Value and is added after the other CRAC_A objects.
            agent.Write("site.txt", Agent.Site + Agent.Root + ".CRAC.CRAC_A.DewPoint|AV|DewPoint|Dew point|deg F||\n");

            agent.Run("CRAC_Analog_Devices CRAC_A\nCRAC_Binary_Devices CRAC_A\nshutdown\n");

            // Rows follow the site file order. An empty value gives N/A, and its deg F is not
            // converted.
            Assert.Contains("row: SupplyTemp | Supply air | 180 | deg C\nrow: ReturnTemp | Return air | 240 | deg C\nrow: Humidity | Return humidity | 450 | %\nrow: DewPoint | Dew point | N/A | deg F\nend: CRAC_Analog_Devices CRAC_A, 4 rows", agent.Output);
            // Binary rows have no units column and give the Present Value text as is.
            Assert.Contains("row: Fan | Fan status | On\nend: CRAC_Binary_Devices CRAC_A, 1 rows", agent.Output);
        }

        [Fact]
        public void SensorRequest_TellsTemperatureHumidityAndUnknownByUnits()
        {
            // Room_11 is the Sensor folder's subnode. The units pick the kind: deg C gives
            // Temperature, % gives Humidity and cfm gives Unknown. Values are multiplied by ten,
            // so 850 gives 8500.
            Agent agent = new Agent().Run("Sensor_Analog_Devices Room_11\nshutdown\n");

            Assert.Contains("row: Temp | Temperature | Room temperature | 225 | deg C", agent.Output);
            Assert.Contains("row: RH | Humidity | Room humidity | 410 | %", agent.Output);
            Assert.Contains("row: Flow | Unknown | Room airflow | 8500 | cfm", agent.Output);
        }

        [Fact]
        public void WrongPassword_EndsTheProviderAfterLoggingTheFailedLogin()
        {
            // No "shutdown" is sent because the failed login stops the provider before any request
            // is answered.
            Agent agent = new Agent("webServiceRetryInterval=0").Run("CRAC_nodes\n", password: "wrong");

            Assert.Contains("ERROR: Metasys login failed", agent.Log);
            Assert.Contains("Terminating provider", agent.Log);
            Assert.DoesNotContain("row:", agent.Output);
        }

        [Fact]
        public void ShutdownAndLostAgent_EndTheProviderAndCloseTheConnection()
        {
            // The "CRAC_nodes" sent after "shutdown" gets no answer, so the output ends right
            // after registration.
            Agent shutdown = new Agent().Run("shutdown\nCRAC_nodes\n");
            // Input closes after one request with no "shutdown"; the provider answers it, then
            // logs that its parent process is gone.
            Agent lost = new Agent().Run("CRAC_nodes\n");

            Assert.EndsWith("25 attribute groups registered\nconnection closed\n", shutdown.Output);
            Assert.Contains("Parent process name = <KE6AGENT_" + Agent.Instance + "> is no longer active/alive", lost.Log);
            Assert.EndsWith("end: CRAC_nodes , 2 rows\nconnection closed\n", lost.Output);
        }

        [Fact]
        public void MetasysAssemblies_AreLoadedFromTheMetasysFolderWhenNotBesideTheProgram()
        {
            // Copies the whole build output to a new program folder, then moves MetasysStandIn.dll
            // into metasys/.NET App so it is no longer beside the program.
            string program = Directory.CreateTempSubdirectory("ke6program").FullName;
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
                File.Copy(file, Path.Combine(program, Path.GetFileName(file)));
            // metasys is the "metasys" folder, the parent of ".NET App", and is passed as
            // KE6_METASYS_DLL_LOCATION.
            string metasys = Directory.CreateDirectory(Path.Combine(program, "metasys", ".NET App")).Parent.FullName;
            File.Move(Path.Combine(program, "MetasysStandIn.dll"), Path.Combine(metasys, ".NET App", "MetasysStandIn.dll"));

            Agent agent = new Agent().Run("CRAC_Summary CRAC_A\nshutdown\n", program: program, metasysDllLocation: metasys);

            Assert.Contains("row: CRAC_A | 180 | 240 | 450", agent.Output);
        }

        [Fact]
        public void Settings_TakeDefaultsAndQuotedValues()
        {
            Agent agent = new Agent();
            // Replaces the whole env file with four settings: rootFolder in double quotes and the
            // delimiter '|' in single quotes. The settings left out are logged and given defaults.
            agent.Write("ke6_provider.env", "* rootFolder in double quotes, a character setting in single quotes, the rest by default\n" +
                "rootFolder=\"Tivoli_Data_Center_Monitoring\"\nmetasysMappingFileBase=itm_metasysmapping\nmetasysMappingFileExtension=txt\nmetasysMappingFileDelimiter='|'\n");
            agent.Write("itm_metasysmapping.txt", Agent.Root + ".CRAC.CRAC_A.SupplyTemp|NAE1/Building.AHU_1.SAT\n");

            agent.Run("CRAC_Summary CRAC_A\nshutdown\n");

            Assert.Contains("webServiceRetries was not found in <ke6_provider.env>  setting to default value of <3>", agent.Log);
            // The "|"-delimited mapping takes effect: SAT's 59 deg F gives 150 in place of 180.
            Assert.Contains("row: CRAC_A | 150 | 240 | 450", agent.Output);
            Assert.Equal(10, File.ReadAllLines(agent.FilePath(Discovery)).Length);
        }

        [Fact]
        public void Discovery_OfARootFolderThatDoesNotExist_EndsTheProvider()
        {
            // Missing is not in the site, so discovery fails and the provider ends without a
            // "shutdown" request.
            Agent agent = new Agent("rootFolder=Missing").Run("CRAC_nodes\n");

            Assert.Contains("discover the Metasys folder <Missing> and objects beneath it but that folder does not exist", agent.Log);
            Assert.DoesNotContain("row:", agent.Output);
        }
    }
}
