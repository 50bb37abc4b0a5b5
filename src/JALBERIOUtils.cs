//
// 	  @PURPOSE
//      Contains various and sundry functions that are used by the other source code files
//


using System;
using System.IO;
using System.Collections;
using System.Text;

// External components
using MSSOAPLib30;


namespace TaldeLio
{
	/// <summary>
	/// Holds the agent's configuration and collection state in static fields. The environment
	/// variables and the environment file fill these fields. The collect methods then read them
	/// together with the device tables held in JALBERIODiscovery. Every field is shared, so each
	/// call sees the values left by earlier calls. processEnvironmentVariables and
	/// ProcessEnvironmentFile therefore need to run before DLLsExist, DetermineDiscoveryMethod or
	/// CollectAttrGrp, because those read the fields they set.
	/// </summary>
	public class JALBERIOUtils
	{
		/// <summary>
		/// Tag passed as the file argument of every JALBERIOLogger.LogEntry call in this class.
		/// </summary>
		private const String filename = "JALBERIOUtils.cs";

		// static and maximum time values for sleep calls in milliseconds
		public const int Sleep_1sec	= 1000;
		public const int Sleep_5sec	= 5000;
		public const int Sleep_60sec  = 60000;

		// values reported when a value could not be collected or is not available
		public const String VALUE_NOT_COLLECTED             = "-1002";
		/// <summary>
		/// The generic and temperature markers share the same strings, and so do the percentage and
		/// power markers. In this class only the NOT_COLLECTED variants are written, by
		/// SetValuesNotCollected and SetValueNotCollected.
		/// </summary>
		public const String VALUE_NOT_AVAILABLE             = "-1001";
		public const String TEMPERATURE_VALUE_NOT_COLLECTED = "-1002";
		public const String TEMPERATURE_VALUE_NOT_AVAILABLE = "-1001";
		public const String PERCENTAGE_VALUE_NOT_COLLECTED  = "-2";
		public const String PERCENTAGE_VALUE_NOT_AVAILABLE  = "-1";
		public const String POWER_VALUE_NOT_COLLECTED       = "-2";
		public const String POWER_VALUE_NOT_AVAILABLE       = "-1";

		// NOTE TO DEVELOPERS: IF YOU CHANGE THESE marker values then you MUST research every single line of code in the agent
		//    and make sure that you change the corresponding marker value and data type.
		private static String agentBinDir               = "C:\\IBM\\ITM\\TMAITM6";
		/// <summary>
		/// Filled only from the KE6_INSTANCE_NAME environment variable. It has a getter but no
		/// setter. DetermineDiscoveryMethod builds the instance-specific mapping file name from it.
		/// </summary>
		private static String instanceName;
		private static String siteDirector             = null;
		private static String user                     = null;
		private static String pass                     = null;
		private static String subnode                  = null;
		private static String attrgrp                  = null;
		/// <summary>
		/// Folder that DLLsExist puts in front of each required DLL path. It is set only from
		/// KE6_METASYS_DLL_LOCATION.
		/// </summary>
		private static String metasysDLLlocation       = null;
		/// <summary>
		/// This is a relative name, so StreamReader resolves it against the process's current
		/// working directory, not against agentBinDir.
		/// </summary>
		private static String EnvFileName              = "ke6_provider.env";

		/// <summary>
		/// Slot 0 receives the root reference from KE6_ROOT_METASYS_REFERENCE_ITEM. The collect
		/// methods later replace the whole array with the result of splitting their reference
		/// string. After a collection, its length therefore equals the number of references sent,
		/// not Global.MAX_STRING_PROPS.
		/// </summary>
		private static String[] deviceReferenceList     = new String[Global.MAX_STRING_PROPS];
		public  static String[] metasysDevices          = null;
		public  static String[] metasysFolders          = new String[JALBERIODiscovery.MAX_FOLDERS];
		/// <summary>
		/// Public and shared. The collect methods overwrite it with the property names they send to
		/// PrintPropertyList, so readers see whatever the last collection used.
		/// </summary>
		public  static String[] propList                = new String[Global.MAX_STRING_PROPS];
		public  static String[] paramList               = new String[Global.MAX_ALPHA_ATTRIBUTES];

		// recursive search for desired Metasys devices
		private static bool recurse                 = false;

		/// <summary>
		/// Init sets this to an empty string, while InitConfigVars sets it to null.
		/// </summary>
		private static String cmd = "";

		// user-configurable variables that the user can change by editing the environment file
		// these variables are set with their default values above, but can be changed by the
		// user to whatever value he/she wants
 	    private static String JALBERIODeviceDefinitionFile   = "none";
		private static String discoveryTxtFileBase      = "none";
		private static String deviceXMLFileBase         = "none";

        /// <summary>
        /// These three start at Global.HARDCODED_INIT_CHAR. This lets
        /// ValidateEnvironmentFileParameters tell that the environment file never set them and
        /// replace them with a default.
        /// </summary>
        private static char metasysNameDelimiter        = Global.HARDCODED_INIT_CHAR;
		private static char inputSeparatorChar          = Global.HARDCODED_INIT_CHAR;
		private static char outputSeperatorChar         = Global.HARDCODED_INIT_CHAR;

		// possible values: "yes" or "no"
		private static bool usecachedMetasysDevices     = false;
        /// <summary>
        /// Set from the environment file. DetermineDiscoveryMethod may later change it, but it only
        /// ever assigns true.
        /// </summary>
        private static bool useFileBasedDiscovery       = false;

		// possible values: unknown=-1, infinite > 0
		private static int  webServiceRetries           = -1;
		/// <summary>
		/// ValidateEnvironmentFileParameters gives this a default only when it still equals
		/// Global.HARDCODED_INIT_INT after the environment file is read.
		/// </summary>
		private static int  webServiceRetryInterval     = -1;
		private static String rootFolder                = "none";
		private static int  deleteOldLogFilesMinutes    = -1;
        /// <summary>
        /// The two unit strings keep these initial values unless the environment file names them.
        /// ValidateEnvironmentFileParameters never checks them.
        /// </summary>
        private static String MetasysFahrenheitUnit     = "deg F";
        private static String MetasysCelsiusUnit        = "deg C";
        /// <summary>
        /// DetermineDiscoveryMethod joins the base name and extension into the mapping file paths.
        /// Both start empty, and nothing supplies a default if the environment file omits them.
        /// </summary>
        private static String metasysMappingFileBase    = "";
        private static String metasysMappingFileExtension = "";
        /// <summary>
        /// Used to split the first data line of the mapping file in DetermineDiscoveryMethod. The
        /// environment file can replace the comma.
        /// </summary>
        private static char metasysMappingFileDelimiter = ',';
        private static bool metasysMappingFileValidation  = false;

        /// <summary>
        /// InitConfigVars clears commandToSend and propertyValue back to null.
        /// </summary>
        private static String commandToSend             = null;
		private static String propertyValue             = null;

		// possible values: "tivoli", "ref"
		private static String metasysDescription        = "tivoli";

		/** string that will cause the Discovery results file to be re-read, an X-Ref table
		//  of device-name to internal object-id to be built, and an XML output file to be built.
		*/
		private static String discoverRefresh           = null;

        /// <summary>
        /// Passed as it stands to JALBERIOWebServices.PrintPropertyList by both collect methods.
        /// </summary>
        private static MSSOAPLib30.SoapClient30 soapClient = null;
        /// <summary>
        /// Overwritten just before each PrintPropertyList call: "OneLinePerRef" for raw groups and
        /// "SilentOneLineAllRefs" for summary groups.
        /// </summary>
        private static String outputFormat = null;

		public static void Init()
		{
			// The two resets leave cmd in different states: an empty string here and null after
			// InitConfigVars.
			Setcmd("");
		}



		// accessor/mutator methods
		public static String GetagentBinDir()                            { return agentBinDir; }
		/// <summary>
		/// The mutators replace the shared static values directly, with no checks.
		/// </summary>
		public static void   SetagentBinDir(String val)                  { agentBinDir = val; }
		public static String GetinstanceName()                           { return instanceName; }
		public static String GetsiteDirector()                           { return siteDirector; }
		public static void   SetsiteDirector(String val)                 { siteDirector = val; }
		public static String Getuser()                                   { return user; }
		public static void   Setuser(String val)                         { user = val; }
		public static String Getpass()                                   { return pass; }
		public static void   Setpass(String val)                         { pass = val; }
		public static void   Setsubnode(String val)                      { subnode = val; }
		public static String Getattrgrp()                                { return attrgrp; }
		public static void   Setattrgrp(String val)                      { attrgrp = val; }
		public static String GetdeviceReferenceList(int i)               { return deviceReferenceList[i]; }
		/// <summary>
		/// Returns the live array itself, so a caller that changes its elements changes the class
		/// state. After SetdeviceReferenceList swaps in a new array, a previously obtained array no
		/// longer reflects it.
		/// </summary>
		public static String[] GetdeviceReferenceList()                  { return deviceReferenceList; }
		public static void SetdeviceReferenceList(String[] val)          { deviceReferenceList = val; }
		public static bool Getrecurse()                                  { return recurse; }
		public static void   Setrecurse(bool val)                        { recurse = val; }
		public static String Getcmd()                                    { return cmd; }
		public static void   Setcmd(String val)                          { cmd = val; }
		public static void SetcommandToSend(String val)                  { commandToSend = val; }
		public static void SetpropertyValue(String val)                  { propertyValue = val; }
		public static String GetpropertyValue()                          { return propertyValue; }
		public static void SetdiscoverRefresh(String val)                { discoverRefresh = val; }

		public static void   SetJALBERIODeviceDefinitionFile(String val)      { JALBERIODeviceDefinitionFile = val; }
		public static String GetdiscoveryTxtFileBase()                   { return discoveryTxtFileBase; }
		public static String GetdeviceXMLFileBase()                      { return deviceXMLFileBase; }
		public static char   GetmetasysNameDelimiter()                   { return metasysNameDelimiter; }

		public static char   GetinputSeparatorChar()                     { return inputSeparatorChar; }
		public static char   GetoutputSeperatorChar()                    { return outputSeperatorChar; }
		public static bool  GetusecachedMetasysDevices()                 { return usecachedMetasysDevices; }
		public static bool GetuseFileBasedDiscovery()                    { return useFileBasedDiscovery; }
		public static int   GetwebServiceRetries()                       { return webServiceRetries; }
		public static int   GetwebServiceRetryInterval()                 { return webServiceRetryInterval; }
		public static String GetJALBERIODeviceDefinitionFile()                { return JALBERIODeviceDefinitionFile; }
		public static String GetrootFolder()                             { return rootFolder; }
		public static int GetdeleteOldLogFilesMinutes()                  { return deleteOldLogFilesMinutes; }
        public static String GetMetasysFahrenheitUnit()                  { return MetasysFahrenheitUnit; }
        public static String GetMetasysCelsiusUnit()                     { return MetasysCelsiusUnit; }
        public static String GetmetasysMappingFileBase()                 { return metasysMappingFileBase; }
        public static String GetmetasysMappingFileExtension()            { return metasysMappingFileExtension; }
        public static char GetmetasysMappingFileDelimiter()              { return metasysMappingFileDelimiter; }
		public static bool GetmetasysMappingFileValidation()             { return metasysMappingFileValidation; }

		/** resets the connection and command variables so we can detect when we run into
		//  a user mistake. Ideally, this should be the last thing we do in our
		//  init process
		*/
		public static void InitConfigVars()
		{
			// Only element 0 of deviceReferenceList and propList is cleared, and later elements
			// keep any old values. Code that stops at the first null element therefore sees both
			// arrays as empty.
			siteDirector                                  = null;
			user                                          = null;
			pass                                          = null;
			deviceReferenceList[0]                        = null;
			propList[0]                                   = null;
			propertyValue                                 = null;
			commandToSend                                 = null;
			cmd                                           = null;
			recurse                                       = false;
		}



		/** process the input environment variables passed when the agent was started
		// look for 'KE6_SITEDIRECTOR', 'KE6_USER', 'KE6_PASSWORD', 'IDLABEL', 'AGENT_BIN_DIR', 'KE6_ROOT_METASYS_REFERENCE_ITEM',
		// 'KE6_METASYS_DLL_LOCATION' and 'KE6_INSTANCE_NAME'
		// @return int  0=normal
		*/
		public static int processEnvironmentVariables()
		{
			// Local name reused as the method tag for every log call below.
			String method = "processEnvironmentVariables";
			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG,filename,method,"Entry");
			int ret = 0;

			// Takes a snapshot of the process environment variables. Later changes to the
			// environment are not seen until this method runs again.
			IDictionary envVarDictionary = Environment.GetEnvironmentVariables();
			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG,filename,method,"# environment variables=<" + envVarDictionary.Count + ">");

			String key;
			foreach (DictionaryEntry de in envVarDictionary)
			{
				key = de.Key.ToString();
				// Every variable is logged at LOW_DEBUG unless its name contains "PASSWORD" in
				// upper case. The match is case-sensitive, so a name containing "password" in
				// another case is logged with its value.
				if(key.IndexOf("PASSWORD")==-1)
					JALBERIOLogger.LogEntry(Global.LOW_DEBUG,filename,method,de.Key + " = " + de.Value);
				// Each key is tested against every name with separate exact, case-sensitive
				// comparisons. A name that matches none of them is ignored. A variable that is not
				// present leaves its field unchanged; for example, siteDirector stays null after
				// InitConfigVars.
				if (de.Key.ToString().Equals("KE6_SITEDIRECTOR"))
				{
					JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG,filename,method,de.Key + " = " + de.Value);
					siteDirector = de.Value.ToString();
				}
				if (de.Key.ToString().Equals("KE6_USER"))
				{
					JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG,filename,method,de.Key + " = " + de.Value);
					user = de.Value.ToString();
				}
				if (de.Key.ToString().Equals("KE6_PASSWORD"))
				{
					JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG,filename,method,de.Key + " = ****");
					// Only the log entry masks the value; the field keeps the value exactly as
					// given.
					pass = de.Value.ToString();
				}
				if (de.Key.ToString().Equals("IDLABEL"))
				{
					JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG,filename,method,de.Key + " = " + de.Value);
					// IDLABEL becomes the subnode. Both collect methods compare it with each
					// device's subnode, and CollectSummaryAttributeGroup also puts it at the front
					// of each printed line.
					subnode = de.Value.ToString();
				}
				if (de.Key.ToString().Equals("AGENT_BIN_DIR"))
				{
					JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG,filename,method,de.Key + " = " + de.Value);
					// Replaces the built-in default folder. DetermineDiscoveryMethod and
					// CollectAttrGrp use this folder as the base for the mapping and device files.
					agentBinDir = de.Value.ToString();
				}
				if (de.Key.ToString().Equals("KE6_ROOT_METASYS_REFERENCE_ITEM"))
				{
					JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG,filename,method,de.Key + " = " + de.Value);
					// The root reference goes into slot 0 of the shared deviceReferenceList.
					// CollectAttrGrp passes that array to JALBERIODiscovery.DiscoverMetasys.
					deviceReferenceList[0] = de.Value.ToString();
				}
				if (de.Key.ToString().Equals("KE6_METASYS_DLL_LOCATION"))
				{
					JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG,filename,method,de.Key + " = " + de.Value);
					metasysDLLlocation = de.Value.ToString();
				}
				if (de.Key.ToString().Equals("KE6_INSTANCE_NAME"))
				{
					JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG,filename,method,de.Key + " = " + de.Value);
					instanceName = de.Value.ToString();
				}
			}

			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG,filename,method,"Exit");
			// ret is never changed, so the result is always 0.
			return ret;
		}


		public static void ProcessEnvironmentFile()
		{
			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG,filename,"ProcessEnvironmentFile","Entry");

			// sr stays null only if the constructor fails, and both failure paths return before it
			// is read.
			StreamReader sr = null;
			try
			{
				// A missing file is logged apart from other open failures. Both paths return
				// without running ValidateEnvironmentFileParameters, so no defaults are applied in
				// that case.
				sr = new StreamReader(EnvFileName);
			}
			catch(FileNotFoundException fe)
			{
				JALBERIOLogger.LogEntry(Global.NORMAL_ERROR,filename,"ProcessEnvironmentFile","Environment file (" + EnvFileName + ") does not exist");
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG,filename,"ProcessEnvironmentFile","exception: " + fe);
				return;
			 }
			catch (Exception ex)
			{
				JALBERIOLogger.LogEntry(Global.NORMAL_ERROR,filename,"ProcessEnvironmentFile","StreamReader(" + EnvFileName + ") failed with " + ex);
				return;
			}

			String sline;
			int i;
			String[] splitLine;

			// Reads one line at a time until end of file. Each line is handled inside its own try,
			// so a bad number on one line does not stop the remaining lines.
			while ((sline = sr.ReadLine()) != null)
			{
				try
				{
				JALBERIOLogger.LogEntry(Global.LOW_DEBUG,filename,"ProcessEnvironmentFile","file (" + EnvFileName + ") line = " + sline );
				// Blank lines and lines starting with '*', '#' or a space are skipped. A key
				// indented by a space is therefore never read.
				if (sline.Length==0 || sline[0]=='*' || sline[0]=='#' || sline[0]==' ')
					continue;

				// Splits on every '=', so "key=value" gives two parts. Only part 1 is used as the
				// value, so any text after a second '=' is dropped.
				splitLine = sline.Split('=');

				// Removes every double quote from each part by splitting on '"' and joining the
				// pieces back. For example, rootFolder="My Folder" leaves the value My Folder.
				for(i=0;i<splitLine.Length;i++)
				{
					if (splitLine[i] == null)
						continue;
					String[] temparr  = splitLine[i].Split('"');
					if (temparr.Length>1)
					{
						splitLine[i] = "";
						for(int j=0;j<temparr.Length;j++)
							splitLine[i] += temparr[j];
					}
				}
				// Keys are compared exactly and case-sensitively, and each test is independent, so
				// a later line with the same key overwrites an earlier one. A line whose key
				// matches but has no '=' has no part 1, and reading the value throws an exception
				// that the FormatException handler below does not catch.
				if(splitLine[0]=="inputSeparatorChar")
				{
					// Takes the character at index 1 of the value, so the separator must be
					// wrapped by one character on each side; for example, '|' yields |. The value
					// must hold at least two characters.
					inputSeparatorChar         = splitLine[1][1];
					JALBERIOLogger.LogEntry(Global.MEDIUM_HIGH_DEBUG,filename,"ProcessEnvironmentFile","inputSeparatorChar is now set to <" + inputSeparatorChar + ">");
				}
				if(splitLine[0]=="outputSeparatorChar")
				{
					outputSeperatorChar         = splitLine[1][1];
					JALBERIOLogger.LogEntry(Global.MEDIUM_HIGH_DEBUG,filename,"ProcessEnvironmentFile","outputSeperatorChar is now set to <" + outputSeperatorChar + ">");
				}
				if(splitLine[0]=="JALBERIODeviceDefinitionFile")
				{
					// String values are stored as written after quote removal, including any
					// surrounding spaces.
					JALBERIODeviceDefinitionFile         = splitLine[1];
					JALBERIOLogger.LogEntry(Global.MEDIUM_HIGH_DEBUG,filename,"ProcessEnvironmentFile","JALBERIODeviceDefinitionFile is now set to <" + JALBERIODeviceDefinitionFile + ">");
				}
				if(splitLine[0]=="metasysNameDelimiter")
				{
					metasysNameDelimiter         = splitLine[1][1];
					JALBERIOLogger.LogEntry(Global.MEDIUM_HIGH_DEBUG,filename,"ProcessEnvironmentFile","metasysNameDelimiter is now set to <" + metasysNameDelimiter + ">");
				}
				if(splitLine[0]=="discoveryTxtFileBase")
				{
					discoveryTxtFileBase         = splitLine[1];
					JALBERIOLogger.LogEntry(Global.MEDIUM_HIGH_DEBUG,filename,"ProcessEnvironmentFile","discoveryTxtFileBase is now set to <" + discoveryTxtFileBase + ">");
				}
				if(splitLine[0]=="deviceXMLFileBase")
				{
					deviceXMLFileBase         = splitLine[1];
					JALBERIOLogger.LogEntry(Global.MEDIUM_HIGH_DEBUG,filename,"ProcessEnvironmentFile","deviceXMLFileBase is now set to <" + deviceXMLFileBase + ">");
				}
				// Any value other than exactly "no" or "No" turns caching on. For example, "NO" or
				// an empty value gives true.
				if(splitLine[0]=="usecachedMetasysDevices")
				{
					String temp = splitLine[1];
					if (temp=="no"||temp=="No")
						usecachedMetasysDevices = false;
					else
						usecachedMetasysDevices = true;
					JALBERIOLogger.LogEntry(Global.MEDIUM_HIGH_DEBUG,filename,"ProcessEnvironmentFile","usecachedMetasysDevices is now set to <" + usecachedMetasysDevices + ">");
				}
                // Uses the opposite rule from caching: only "yes", "Yes" or "YES" gives true, and
                // every other value, such as "y", gives false.
                if (splitLine[0] == "useFileBasedDiscovery")
                {
                    String temp = splitLine[1];
                    if (temp == "yes" || temp == "Yes" || temp == "YES")
                        useFileBasedDiscovery = true;
                    else
                        useFileBasedDiscovery = false;
                    JALBERIOLogger.LogEntry(Global.MEDIUM_HIGH_DEBUG, filename, "ProcessEnvironmentFile", "useFileBasedDiscovery is now set to <" + useFileBasedDiscovery + ">");
                }
				if(splitLine[0]=="webServiceRetries")
				{
					// Convert.ToInt32 throws FormatException for text that is not a whole number.
					// The catch below logs it, and the field keeps its previous value.
					webServiceRetries         = Convert.ToInt32(splitLine[1]);
					JALBERIOLogger.LogEntry(Global.MEDIUM_HIGH_DEBUG,filename,"ProcessEnvironmentFile","webServiceRetries is now set to <" + webServiceRetries + ">");
				}
				if(splitLine[0]=="webServiceRetryInterval")
				{
					webServiceRetryInterval         = Convert.ToInt32(splitLine[1]);
					JALBERIOLogger.LogEntry(Global.MEDIUM_HIGH_DEBUG,filename,"ProcessEnvironmentFile","webServiceRetryInterval is now set to <" + webServiceRetryInterval + ">");
				}
				if(splitLine[0]=="rootFolder")
				{
					rootFolder         = splitLine[1];
					JALBERIOLogger.LogEntry(Global.MEDIUM_HIGH_DEBUG,filename,"ProcessEnvironmentFile","rootFolder is now set to <" + rootFolder + ">");
				}
				if(splitLine[0]=="deleteOldLogFilesMinutes")
				{
					// Follows the same numeric rule as webServiceRetries.
					deleteOldLogFilesMinutes         = Convert.ToInt32(splitLine[1]);
					JALBERIOLogger.LogEntry(Global.MEDIUM_HIGH_DEBUG,filename,"ProcessEnvironmentFile","deleteOldLogFilesMinutes is now set to <" + deleteOldLogFilesMinutes + ">");
				}
                if (splitLine[0] == "MetasysFahrenheitUnit")
                {
                    MetasysFahrenheitUnit = splitLine[1];
                    JALBERIOLogger.LogEntry(Global.MEDIUM_HIGH_DEBUG, filename, "ProcessEnvironmentFile", "MetasysFahrenheitUnit is now set to <" + MetasysFahrenheitUnit + ">");
                }
                if (splitLine[0] == "MetasysCelsiusUnit")
                {
                    MetasysCelsiusUnit = splitLine[1];
                    JALBERIOLogger.LogEntry(Global.MEDIUM_HIGH_DEBUG, filename, "ProcessEnvironmentFile", "MetasysCelsiusUnit is now set to <" + MetasysCelsiusUnit + ">");
                }
                if (splitLine[0] == "metasysMappingFileBase")
                {
                    metasysMappingFileBase = splitLine[1];
                    JALBERIOLogger.LogEntry(Global.MEDIUM_HIGH_DEBUG, filename, "ProcessEnvironmentFile", "metasysMappingFileBase is now set to <" + metasysMappingFileBase + ">");
                }
                if (splitLine[0] == "metasysMappingFileExtension")
                {
                    metasysMappingFileExtension = splitLine[1];
                    JALBERIOLogger.LogEntry(Global.MEDIUM_HIGH_DEBUG, filename, "ProcessEnvironmentFile", "metasysMappingFileExtension is now set to <" + metasysMappingFileExtension + ">");
                }
                if (splitLine[0] == "metasysMappingFileDelimiter")
                {
                    // Follows the same index-1 rule as the separator characters; for example, ';'
                    // yields ;.
                    metasysMappingFileDelimiter = splitLine[1][1];
                    JALBERIOLogger.LogEntry(Global.MEDIUM_HIGH_DEBUG, filename, "ProcessEnvironmentFile", "metasysMappingFileDelimiter is now set to <" + metasysMappingFileDelimiter + ">");
                }
				if (splitLine[0] == "metasysMappingFileValidation")
				{
					String temp = splitLine[1];
					// Four spellings turn validation off. Any other value, such as "NO" or "0",
					// turns it on.
					if (temp=="no"||temp=="No"||temp=="false"||temp=="False")
						metasysMappingFileValidation = false;
					else
						metasysMappingFileValidation = true;
					JALBERIOLogger.LogEntry(Global.MEDIUM_HIGH_DEBUG,filename,"ProcessEnvironmentFile","metasysMappingFileValidation is now set to <" + metasysMappingFileValidation + ">");
				}
				if (splitLine[0] == "metasysDescription")
				{
					// Stored without checking. CollectRawAttributeGroup acts only on "ref" or
					// "tivoli" and leaves the description column untouched for any other value.
					metasysDescription = splitLine[1];
					JALBERIOLogger.LogEntry(Global.MEDIUM_HIGH_DEBUG, filename, "ProcessEnvironmentFile", "metasysDescription is now set to <" + metasysDescription + ">");
				}
				}
				catch (FormatException fe)
				{
					// Only this line is skipped, and the loop goes on with the next line.
					JALBERIOLogger.LogEntry(Global.NORMAL_ERROR,filename,"ProcessEnvironmentFile","file (" + EnvFileName + ") line = " + sline + " does not hold a number. The line is ignored: " + fe.Message);
				}

			}
			// Reached only after every line has been read. The validation that follows runs only
			// on this path, after each line has had its chance to set a value.
			sr.Close();

			//
			// If we get here, then environment configuration file was properly processed.
			// Sanity-check the input parameters--if anything is wrong, set the system value as appropriate and log what went wrong
			//
			ValidateEnvironmentFileParameters(EnvFileName);

			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG,filename,"ProcessEnvironmentFile","Exit. file (" + EnvFileName + ") done reading");
		}




		/// <summary>
		/// Fills in defaults for the ten parameters the environment file did not set, comparing
		/// each field with the Global HARDCODED_INIT sentinel of its type, and logs each default at
		/// NORMAL_ERROR. The flags, unit strings, mapping file settings and metasysDescription are
		/// not checked and keep their field initializers. The parameter hides the static field of
		/// the same name and is used only in the messages.
		/// </summary>
		public static void ValidateEnvironmentFileParameters(String EnvFileName)
		{
			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG,filename,"ValidateEnvironmentFileParameters","Entry");

			// A value that the file set to the sentinel itself looks the same as a missing one and
			// is also replaced.
			if(inputSeparatorChar == Global.HARDCODED_INIT_CHAR)
			{
				// Both separators fall back to the same Global.DEFAULT_SEPARATOR_CHAR.
				inputSeparatorChar		= Global.DEFAULT_SEPARATOR_CHAR;
				JALBERIOLogger.LogEntry(Global.NORMAL_ERROR,filename,"ValidateEnvironmentFileParameters","inputSeparatorChar was not found in <" + EnvFileName + ">  setting to default value of <" + inputSeparatorChar + ">" );
			}
			if(outputSeperatorChar == Global.HARDCODED_INIT_CHAR)
			{
				outputSeperatorChar		= Global.DEFAULT_SEPARATOR_CHAR;
				JALBERIOLogger.LogEntry(Global.NORMAL_ERROR,filename,"ValidateEnvironmentFileParameters","outputSeparatorChar was not found in <" + EnvFileName + ">  setting to default value of <" + outputSeperatorChar + ">" );
			}
			if(JALBERIODeviceDefinitionFile == Global.HARDCODED_INIT_STRING)
			{
				JALBERIODeviceDefinitionFile		= "ke6_devices.xml";
				JALBERIOLogger.LogEntry(Global.NORMAL_ERROR,filename,"ValidateEnvironmentFileParameters","JALBERIODeviceDefinitionFile was not found in <" + EnvFileName + ">  setting to default value of <" + JALBERIODeviceDefinitionFile + ">" );
			}
			if(metasysNameDelimiter == Global.HARDCODED_INIT_CHAR)
			{
				metasysNameDelimiter		= '.';
				JALBERIOLogger.LogEntry(Global.NORMAL_ERROR,filename,"ValidateEnvironmentFileParameters","metasysNameDelimiter was not found in <" + EnvFileName + ">  setting to default value of <" + metasysNameDelimiter + ">" );
			}
			if(discoveryTxtFileBase == Global.HARDCODED_INIT_STRING)
			{
				discoveryTxtFileBase		= "ke6_discovery";
				JALBERIOLogger.LogEntry(Global.NORMAL_ERROR,filename,"ValidateEnvironmentFileParameters","discoveryTxtFileBase was not found in <" + EnvFileName + ">  setting to default value of <" + discoveryTxtFileBase + ">" );
			}
			if(deviceXMLFileBase == Global.HARDCODED_INIT_STRING)
			{
				deviceXMLFileBase		= "ke6_fullyqualified_devices";
				JALBERIOLogger.LogEntry(Global.NORMAL_ERROR,filename,"ValidateEnvironmentFileParameters","deviceXMLFileBase was not found in <" + EnvFileName + ">  setting to default value of <" + deviceXMLFileBase + ">" );
			}
			// A file value equal to Global.HARDCODED_INIT_INT is treated as missing and replaced
			// by 3.
			if(webServiceRetries == Global.HARDCODED_INIT_INT)
			{
				webServiceRetries = 3;
				JALBERIOLogger.LogEntry(Global.NORMAL_ERROR,filename,"ValidateEnvironmentFileParameters","webServiceRetries was not found in <" + EnvFileName + ">  setting to default value of <" + webServiceRetries + ">" );
			}
			if(webServiceRetryInterval == Global.HARDCODED_INIT_INT)
			{
				webServiceRetryInterval = 5;
				JALBERIOLogger.LogEntry(Global.NORMAL_ERROR,filename,"ValidateEnvironmentFileParameters","webServiceRetryInterval was not found in <" + EnvFileName + ">  setting to default value of <" + webServiceRetryInterval + ">" );
			}
			if(rootFolder == Global.HARDCODED_INIT_STRING)
			{
				rootFolder = "Tivoli_Data_Center_Monitoring";
				JALBERIOLogger.LogEntry(Global.NORMAL_ERROR,filename,"ValidateEnvironmentFileParameters","rootFolder was not found in <" + EnvFileName + ">  setting to default value of <" + rootFolder + ">" );
			}
			if(deleteOldLogFilesMinutes == Global.HARDCODED_INIT_INT)
			{
				// 720 minutes is 12 hours.
				deleteOldLogFilesMinutes = 720;
				JALBERIOLogger.LogEntry(Global.NORMAL_ERROR,filename,"ValidateEnvironmentFileParameters","deleteOldLogFilesMinutes was not found in <" + EnvFileName + ">  setting to default value of <" + deleteOldLogFilesMinutes + ">" );
			}
			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG,filename,"ValidateEnvironmentFileParameters","Exit");
		}



		/**
		// collect the attribute group
		// @param String[] devices if the devices have already been collected, then this will be actual and not null. if null, we will rediscover everything to make sure that it is up-to-date
		//
		//   Dynamics aspects of a ME object refer to the current values of the object and its advertised properties.  The 
		//   dynamics of a ME object allow you to read real time data from the object (such as temperature), set floating-point 
		//   (think analog) values, set true/false (think binary or switch) values, or command a property (think point or alias)
		//   to a hand or auto (think override) value.
		*/
		public static String[] CollectAttrGrp(String[] devices)
		{
			int ret;
			String[] returnStrArr = null;
			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG,filename,"CollectAttrGrp","Entry w/ attrgrp=<" + attrgrp + ">  subnode=<" + subnode + ">");

			// A null device list forces a full reload. The device definition XML is read from
			// agentBinDir first. Discovery runs and the master device reference is built only if
			// that read returns 0; any other return ends the call with null.
			if (devices==null)
			{
				ret = JALBERIODiscovery.ReadDeviceXMLFile(agentBinDir,JALBERIODeviceDefinitionFile);
				if (ret!=0)
					return null;

				// Uses siteDirector, user, pass and deviceReferenceList as left by
				// processEnvironmentVariables, so those must be filled before this call.
				devices = JALBERIODiscovery.DiscoverMetasys("use existing",agentBinDir,siteDirector,user,pass,deviceReferenceList);
				JALBERIODiscovery.CreateMasterDeviceReference(devices);
			}

			// The collector is chosen by the name of attrgrp in this order: the two raw names
			// exactly, then a name ending in "Summary", then one ending in "_nodes". For example,
			// "zoneSummary" goes to CollectSummaryAttributeGroup. attrgrp must be set through
			// Setattrgrp first, because a null value fails at EndsWith.
			if (attrgrp=="analog_device" || attrgrp=="binary_device")
				returnStrArr = CollectRawAttributeGroup(devices);
			else if (attrgrp.EndsWith("Summary"))
				returnStrArr = CollectSummaryAttributeGroup();
			else if (attrgrp.EndsWith("_nodes"))
				returnStrArr = JALBERIODiscovery.CollectDiscoveryAttributeGroup(attrgrp);
			else
				JALBERIOLogger.LogEntry(Global.NORMAL_ERROR,filename,"CollectAttrGrp","Unrecognized attribute group");

			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG,filename,"CollectAttrGrp","Exit w/ attrgrp=<" + attrgrp + ">  subnode=<" + subnode + ">");

			// Returns null when the group is not recognized, when the reload failed, or when the
			// chosen collector returns null.
			return returnStrArr;

		}




		/**
		* called by CollectAttrGrp
		*
		// build a string with the format <dev1.propA><separator><dev1.propB><separator><dev1.propC>, etc
		// then hit the server once for each device to get all properties for a given device in a single response
		// then output a single line per device in the form <devA>.<propA><sep><devA>.<propB>...
		*/
		public static String[] CollectRawAttributeGroup(String[] devices)
		{
			int i = 0;
			bool foundRef = false;
			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG,filename,"CollectRawAttributeGroup","Entry");

			// find the attribute group that the user requested in the metadata db,
			// extract the properties that correspond to this object type, build
			// the propList array, and call PrintPropertyList

			foundRef = false;
			// Looks up attrgrp in JALBERIODiscovery.DeviceMetadata, stopping at the first null
			// entry. i is left at the matching index and used below.
			for(i=0;JALBERIODiscovery.DeviceMetadata[i]!=null && i<JALBERIODiscovery.MAX_DEVICE_DEFINITIONS;i++)
				if (attrgrp == JALBERIODiscovery.DeviceMetadata[i].deviceName)
				{
					foundRef = true;
					break;
				}
			if (!foundRef)
			{
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG,filename,"CollectRawAttributeGroup","no device found that matches <" + attrgrp + ">");
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG,filename,"CollectRawAttributeGroup","Exit w/ attrgrp=<" + attrgrp + "> ");
				return null;
			}

			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG,filename,"CollectRawAttributeGroup","found a match: JCIXML.Deviceinfo[" + i + "]=<" + attrgrp + ">");

			String attr = null;
			int j;
			// Joins the property names of that entry with outputSeperatorChar until the first null
			// name. For example, names presentValue and units give "presentValue|units" when the
			// separator is |.
			if(attrgrp == JALBERIODiscovery.DeviceMetadata[i].deviceName)
			{
				for(j=0;JALBERIODiscovery.DeviceMetadata[i].attrName[j]!=null;j++)
					if (attr == null)
						attr = JALBERIODiscovery.DeviceMetadata[i].attrName[j];
					else
						attr = attr + outputSeperatorChar + JALBERIODiscovery.DeviceMetadata[i].attrName[j];
			}
			// An entry with no property names yields null, and nothing is collected.
			if (attr==null)
			{
				JALBERIOLogger.LogEntry(Global.NORMAL_ERROR,filename,"CollectRawAttributeGroup","propList=NULL");
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG,filename,"CollectRawAttributeGroup","Exit w/ attrgrp=<" + attrgrp + ">  subnode=<" + subnode + ">");
				return null;
			}

			JALBERIOLogger.LogEntry(Global.LOW_DEBUG,filename,"CollectRawAttributeGroup","propList=<" + attr + ">");

			// get a list of all valid devices in JALBERIODiscovery.Device, then pass only those devices on
			String deviceRefStringList = null;

			// Selects devices that are "native", belong to the current subnode, and have an object
			// type code listed in DeviceTypeMetadata under the same name as attrgrp. Each is added
			// by its mappedReference when it has one, otherwise by its reference.
			for(i=0;JALBERIODiscovery.Device[i]!=null;i++)
			{
				bool includeThisRef = false;
				JALBERIOLogger.LogEntry(Global.LOW_DEBUG,filename,"CollectRawAttributeGroup","Checking subnode=<" + subnode + ">  matches JALBERIODiscovery.Device[" + i + "].subnode=<" + JALBERIODiscovery.Device[i].subnode + ">");
				if (JALBERIODiscovery.Device[i].device_type=="native" && JALBERIODiscovery.Device[i].subnode == subnode)
				{
					int k;
					for(k=0;JALBERIODiscovery.DeviceTypeMetadata[k]!=null;k++)
					{
						JALBERIOLogger.LogEntry(Global.LOW_DEBUG,filename,"CollectRawAttributeGroup","Checking device JALBERIODiscovery.DeviceTypeMetadata[" + k + "].name=<" + JALBERIODiscovery.DeviceTypeMetadata[k].name + ">  matches attrgrp=<" + attrgrp + "> and JALBERIODiscovery.DeviceTypeMetadata[" + k + "].objcode=<" + JALBERIODiscovery.DeviceTypeMetadata[k].objcode + ">  matches JALBERIODiscovery.Device[" + i + "].metasysObjectType=<" + JALBERIODiscovery.Device[i].metasysObjectType + ">");
						if (JALBERIODiscovery.DeviceTypeMetadata[k].name == attrgrp && JALBERIODiscovery.DeviceTypeMetadata[k].objcode == JALBERIODiscovery.Device[i].metasysObjectType)
						{
							includeThisRef = true;
							break;
						}
					}
					JALBERIOLogger.LogEntry(Global.LOW_DEBUG,filename,"CollectRawAttributeGroup","includeThisRef=<" + includeThisRef + ">");

					if (includeThisRef == true)
					{
						if (deviceRefStringList==null)
						{
							if (JALBERIODiscovery.Device[i].mappedReference==null)
								deviceRefStringList = JALBERIODiscovery.Device[i].reference;
							else
								deviceRefStringList = JALBERIODiscovery.Device[i].mappedReference;
						}
						else
						{
							if (JALBERIODiscovery.Device[i].mappedReference==null)
								deviceRefStringList = deviceRefStringList + outputSeperatorChar + JALBERIODiscovery.Device[i].reference;
							else
								deviceRefStringList = deviceRefStringList + outputSeperatorChar + JALBERIODiscovery.Device[i].mappedReference;
						}
					}
				}
			}

			if (deviceRefStringList==null)
			{
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG,filename,"CollectRawAttributeGroup","No Metasys objects found for attrgrp=<" + attrgrp + ">  subnode=<" + subnode + ">.");
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG,filename,"CollectRawAttributeGroup","Exit w/ attrgrp=<" + attrgrp + ">  subnode=<" + subnode + ">");
				return null;
			}

			JALBERIOLogger.LogEntry(Global.LOW_DEBUG,filename,"CollectRawAttributeGroup","deviceReferenceList=<" + deviceRefStringList + ">");

			// break the deviceRefStringList and propList strings into arrays
			propList = attr.Split(outputSeperatorChar);
			// Both shared arrays are replaced here, so propList and deviceReferenceList reflect
			// this collection for every later reader. A separator character inside a reference or
			// name would split it into extra entries.
			deviceReferenceList = deviceRefStringList.Split(outputSeperatorChar);

			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG,filename,"CollectRawAttributeGroup","Calling PrintPropertyList w/ deviceReferenceList=<" + deviceRefStringList + ">  propList=<" + attr + ">");

			outputFormat="OneLinePerRef";
			// One line per reference is requested. The loop below pairs line k with
			// deviceReferenceList[k] and stops at the first null line.
			String[] outputLineArr = JALBERIOWebServices.PrintPropertyList(outputFormat,soapClient, siteDirector,user,pass,deviceReferenceList,propList);
			if (outputLineArr==null || outputLineArr[0]==null)
				JALBERIOLogger.LogEntry(Global.LOW_DEBUG,filename,"CollectRawAttributeGroup","ValueList is NULL");
			else
			{
				for(int k=0;outputLineArr[k]!=null;k++)
				{
					JALBERIOLogger.LogEntry(Global.LOW_DEBUG,filename,"CollectRawAttributeGroup","deviceReferenceList[" + k + "]=<" + deviceReferenceList[k] + ">  ValueList[" + k + "] = <" + outputLineArr[k] + ">");
	
					bool foundmatch = false;
					int foundmatchIdx = 0;
					// Finds the first device whose mappedReference or reference equals the
					// reference that was sent. If none matches, the line is returned as received.
					for(foundmatchIdx=0;JALBERIODiscovery.Device[foundmatchIdx]!=null;foundmatchIdx++)
						if (JALBERIODiscovery.Device[foundmatchIdx].mappedReference==deviceReferenceList[k] || JALBERIODiscovery.Device[foundmatchIdx].reference==deviceReferenceList[k])
						{
							foundmatch = true;
							break;
						}

					// Only lines for devices that are no longer valid Metasys objects, or that are
					// mapped, are rewritten. All others pass through unchanged.
					if (foundmatch==true && ( JALBERIODiscovery.Device[foundmatchIdx].metasysObjectValid==false || JALBERIODiscovery.Device[foundmatchIdx].mappedReference!=null ) )
					{
						String[] splitOutputLine = outputLineArr[k].Split(outputSeperatorChar);

						// always set the name to the metasysName for this device, since we should know the best one we have to work with
						splitOutputLine[0] = JALBERIODiscovery.Device[foundmatchIdx].metasysName;
						// An invalid object keeps only its name, and every other column becomes
						// VALUE_NOT_COLLECTED. For example, "A|desc|72" becomes
						// "Zone1|-1002|-1002" for metasysName Zone1 and separator |.
						if (JALBERIODiscovery.Device[foundmatchIdx].metasysObjectValid==false)
						{
							for(j=1;j<splitOutputLine.Length;j++)
								splitOutputLine[j] = SetValueNotCollected(foundmatchIdx);
						}

						// Column 1 is replaced after the markers are set. A device that is both
						// invalid and mapped therefore shows "mapped to" plus its reference, or
						// its description, there instead of the marker.
						if (JALBERIODiscovery.Device[foundmatchIdx].mappedReference!=null)
						{
							if (metasysDescription == "ref")
								splitOutputLine[1] = "mapped to " + JALBERIODiscovery.Device[foundmatchIdx].mappedReference;
							else if (metasysDescription == "tivoli")
								splitOutputLine[1] = JALBERIODiscovery.Device[foundmatchIdx].metasysDescription;
						}

						// The line is rebuilt starting from null, which C# treats as empty in
						// string concatenation. The separator goes between columns but not after
						// the last.
						outputLineArr[k]=null;
						for(j=0;j<splitOutputLine.Length;j++)
							if (j < splitOutputLine.Length - 1)
								outputLineArr[k] = outputLineArr[k] + splitOutputLine[j] + outputSeperatorChar;
							else
								outputLineArr[k] = outputLineArr[k] + splitOutputLine[j];
					}
				}
			}

			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG,filename,"CollectRawAttributeGroup","Exit");
			return outputLineArr;
		}


		/**
		* Process each Metasys device and build the summary values based on the unit metadata of the attribute group
		*
		* called by CollectAttrGrp
		*/
		public static String[] CollectSummaryAttributeGroup()
		{
			bool atLeastOneDeviceFoundForThisAttrGrp = false;
			String deviceRefStringList = null;
			String propStringList = null;
			String output = null;
			int attrIndex = 0;
			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG,filename,"CollectSummaryAttributeGroup","Entry");

			int i = 0;

			// 1) find the unit-specific metadata for the attribute group X that was passed in attrgrp
			for (i=0;JALBERIODiscovery.UnitMetadata[i] != null; i++)
				if (JALBERIODiscovery.UnitMetadata[i].attrgrp == attrgrp)
					break;
			// When no UnitMetadata entry names attrgrp, i stops at the first null entry, which is
			// how an unknown group is detected here.
			if (JALBERIODiscovery.UnitMetadata[i] == null)
			{
				JALBERIOLogger.LogEntry(Global.NORMAL_ERROR,filename,"CollectSummaryAttributeGroup","Attribute group <" + attrgrp + "> is not recognized. No data will be retruned.");
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG,filename,"CollectSummaryAttributeGroup","Exit");
				return null;
			}


			JALBERIOLogger.LogEntry(Global.LOW_DEBUG,filename,"CollectSummaryAttributeGroup","Total of <" + JALBERIODiscovery.UnitMetadata[i].totalAttrs + "> attributes in attribute group <" + attrgrp + ">");
			// One slot per attribute sequence plus one. Slot s records the 1-based order in which
			// the device with sequence s was matched and stays 0 when no device has that sequence.
			int[] objectExists = new int[JALBERIODiscovery.UnitMetadata[i].totalAttrs+1];
			for(int n=0;n<objectExists.Length;n++)
				objectExists[n]=0;

			// 2) find out which devices match this unit using the props that the user requested
			int j;
			int totalMatches=0;


//			build device ref list
			for(int jj=0;jj<JALBERIODiscovery.UnitMetadata[i].totalAttrs;jj++)
			{
				// The outer loop walks sequences in order, so references are appended sorted by
				// sequence even when the device table lists them differently. A device matches
				// when its subnode and attrgrp equal the current ones and its sequence is the one
				// being walked.
				for(j=0;JALBERIODiscovery.Device[j] != null;j++)
				{
					if (subnode == JALBERIODiscovery.Device[j].subnode            &&
						attrgrp == JALBERIODiscovery.Device[j].attrgrp            &&
						JALBERIODiscovery.Device[j].sequence == jj
						)
					{
						JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG,filename,"CollectSummaryAttributeGroup","Match found - Device[" + j + "] fqattrname=<" + JALBERIODiscovery.Device[j].fqattrname + ">  ref=<" + JALBERIODiscovery.Device[j].reference + ">  property=<" + JALBERIODiscovery.Device[j].property + ">  sequence=<" + JALBERIODiscovery.Device[j].sequence + ">");
						// objectExists is read below only to build log messages.
						objectExists[JALBERIODiscovery.Device[j].sequence] = totalMatches+1;
						totalMatches++;
						if (deviceRefStringList==null)
						{
							if (JALBERIODiscovery.Device[j].mappedReference==null)
								deviceRefStringList = JALBERIODiscovery.Device[j].reference;
							else
								deviceRefStringList = JALBERIODiscovery.Device[j].mappedReference;
						}
						else
						{
							if (JALBERIODiscovery.Device[j].mappedReference==null)
								deviceRefStringList = deviceRefStringList + outputSeperatorChar + JALBERIODiscovery.Device[j].reference;
							else
								deviceRefStringList = deviceRefStringList + outputSeperatorChar + JALBERIODiscovery.Device[j].mappedReference;
						}
						// Each property name is kept once: the current list is split and searched
						// before appending, so two devices read through the same property add it
						// only once.
						if (propStringList==null)
							propStringList = JALBERIODiscovery.Device[j].property;
						else
						{
							if(Array.IndexOf(propStringList.Split(outputSeperatorChar),JALBERIODiscovery.Device[j].property)==-1)
								propStringList = propStringList + outputSeperatorChar + JALBERIODiscovery.Device[j].property;
						}
						atLeastOneDeviceFoundForThisAttrGrp = true;
					}
				}
			}


			if (atLeastOneDeviceFoundForThisAttrGrp==false)
				JALBERIOLogger.LogEntry(Global.NORMAL_ERROR,filename,"CollectSummaryAttributeGroup","No Metasys objects found that satisfy attrgrp=<" + attrgrp + ">. No data returned.");

			if (propStringList==null)
				JALBERIOLogger.LogEntry(Global.NORMAL_ERROR,filename,"CollectSummaryAttributeGroup","propList=NULL");
			else
				JALBERIOLogger.LogEntry(Global.LOW_DEBUG,filename,"CollectSummaryAttributeGroup","propList=<" + propStringList + ">");
			if (deviceRefStringList==null)
				JALBERIOLogger.LogEntry(Global.NORMAL_ERROR,filename,"CollectSummaryAttributeGroup","No Metasys objects found for attrgrp=<" + attrgrp + ">  subnode=<" + subnode + ">. No data returned.");
			else
				JALBERIOLogger.LogEntry(Global.LOW_DEBUG,filename,"CollectSummaryAttributeGroup","deviceReferenceList=<" + deviceRefStringList + ">");


			String[] outputLineArr;
			String[] outputLineArrStr = null;
			// If any of the three lists is empty, the result is a single line of not-collected
			// markers. For example, three attributes typed temperature, percentage and power print
			// "sub|-1002|-2|-2" with separator | and subnode sub, and return "-1002|-2|-2" without
			// the subnode.
			if (atLeastOneDeviceFoundForThisAttrGrp==false || propStringList==null || deviceRefStringList==null)
			{
				// this condition can occur if there were no valid devices found that meet the criteria
				// for whatever summary attribute group was requested
				// initialize with not-collected values
				outputLineArr = new String[JALBERIODiscovery.UnitMetadata[i].totalAttrs];
				outputLineArr = SetValuesNotCollected(outputLineArr,i);
				outputLineArrStr = new String[1];
				output = null;
				for(int j2=0;j2<outputLineArr.Length;j2++)
				{
					JALBERIOLogger.LogEntry(Global.LOW_DEBUG,filename,"CollectSummaryAttributeGroup","emptyOutputLineArr[" + j2 + "]=<" + outputLineArr[j2] + ">");
					if (output==null)
						output = outputLineArr[j2];
					else
						output = output + outputSeperatorChar + outputLineArr[j2];
				}
				outputLineArrStr[0] = output;

				// The subnode prefix is added only to the printed text; the returned element does
				// not have it.
				output = subnode  + outputSeperatorChar + output;
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG,filename,"CollectSummaryAttributeGroup","output=<" + output + ">");
				Console.WriteLine(output);
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG,filename,"CollectSummaryAttributeGroup","Exit w/ attrgrp=<" + attrgrp + ">  subnode=<" + subnode + ">");
				return outputLineArrStr;
			}


			// separate the attribute and device reference lists and call PrintPropertyList to get an array
			// of attributes in the form ref1.attr1,<separator_char>,ref1.attr2,<separator_char>,ref2.attr1,etc
			propList = propStringList.Split(outputSeperatorChar);
			deviceReferenceList = deviceRefStringList.Split(outputSeperatorChar);
			outputFormat="SilentOneLineAllRefs";
			// All references go in one request, and the result is split by position below. A null
			// result ends the call with null and prints no line.
			outputLineArrStr = JALBERIOWebServices.PrintPropertyList(outputFormat, soapClient, siteDirector,user,pass,deviceReferenceList,propList);
			if (outputLineArrStr==null)
			{
				JALBERIOLogger.LogEntry(Global.LOW_DEBUG,filename,"CollectSummaryAttributeGroup","ValueList is NULL");
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG,filename,"CollectSummaryAttributeGroup","Exit");
				return null;
			}
			// Logging reads the first totalMatches entries of the result.
			for(j=0;j<totalMatches;j++)
				JALBERIOLogger.LogEntry(Global.LOW_DEBUG,filename,"CollectSummaryAttributeGroup","ValueList[" + j + "] = <" + outputLineArrStr[j] + ">");
			for(j=0;j<objectExists.Length;j++)
				JALBERIOLogger.LogEntry(Global.LOW_DEBUG,filename,"CollectSummaryAttributeGroup","objectExists[" + j + "] = <" + objectExists[j] + ">");


			// Starts from markers so that any attribute with no valid value still prints its
			// type's not-collected value.
			outputLineArr = new String[JALBERIODiscovery.UnitMetadata[i].totalAttrs];
			outputLineArr = SetValuesNotCollected(outputLineArr,i);

			if (propList.Length > 0)
			{
				JALBERIOLogger.LogEntry(Global.LOW_DEBUG,filename,"CollectSummaryAttributeGroup","more than one deriveFromMetric was specified, so we need to filter the output");


				// 3) for each device in the user's list, for each match that we need to find, and for every value that exists, build an outputLine
				//    that will be printed to the user
				for(int jj=0;outputLineArrStr[jj]!=null;jj++)
				{
					// Reset for each returned line. Values come reference by reference, so the
					// value for reference r and property p sits at r × numPropsPerRef + p; for
					// example, with two properties the second reference's second value is at 3.
					int positionInOutputString = 0;
					int numPropsPerRef = propList.Length;
					JALBERIOLogger.LogEntry(Global.LOW_DEBUG,filename,"CollectSummaryAttributeGroup","Collected: numPropsPerRef=<" + numPropsPerRef + ">");
					// This loop only logs which derived references and metrics the unit needs and
					// whether a device was matched for each sequence.
					for(int jk=0;jk<JALBERIODiscovery.UnitMetadata[i].totalAttrs;jk++)
					{
						bool metasysObjectExists = false;
						if (objectExists[jk]!=0)
							metasysObjectExists = true;
						JALBERIOLogger.LogEntry(Global.LOW_DEBUG,filename,"CollectSummaryAttributeGroup","Need: ref=<" + JALBERIODiscovery.UnitMetadata[i].deriveFromRef[jk] + ">  prop=<" + JALBERIODiscovery.UnitMetadata[i].deriveFromMetric[jk] + ">  metasysObjectExists=<" + metasysObjectExists + ">");
					}
					// Split by the same separator used to join the request lists.
					String[] splitOutputLine = outputLineArrStr[jj].Split(outputSeperatorChar);
					for(int jk=0;jk<deviceReferenceList.Length;jk++)
					{
						// Selects the derived device for this reference. attrIndex is declared
						// outside the loops, so when no derived device matches it still holds the
						// index from an earlier reference, starting at 0.
						int jj2=0;
						// get the attribute index
						for(jj2=0;JALBERIODiscovery.Device[jj2]!=null;jj2++)
							if (JALBERIODiscovery.Device[jj2].reference==deviceReferenceList[jk] || JALBERIODiscovery.Device[jj2].mappedReference==deviceReferenceList[jk])
								if (JALBERIODiscovery.Device[jj2].device_type=="derived")
								{
									attrIndex=jj2;
									break;
								}

						// for each matched ref, the number of columns in the splitOutputLine is equal to the max number
						// of attributes that are available for this device. an individual device, however, may
						// or may not have valid values for individual attributes.
						// The value is placed into the correct spot of the outputLineArr so that the output is properly sorted
						for(int jj3=0;jj3<propList.Length;jj3++)
						{
							JALBERIOLogger.LogEntry(Global.LOW_DEBUG,filename,"CollectSummaryAttributeGroup","Collected: ref=<" + deviceReferenceList[jk] + ">  prop=<" + propList[jj3] + "> positionInOutputString=<" + positionInOutputString + "> attr group sequence=<" + jk + ">");
							// Each value is tested against every deriveFromRef of the unit. It is
							// copied into the slot for the device's sequence when the device's
							// reference ends with "." plus that name, or its metasysName equals
							// it; for example, reference "X.ZN-T" matches deriveFromRef "ZN-T".
							// The slot depends only on the device, so with several properties it
							// ends with the value of the last one in propList. An invalid object
							// leaves its slot at the marker.
							for(int jj4=0;jj4<JALBERIODiscovery.UnitMetadata[i].totalAttrs;jj4++)
							{
								if(JALBERIODiscovery.Device[attrIndex].metasysObjectValid==false)
								{
									JALBERIOLogger.LogEntry(Global.LOW_DEBUG,filename,"CollectSummaryAttributeGroup","deviceReferenceList[" + jk + "]=<" + deviceReferenceList[jk] + "> is no longer a valid Metasys object. outputLineArr[JALBERIODiscovery.Device[" + attrIndex + "].sequence] will remain <" + outputLineArr[JALBERIODiscovery.Device[attrIndex].sequence] + ">");
								}
								else if (JALBERIODiscovery.Device[attrIndex].reference.EndsWith("." + JALBERIODiscovery.UnitMetadata[i].deriveFromRef[jj4]))
								{
									JALBERIOLogger.LogEntry(Global.LOW_DEBUG,filename,"CollectSummaryAttributeGroup","deviceReferenceList[" + jk + "]=<" + deviceReferenceList[jk] + "> ends with JALBERIODiscovery.UnitMetadata[" + i + "].deriveFromRef[" + jj4 + "]=<" + JALBERIODiscovery.UnitMetadata[i].deriveFromRef[jj4] + ">");
									outputLineArr[JALBERIODiscovery.Device[attrIndex].sequence] = splitOutputLine[positionInOutputString];
								}
								else if (JALBERIODiscovery.Device[attrIndex].metasysName == JALBERIODiscovery.UnitMetadata[i].deriveFromRef[jj4])
								{
									JALBERIOLogger.LogEntry(Global.LOW_DEBUG,filename,"CollectSummaryAttributeGroup","deviceReferenceList[" + jk + "]=<" + deviceReferenceList[jk] + "> was renamed to <" + JALBERIODiscovery.Device[attrIndex].metasysName + "> which matches JALBERIODiscovery.UnitMetadata[" + i + "].deriveFromRef[" + jj4 + "]=<" + JALBERIODiscovery.UnitMetadata[i].deriveFromRef[jj4] + ">");
									outputLineArr[JALBERIODiscovery.Device[attrIndex].sequence] = splitOutputLine[positionInOutputString];
								}
							}
							positionInOutputString++;
						}
					}
	

					// Joins the slots in sequence order. outputLineArr is reused across returned
					// lines without being refilled with markers, so a slot not written for this
					// line keeps the value from the previous line.
					output=null;
					for(int jj3=0;jj3<outputLineArr.Length;jj3++)
					{
						JALBERIOLogger.LogEntry(Global.LOW_DEBUG,filename,"CollectSummaryAttributeGroup","outputLineArr[" + jj3 + "]=<" + outputLineArr[jj3] + ">");
						if (output==null)
							output = outputLineArr[jj3];
						else
							output = output + outputSeperatorChar + outputLineArr[jj3];
					}
					// The returned array holds the sorted line without the subnode, while the
					// console gets the line with the subnode in front.
					outputLineArrStr[jj]=output;
	
					output = subnode  + outputSeperatorChar + output;
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG,filename,"CollectSummaryAttributeGroup","output=<" + output + ">");
					Console.WriteLine(output);

				}
			}

			// if there are no properties, then we don't need to sort the output
			else
			{
				// 3) for each line returned, print it to the user
				for(int jj=0;outputLineArrStr[jj]!=null;jj++)
				{
					// Each returned line is printed unchanged apart from the subnode prefix.
					output = subnode  + outputSeperatorChar + outputLineArrStr[jj];
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG,filename,"CollectSummaryAttributeGroup","output=<" + output + ">");
					Console.WriteLine(output);
				}

			}


			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG,filename,"CollectSummaryAttributeGroup","Exit");
			return outputLineArrStr;
		}


		/**
		* fill every value with the not-collected marker that fits the type of unit of the attribute
		*/
		private static String[] SetValuesNotCollected(String[] outputLineArr, int unitIndex)
		{
			// Reads TypeOfUnits at the same index as the output, so TypeOfUnits needs at least
			// outputLineArr.Length entries. A type name other than the three listed gets the
			// generic marker; for example, temperature, power, flow give -1002, -2, -1002. The
			// array is changed in place and also returned.
			for(int i=0;i<outputLineArr.Length;i++)
			{
				if (JALBERIODiscovery.UnitMetadata[unitIndex].TypeOfUnits[i]=="temperature")
					outputLineArr[i] = TEMPERATURE_VALUE_NOT_COLLECTED;
				else if (JALBERIODiscovery.UnitMetadata[unitIndex].TypeOfUnits[i]=="percentage")
					outputLineArr[i] = PERCENTAGE_VALUE_NOT_COLLECTED;
				else if (JALBERIODiscovery.UnitMetadata[unitIndex].TypeOfUnits[i]=="power")
					outputLineArr[i] = POWER_VALUE_NOT_COLLECTED;
				else
					outputLineArr[i] = VALUE_NOT_COLLECTED;
			}

			return outputLineArr;
		}

		private static String SetValueNotCollected(int deviceIndex)
		{
			// deviceIndex is ignored, and every device gets the generic marker.
			return VALUE_NOT_COLLECTED;
		}


		// called by MetasysAgent.Init()
		public static bool DLLsExist()
		{
			String fullyQualifiedDLLPath;
			// Counts the missing files, so all five checks run and each missing file is logged
			// before the result is decided.
			int returnCode=0;
			bool returnVal=true;

			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG,filename,"DLLsExist","Entry");

			// make sure DLLs exist where they should
			fullyQualifiedDLLPath = metasysDLLlocation + "/MetasysSystemSecureDataAccess.dll";
			// metasysDLLlocation comes from KE6_METASYS_DLL_LOCATION. If that was never set it is
			// null, which C# concatenates as empty, so the checked path becomes
			// "/MetasysSystemSecureDataAccess.dll".
			if (!File.Exists(fullyQualifiedDLLPath))
			{
				JALBERIOLogger.LogEntry(Global.NORMAL_ERROR,filename,"DLLsExist","Required DLL (" + fullyQualifiedDLLPath + ") was not found. Please confirm that the JALBERIO Metasys Secure Access DLLs are installed, and that the agent configuration specifies the correct Metasys DLL Location");
				returnCode++;
			}

			// The four interop assemblies are expected in a ".NET App" subfolder of the same
			// location.
			fullyQualifiedDLLPath = metasysDLLlocation + "/.NET App/Interop.MetasysSystemSecureDataAccess.dll";
			if (!File.Exists(fullyQualifiedDLLPath))
			{
				JALBERIOLogger.LogEntry(Global.NORMAL_ERROR,filename,"DLLsExist","Required DLL (" + fullyQualifiedDLLPath + ") was not found. Please confirm that the JALBERIO Metasys Secure Access DLLs are installed, and that the agent configuration specifies the correct Metasys DLL Location");
				returnCode++;
			}

			fullyQualifiedDLLPath = metasysDLLlocation + "/.NET App/Interop.MSHeaderHandler.dll";
			if (!File.Exists(fullyQualifiedDLLPath))
			{
				JALBERIOLogger.LogEntry(Global.NORMAL_ERROR,filename,"DLLsExist","Required DLL (" + fullyQualifiedDLLPath + ") was not found. Please confirm that the JALBERIO Metasys Secure Access DLLs are installed, and that the agent configuration specifies the correct Metasys DLL Location");
				returnCode++;
			}

			fullyQualifiedDLLPath = metasysDLLlocation + "/.NET App/Interop.MSSOAPLib30.dll";
			if (!File.Exists(fullyQualifiedDLLPath))
			{
				JALBERIOLogger.LogEntry(Global.NORMAL_ERROR,filename,"DLLsExist","Required DLL (" + fullyQualifiedDLLPath + ") was not found. Please confirm that the JALBERIO Metasys Secure Access DLLs are installed, and that the agent configuration specifies the correct Metasys DLL Location");
				returnCode++;
			}

			fullyQualifiedDLLPath = metasysDLLlocation + "/.NET App/Interop.MSXML2.dll";
			if (!File.Exists(fullyQualifiedDLLPath))
			{
				JALBERIOLogger.LogEntry(Global.NORMAL_ERROR,filename,"DLLsExist","Required DLL (" + fullyQualifiedDLLPath + ") was not found. Please confirm that the JALBERIO Metasys Secure Access DLLs are installed, and that the agent configuration specifies the correct Metasys DLL Location");
				returnCode++;
			}
			// Returns true only when all five files exist.
			if (returnCode==0)
				returnVal = true;
			else
				returnVal = false;

			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG,filename,"DLLsExist","Exit with return code =<" + returnVal + ">");
			return returnVal;
		}

		/**
		* called by ASCIIMetasysAgent.CollectAttrGrp()
		*/
		public static void ConvertStringtoUTF8(String metasysString, ref byte[] utf8ByteArr)
		{
			// The ref parameter is replaced by a new array; any array the caller passed in is
			// neither read nor filled.
			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG,filename,"ConvertStringtoUTF8","Entry w/ <" + metasysString + ">");

			Encoding utf8Encoding = Encoding.UTF8;
			Encoding unicodeEncoding = Encoding.Unicode;

			//When converting strings between Unicode and UTF8,
			//a byte array is being converted.  Therefore, first do these conversions.
			//Next, to use a convert function, a unicode string is converted to a byte array.
			byte[] unicodeBytes = unicodeEncoding.GetBytes(metasysString);


			// The string is first encoded as UTF-16 little-endian bytes, then converted to UTF-8;
			// for example, "é" goes from bytes E9 00 to C3 A9. A null string makes GetBytes throw
			// ArgumentNullException.
			utf8ByteArr = Encoding.Convert(unicodeEncoding, utf8Encoding,unicodeBytes);

			// Each byte is logged separately at LOW_DEBUG, so a long string produces one log entry
			// per byte.
			for(int i=0;i<utf8ByteArr.Length;i++)
			{
				JALBERIOLogger.LogEntry(Global.LOW_DEBUG,filename,"ConvertStringtoUTF8","utf8ByteArr[" + i + "] = <" + utf8ByteArr[i] + ">");
			}
			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG,filename,"ConvertStringtoUTF8","Exit");
		}

        /// <summary>
        /// Chooses between file-based and folder-based discovery by looking at the first data line
        /// of the instance-specific mapping file, then logs which mapping file applies. It can only
        /// turn useFileBasedDiscovery on, so a true value from the environment file stays true
        /// whatever the files contain.
        /// </summary>
        public static void DetermineDiscoveryMethod()
        {
            JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "DetermineDiscoveryMethod", "Entry");

            String firstLine = null;
            bool fileExists = false;
            bool fileExists2 = false;

            // Builds two candidate paths, an instance-specific one and a global one. For example,
            // base map, instance inst1 and extension csv give agentBinDir plus "/map_inst1.csv"
            // and agentBinDir plus "/map.csv".
            String fqmappingFile = agentBinDir + "/" + GetmetasysMappingFileBase() + "_" + GetinstanceName() + "." + GetmetasysMappingFileExtension();
            String fqmappingFile2 = agentBinDir + "/" + GetmetasysMappingFileBase() + "." + GetmetasysMappingFileExtension();
            JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "DetermineDiscoveryMethod", "fqmappingFile=<" + fqmappingFile + ">");

            if (File.Exists(fqmappingFile))
            {
                fileExists = true;
                String line = null;
                // Only the instance-specific file is opened. The global file is only checked for
                // existence, and that affects only the log message.
                StreamReader sr = File.OpenText(fqmappingFile);
                line = sr.ReadLine();
                while ((line != null))
                {
                    // Blank lines and lines starting with '*' are skipped. Unlike in the
                    // environment file, lines starting with '#' count as data here.
                    if (line.Length == 0 || line[0] == '*')
                    {
                        line = sr.ReadLine();
                        continue;
                    }
                    firstLine = line;
                    break;
                }
                sr.Close();
                JALBERIOLogger.LogEntry(Global.LOW_DEBUG,filename,"DetermineDiscoveryMethod","first valid line of the mapping file is <" + firstLine + ">");

                if (firstLine != null)
                {
                    // A first line with at least two delimiter-separated fields and no '/' in its
                    // first field selects file-based discovery. For example, "Zone1,1.2.3" does
                    // and "Site/Zone1,1.2.3" does not, and a single field leaves the setting as it
                    // was.
                    String[] temparr = firstLine.Split(GetmetasysMappingFileDelimiter());
                    if (temparr.Length > 1 && temparr[0].IndexOf("/")==-1)
                        useFileBasedDiscovery = true;
                }
            }

            // The global file is considered only when the instance file is missing.
            if (!fileExists && File.Exists(fqmappingFile2))
            {
                fileExists2 = true;
            }

            // The decision is already made; these branches only log it. The three usable cases log
            // at LOW_ERROR, and the case where neither file exists logs at NORMAL_ERROR.
            if (useFileBasedDiscovery)
                JALBERIOLogger.LogEntry(Global.LOW_ERROR, filename, "DetermineDiscoveryMethod", "Using mapping file=<" + fqmappingFile + ">. Based on the format of the first non-comment line <" + firstLine + ">, this file defines the devices that the agent will monitor, and the <" + GetrootFolder() + "> folder in Metasys is not required and will not be used.");
            else if (fileExists)
                JALBERIOLogger.LogEntry(Global.LOW_ERROR, filename, "DetermineDiscoveryMethod", "Using mapping file=<" + fqmappingFile + ">. Based on the format of the first non-comment line <" + firstLine + ">, the <" + GetrootFolder() + "> folder in Metasys will be used, and this file will be used to associate the object in the Tivoli Metasys folder to the real object.");
            else if (fileExists2)
                JALBERIOLogger.LogEntry(Global.LOW_ERROR, filename, "DetermineDiscoveryMethod", "Using mapping file=<" + fqmappingFile2 + "> because the instance-specific mapping file <" + fqmappingFile + "> does not exist. The Tivoli Energy Management folder in Metasys will be used, and this file will be used to associate the object in the Tivoli Metasys folder to the real object.");
            else
                JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "DetermineDiscoveryMethod", "No instance-specific mapping file <" + fqmappingFile + "> nor global mapping file <" + fqmappingFile2 + "> was found. The Metasys objects in the <" + GetrootFolder() + "> folder may not be mapped correctly to the actual physical sensors. Please create a mapping file and restart the agent.");

            JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "DetermineDiscoveryMethod", "Exit w/ useFileBasedDiscovery=<" + useFileBasedDiscovery + ">");

            return;
        }


	}
}
