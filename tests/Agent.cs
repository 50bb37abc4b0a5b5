using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TaldeLio.Tests
{
    // A temporary agent folder holding the shipped agent files and a small test site file,
    // and runs of the built provider in it, with the agent's requests on standard input.
    class Agent
    {
        /// <summary>
        /// Passed to the provider as KE6_INSTANCE_NAME; the tests build the names of the discovery
        /// file, the device XML and the log file from it.
        /// </summary>
        public const string Instance = "ke6inst";
        /// <summary>
        /// The Parent rule of MetasysSite makes "NAE1" the parent of this reference, because it has
        /// no dot after the slash. The ten non-folder objects below it are the ones that full
        /// discovery finds: 4 under CRAC_A, 1 under CRAC_B, 2 under PDU and 3 under Sensor. The two
        /// NAE1/Building objects lie outside it and are reached only through mapping files.
        /// </summary>
        public const string Root = "NAE1/Tivoli_Data_Center_Monitoring";
        public const string Site =
            "user=tivoli\npassword=secret\n" +
            "NAE1|Device|NAE1||||\n" +
            Root + "|Folder|Tivoli_Data_Center_Monitoring||||\n" +
            Root + ".CRAC|Folder|CRAC||||\n" +
            Root + ".CRAC.CRAC_A|Folder|CRAC_A||||\n" +
            Root + ".CRAC.CRAC_A.SupplyTemp|AV|SupplyTemp|Supply air|deg F|64.4|Adjust\n" +
            Root + ".CRAC.CRAC_A.ReturnTemp|AV|ReturnTemp|Return air|deg F|75.2|\n" +
            Root + ".CRAC.CRAC_A.Humidity|AV|Humidity|Return humidity|%|45|\n" +
            Root + ".CRAC.CRAC_A.Fan|BV|Fan|Fan status||On|\n" +
            Root + ".CRAC.CRAC_B|Folder|CRAC B||||\n" +
            Root + ".CRAC.CRAC_B.Humidity|AV|Humidity|Return humidity|%|50|\n" +
            Root + ".PDU|Folder|PDU||||\n" +
            Root + ".PDU.Room_1|Folder|Room_1||||\n" +
            Root + ".PDU.Room_1.Power|AV|Power|PDU power|kW|42.7|\n" +
            Root + ".PDU.Room_1.PF_TOTAL|AV|PF_TOTAL|Power factor||0.97|\n" +
            Root + ".Sensor|Folder|Sensor||||\n" +
            Root + ".Sensor.Room_1|Folder|Room_1||||\n" +
            Root + ".Sensor.Room_1.Temp|AV|Temp|Room temperature|deg C|22.5|\n" +
            Root + ".Sensor.Room_1.RH|AV|RH|Room humidity|%|41|\n" +
            Root + ".Sensor.Room_1.Flow|AV|Flow|Room airflow|cfm|850|\n" +
            "NAE1/Building.AHU_1.SAT|AI|SAT|AHU supply air|deg F|59|\n" +
            "NAE1/Building.AHU_1.Valve|AV|Valve|AHU valve|%|30|\n";

        /// <summary>
        /// Each Agent gets its own new temporary folder, so no run sees another's discovery, env or
        /// log files.
        /// </summary>
        public readonly string Folder = Directory.CreateTempSubdirectory("ke6agent").FullName;
        /// <summary>
        /// Both are replaced by every call to Run, so they hold only the last run's results.
        /// </summary>
        public string Output, Log;

        // settings: "key=value" lines that replace or add to the shipped ke6_provider.env
        public Agent(params string[] settings)
        {
            // These files must sit beside the test assembly in AppContext.BaseDirectory, or
            // File.Copy throws.
            foreach (string file in new[] { "ke6_provider.env", "ke6_devices.xml", "ke6_provider.property" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(Folder, file));
            Write("site.txt", Site);
            // Drops each shipped line whose key, the text before "=", matches a given setting,
            // then appends the settings at the end. For example "rootFolder=Missing" removes any
            // "rootFolder=..." line. A shipped line written as "rootFolder =x", with a space,
            // would not match and would stay.
            string[] env = File.ReadAllLines(Path.Combine(Folder, "ke6_provider.env"))
                .Where(line => !settings.Any(s => line.StartsWith(s.Split('=')[0] + "="))).ToArray();
            File.WriteAllLines(Path.Combine(Folder, "ke6_provider.env"), env.Concat(settings));
        }

        public string FilePath(string name) { return Path.Combine(Folder, name); }
        public void Write(string name, string text) { File.WriteAllText(FilePath(name), text); }
        public string Read(string name) { return File.ReadAllText(FilePath(name)); }

        /// <summary>
        /// program is the folder that holds ke6_provider.dll and defaults to the test output
        /// folder. metasysDllLocation becomes KE6_METASYS_DLL_LOCATION.
        /// </summary>
        public Agent Run(string requests, string password = "secret", string program = null, string metasysDllLocation = null)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet", Path.Combine(program ?? AppContext.BaseDirectory, "ke6_provider.dll"));
            start.WorkingDirectory = Folder;
            start.RedirectStandardInput = start.RedirectStandardOutput = true;
            start.Environment["KE6_SITEDIRECTOR"] = "localhost";
            start.Environment["KE6_USER"] = "tivoli";
            start.Environment["KE6_PASSWORD"] = password;
            start.Environment["KE6_INSTANCE_NAME"] = Instance;
            start.Environment["AGENT_BIN_DIR"] = Folder;
            start.Environment["KE6_SITE_FILE"] = FilePath("site.txt");
            start.Environment["KE6_METASYS_DLL_LOCATION"] = metasysDllLocation;
            using (Process provider = Process.Start(start))
            {
                // All requests are written and then standard input is closed, so the provider sees
                // end of input after the last request; the lost-agent test relies on this when no
                // "shutdown" is sent.
                provider.StandardInput.Write(requests);
                provider.StandardInput.Close();
                // Reading starts before the wait so that a full output pipe cannot stall the
                // provider while WaitForExit blocks.
                var output = provider.StandardOutput.ReadToEndAsync();
                // After 60 seconds the provider and its child processes are killed, and Output
                // holds whatever had been written by then.
                if (!provider.WaitForExit(60000))
                    provider.Kill(true);
                Output = output.Result;
                // The log name joins the instance and the process id, so each run reads only its
                // own log; Log is empty if the provider wrote none.
                string log = FilePath("logs/ke6_provider__" + Instance + "_cpci_" + provider.Id + ".log");
                Log = File.Exists(log) ? File.ReadAllText(log) : "";
            }
            return this;
        }
    }
}
