/*
 * Runs as a standalone collector process that answers data requests from a native agent library
 * through P/Invoke calls. Main opens the connection, registers each attribute group name with a
 * fixed integer handle and then runs device discovery once, filling the shared devices array. It
 * then loops on cpdll_WaitForRequest, maps each collect request's handle back to a group name and
 * hands it to CollectAndSendData. That method queries the devices, reshapes each row into an
 * attribute array, sets it row by row and finishes with cpdll_SendData. The loop ends on a
 * shutdown request or when the parent agent process is gone, and then the connection is closed.
 */
using System;
using System.IO;
using System.Web;
using System.Reflection;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Serialization;

namespace TaldeLio
{
  /// <summary>
  /// All state is static, so the process holds one connection, one device list and one set of
  /// timing counters shared by Main and the helpers.
  /// </summary>
  public class JCIcpci
    {
        #region membervars

        public const string filename = "JCIcpci.cs";

        // Return Codes
        //
        private const int CP_SHUTDOWN = 0;
        /// <summary>
        /// Request type codes found in Request.reqType; Main acts only on CP_SHUTDOWN and
        /// CP_COLLECTDATA, and any other type is freed without a reply.
        /// </summary>
        private const int CP_COLLECTDATA = 1;
        private const int CP_TASKREQUEST = 2;
        private const int CP_REQUESTSTARTED = 3;
        private const int CP_REQUESTSTOPPED = 4;

        /// <summary>
        /// Result codes of the native calls; only CP_OK is compared against in this class.
        /// </summary>
        private const int CP_OK = 0;
        private const int CP_PORT_NOT_SET = -1;
        private const int CP_SOCKET_OPEN_FAILED = -2;
        private const int CP_STATE_ERROR = -4;
        private const int CP_WRITE_ERROR = -5;
        private const int CP_PARSING_ERROR = -6;
        private const int CP_ATTRIBUTE_GROUP_NOT_REGISTERED = -7;
        private const int CP_HANDLE_NOT_FOUND = -8;
        private const int CP_ID_NOT_FOUND = -9;
        private const int CP_MALLOC_FAILED = -10;


        // Attribute Groups
        private const string ChillerDiscovery = "Chiller_nodes";
        /// <summary>
        /// Group names registered with the agent; Main pairs each with the handle at the same
        /// position in attrHandles.
        /// </summary>
        private const string ChillerSummary = "Chiller_Summary";
        private const string ChillerAnalog = "Chiller_Analog_Devices";
        private const string ChillerBinary = "Chiller_Binary_Devices";
        private const string PDUDiscovery = "PDU_nodes";
        private const string PDUSummary = "PDU_Summary";
        private const string PDUAnalog = "PDU_Analog_Devices";
        private const string PDUBinary = "PDU_Binary_Devices";
        private const string CRACDiscovery = "CRAC_nodes";
        private const string CRACSummary = "CRAC_Summary";
        private const string CRACAnalog = "CRAC_Analog_Devices";
        private const string CRACBinary = "CRAC_Binary_Devices";
        private const string UPSDiscovery = "UPS_nodes";
        private const string UPSSummary = "UPS_Summary";
        private const string UPSAnalog = "UPS_Analog_Devices";
        private const string UPSBinary = "UPS_Binary_Devices";
        private const string GENDiscovery = "Generator_nodes";
        private const string GENSummary = "GEN_Summary";
        private const string GENAnalog = "GEN_Analog_Devices";
        private const string GENBinary = "GEN_Binary_Devices";
        private const string SensorDiscovery = "Sensor_nodes";
        private const string SensorAnalog = "Sensor_Analog_Devices";
        private const string OtherDiscovery = "Other_nodes";
        private const string OtherAnalog = "Other_Analog_Devices";
        private const string OtherBinary="Other_Binary_Devices";

        // Attribute Group handles
        private const int CHILLER_DISCOVERY_HANDLE = 101;
        /// <summary>
        /// The agent returns these values through Request.handle, and Main looks them up in
        /// attrHandles to recover the group name.
        /// </summary>
        private const int PDU_DISCOVERY_HANDLE = 102;
        private const int CRAC_DISCOVERY_HANDLE = 103;
        private const int UPS_DISCOVERY_HANDLE = 104;
        private const int SENSOR_DISCOVERY_HANDLE = 105;
        private const int GENERATOR_DISCOVERY_HANDLE = 106;
        private const int OTHER_DISCOVERY_HANDLE = 107;
        private const int CHILLER_SUMMARY_HANDLE = 201;
        private const int PDU_SUMMARY_HANDLE = 202;
        private const int CRAC_SUMMARY_HANDLE = 203;
        private const int UPS_SUMMARY_HANDLE = 204;
        private const int GEN_SUMMARY_HANDLE = 205;
        private const int CHILLER_BINARY_DEVICE_HANDLE = 206;
        private const int CHILLER_ANALOG_DEVICE_HANDLE = 207;
        private const int PDU_BINARY_DEVICE_HANDLE = 208;
        private const int PDU_ANALOG_DEVICE_HANDLE = 209;
        private const int CRAC_BINARY_DEVICE_HANDLE = 210;
        private const int CRAC_ANALOG_DEVICE_HANDLE = 211;
        private const int UPS_BINARY_DEVICE_HANDLE = 212;
        private const int UPS_ANALOG_DEVICE_HANDLE = 213;
        private const int GEN_BINARY_DEVICE_HANDLE = 214;
        private const int GEN_ANALOG_DEVICE_HANDLE = 215;
        private const int SENSOR_BINARY_DEVICE_HANDLE = 216;
        private const int SENSOR_ANALOG_DEVICE_HANDLE = 217;
        private const int OTHER_BINARY_DEVICE_HANDLE = 218;
        private const int OTHER_ANALOG_DEVICE_HANDLE = 219;
        #endregion

        #region typedefs
        /// <summary>
        /// Read from native memory with Marshal.PtrToStructure, so the field order and types have
        /// to match the layout the library writes.
        /// </summary>
        public unsafe struct Request
        {
            /// <summary>
            /// Points at the slot in the block Main allocated for this group, so dereferencing it
            /// yields one of the handle constants.
            /// </summary>
            public int* handle;
            public int reqType;
            public string id;
            public string requestStartedID;
            /// <summary>
            /// Head of a linked list of RequestInfo nodes; Main never reads it.
            /// </summary>
            public RequestInfo* requestInfoHead;
            public string action;
            public bool shuttingDown;
            public string subnode;
        }

        /// <summary>
        /// Node of a native singly linked list of name, value and operator entries, chained through
        /// next.
        /// </summary>
        public unsafe struct RequestInfo
        {
            public string name;
            public string reqvalue;
            public string op;
            public string logicalOp;
            public RequestInfo* next;
        }
        #endregion

        #region externals

        /// <summary>
        /// Every import binds to the same native library; a missing library surfaces only when the
        /// first call is made.
        /// </summary>
        [DllImport("ke6cpcidll.dll")]
        extern private static Int32 cpcidllHello();

        [DllImport("ke6cpcidll.dll")]
        extern private static void cpdll_setPort(Int32 port);

        [DllImport("ke6cpcidll.dll")]
        private unsafe extern static char* cpdll_GetConfigurationProperty(string propertyName);

        [DllImport("ke6cpcidll.dll")]
        private unsafe extern static char* cpdll_GetSubnodeConfigurationProperty(string propertyName, string subnodeType, string subnodeKey);

        [DllImport("ke6cpcidll.dll")]
        private extern static Int32 cpdll_OpenConnection();

        [DllImport("ke6cpcidll.dll")]
        private extern static Int32 cpdll_CloseConnection();

        /// <summary>
        /// The handle pointer is kept by the library and handed back with later requests, which is
        /// why the memory behind it is allocated outside the managed heap.
        /// </summary>
        [DllImport("ke6cpcidll.dll")]
        private unsafe extern static Int32 cpdll_RegisterAttrGroup(string attrGroup, Int32 version, void* handle);

        [DllImport("ke6cpcidll.dll")]
        private extern static Int32 cpdll_RegistrationComplete();

        /// <summary>
        /// Writes the address of a request allocated by the library into req; the caller must
        /// release it with cpdll_FreeRequest.
        /// </summary>
        [DllImport("ke6cpcidll.dll")]
        private unsafe extern static Int32 cpdll_WaitForRequest(IntPtr* req);

        /// <summary>
        /// Only this import marshals strings as Unicode; the others use the default character set.
        /// </summary>
        [DllImport("ke6cpcidll.dll", CharSet=CharSet.Unicode)]
        private extern static Int32 cpdll_SetAttributeValues(string[] attrValue, Int32 arrayLen, string id );

        [DllImport("ke6cpcidll.dll")]
        private extern static Int32 cpdll_SendData(string id);

        [DllImport("ke6cpcidll.dll")]
        private extern static Int32 cpdll_SendError(Int32 rc, string id);

        [DllImport("ke6cpcidll.dll")]
        private extern static Int32 cpdll_SendEventData(string[] attrValue, Int32 arrayLen, string handle);
        
        [DllImport("ke6cpcidll.dll")]
        private extern static Int32 cp_SendSubnodeEventData(string[] attrValue, Int32 arrayLen, string handle, string subnode);

        
        [DllImport("ke6cpcidll.dll")]
        private extern static Int32 cpdll_SendEventError(Int32 rc, string handle);

        [DllImport("ke6cpcidll.dll")]
        private extern static Int32 cpdll_SendSubnodeEventError(Int32 rc, string handle, string subnode);

        [DllImport("ke6cpcidll.dll")]
        private extern static Int32 cpdll_SendTaskRC(Int32 rc, string id);

        /// <summary>
        /// Releases a request obtained from cpdll_WaitForRequest; Main calls it once per request it
        /// received.
        /// </summary>
        [DllImport("ke6cpcidll.dll")]
        private extern static void cpdll_FreeRequest(IntPtr req);

        #endregion

        /// <summary>
        /// Loops until bStop is set, sleeping sixty seconds and writing a debug entry on each pass,
        /// and returns null when it leaves the loop.
        /// </summary>
        private unsafe static void* collectAsynch(void* nothing)
        {
            JALBERIOLogger.LogEntry(LOG_STATE.ENTRY, filename, "collectAsynch", "Entry");

            while( !bStop )
            {
                Thread.Sleep(JALBERIOUtils.Sleep_60sec);
                JALBERIOLogger.LogEntry(LOG_STATE.FULLDEBUG, filename, "collectAsynch", "collectAsynch sending event data");
            }
            JALBERIOLogger.LogEntry(LOG_STATE.EXIT, filename, "collectAsynch", "Exit");
            return null;
        }

        /// <summary>
        /// read the device definition file, collect the device list, and push devices into master hashtable
        /// </summary>
        private static void DiscoverMonitoredEnv()
        {
            // Has to run before any collect request is handled, because it fills the devices array
            // that CollectAndSendData passes to the collector.
            JALBERIOLogger.LogEntry(LOG_STATE.DEBUG, filename, "DiscoverMonitoredEnv", "Entry");
            int rc;
            DateTime start = DateTime.Now;
            JALBERIOLogger.LogEntry(LOG_STATE.TIMING, filename, "DiscoverMonitoredEnv", "TIMING: Discovery starting (" + start + ")" );
            rc = JALBERIODiscovery.ReadDeviceXMLFile(JALBERIOUtils.GetagentBinDir(), JALBERIOUtils.GetJALBERIODeviceDefinitionFile());
            // A failed read of the definition file is only logged; discovery goes on with whatever
            // that call left loaded.
            if (rc != 0) JALBERIOLogger.LogEntry(LOG_STATE.ERROR, filename, "DiscoverMonitoredEnv", "Error reading XML file <" + JALBERIOUtils.GetagentBinDir() + "\\" + JALBERIOUtils.GetJALBERIODeviceDefinitionFile() + ">");

            // The file-based flag is read again after DetermineDiscoveryMethod, so the method that
            // call settles on is the one that picks the branch.
            if (!JALBERIOUtils.GetuseFileBasedDiscovery()) JALBERIOUtils.DetermineDiscoveryMethod();
            if (JALBERIOUtils.GetuseFileBasedDiscovery())
                devices = JALBERIODiscovery.DiscoverMetasysUsingFile("create new file", JALBERIOUtils.GetagentBinDir(), JALBERIOUtils.GetsiteDirector(), JALBERIOUtils.Getuser(), JALBERIOUtils.Getpass());
            else if (JALBERIOUtils.GetusecachedMetasysDevices())
                devices = JALBERIODiscovery.DiscoverMetasys("use existing", JALBERIOUtils.GetagentBinDir(), JALBERIOUtils.GetsiteDirector(), JALBERIOUtils.Getuser(), JALBERIOUtils.Getpass(), JALBERIOUtils.GetdeviceReferenceList());
            else
                devices = JALBERIODiscovery.DiscoverMetasys("create new file", JALBERIOUtils.GetagentBinDir(), JALBERIOUtils.GetsiteDirector(), JALBERIOUtils.Getuser(), JALBERIOUtils.Getpass(),JALBERIOUtils.GetdeviceReferenceList());
            // Builds the master reference from the array just stored in devices, so both reflect
            // the same discovery run.
            JALBERIODiscovery.CreateMasterDeviceReference(devices);
            DateTime end = DateTime.Now;
            TimeSpan duration = end - start;
            JALBERIOLogger.LogEntry(LOG_STATE.TIMING, filename, "DiscoverMonitoredEnv", "TIMING: Discovery ending (" + end + ") (duration: <" + duration + ">" );
            JALBERIOLogger.LogEntry(LOG_STATE.DEBUG, filename, "DiscoverMonitoredEnv", "Exit");
        }

        /// <summary>
        /// Collects one attribute group for one subnode and sends the rows back under the request
        /// id reqid. Rows are set one by one with cpdll_SetAttributeValues, and cpdll_SendData
        /// closes the reply even when nothing was collected.
        /// </summary>
        private unsafe static void CollectAndSendData(string attrgrp, string subnode, string reqid)
        {
            string[] retValues;
            int rowsReturned = 0;
            int retVal = 0;
            JALBERIOLogger.LogEntry(LOG_STATE.ENTRY, filename, "CollectAndSendData", "Entry w/ attrgrp=<" + attrgrp + ">  subnode=<" + subnode + ">  reqid=<" + reqid + ">");
            DateTime collectStart = DateTime.Now;
            TimeSpan collectInterval = TimeSpan.Zero;

            // lastRequestEndTime is DateTime.MinValue only before the first request, so the
            // interval stays zero on that first call and no cycle total is logged.
            if (lastRequestEndTime != DateTime.MinValue)
                collectInterval = collectStart - lastRequestEndTime;

            // A gap of more than one second since the previous request ended marks a new cycle.
            // Requests arriving within a second of each other add into one running total, which is
            // logged and reset here. Discovery groups never trigger the reset, but their durations
            // are still added to the total further down.
            if (!attrgrp.EndsWith("_nodes") && collectInterval.TotalSeconds > 1)
            {
                JALBERIOLogger.LogEntry(LOG_STATE.TIMING, filename, "CollectAndSendData", "TIMING: Total collection time last cycle=<" + totalCycleDuration + ">");
                totalCycleDuration = TimeSpan.Zero;
            }

            // Sensor analog groups are collected as plain analog devices, and only the reply
            // formatting below tells them apart.
            if (attrgrp == "sensor_analog_device")
                JALBERIOUtils.Setattrgrp("analog_device");
            else
                JALBERIOUtils.Setattrgrp(attrgrp);

            JALBERIOUtils.Setcmd("-attrgrp");
            JALBERIOUtils.Setsubnode(subnode);                    
            // The collector reads the group, command and subnode set just above, so those setters
            // must be called before this line.
            string[] ValueList = JALBERIOUtils.CollectAttrGrp(devices);   

            if( ValueList == null )
                JALBERIOLogger.LogEntry(LOG_STATE.FULLDEBUG, filename, "CollectAndSendData", "ValueList = NULL");
            else
            {    
                int i = 0;
                // Stops at the end of the array or at the first null entry, so any entries after a
                // null are not sent.
                while( i < ValueList.Length && ValueList[i] != null)
                    {
                    JALBERIOLogger.LogEntry(LOG_STATE.FULLDEBUG, filename, "CollectAndSendData", "ValueList[" + i + "] = <" + ValueList[i] + ">");
                    if( attrgrp.EndsWith("_Summary"))
                    {                                             
                        // Summary rows get the subnode as an extra first column. For example, a
                        // row "a" SEP "b" splits into two parts and becomes [subnode, a, b], with
                        // three elements.
                        string[] split = ValueList[i].Split(JALBERIOUtils.GetoutputSeperatorChar());
                        retValues = new string[split.Length + 1];
                        JALBERIOLogger.LogEntry(LOG_STATE.FULLDEBUG, filename, "CollectAndSendData", "retValues.Length=<" + retValues.Length + ">");
                        retValues[0] = subnode;
                        for (int r = 0; r < split.Length; r++)
                            retValues[r + 1] = split[r];
                        JALBERIOLogger.LogEntry(LOG_STATE.FULLDEBUG,filename,"CollectAndSendData","Setting attribute values=<" + subnode + JALBERIOUtils.GetoutputSeperatorChar() + ValueList[i] + ">");
                    } else if( attrgrp == "sensor_analog_device" )
                    {
                        // Sensor rows get a type column inserted after the first field, chosen by
                        // the last field, which is taken as the unit. A row name SEP value SEP
                        // unit becomes [name, type, value, unit]: four elements from three parts.
                        string[] split = ValueList[i].Split(JALBERIOUtils.GetoutputSeperatorChar() );
                        retValues = new string[split.Length + 1];
                        JALBERIOLogger.LogEntry(LOG_STATE.FULLDEBUG, filename, "CollectAndSendData", "retValues.Length=<" + retValues.Length + ">");
                        retValues[0] = split[0];
                        // Either Metasys temperature unit gives Temperature, a percent sign gives
                        // Humidity, and any other last field gives Unknown.
                        if (split[split.Length-1] == JALBERIOUtils.GetMetasysCelsiusUnit()  || split[split.Length-1] == JALBERIOUtils.GetMetasysFahrenheitUnit())
                            retValues[1] = "Temperature";
                        else if (split[split.Length - 1] == "%") 
                            retValues[1] = "Humidity";
                        else
                            retValues[1] = "Unknown";

                        for (int r = 1; r < split.Length; r++)
                            retValues[r + 1] = split[r];

                        string strAttrSetValues = null;
                        // Builds only the text written to the log, ending in a trailing separator;
                        // nothing else reads it.
                        for (int sv = 0; sv < retValues.Length; sv++)
                            strAttrSetValues = strAttrSetValues + (retValues[sv] + JALBERIOUtils.GetoutputSeperatorChar());
    
                        JALBERIOLogger.LogEntry(LOG_STATE.FULLDEBUG, filename, "CollectAndSendData", "Setting attribute values=<" + strAttrSetValues + ">");
                    }
                    else
                    {
                        // All other groups pass the row's fields through unchanged, one array
                        // element per separated field.
                        retValues = ValueList[i].Split(JALBERIOUtils.GetoutputSeperatorChar());
                        JALBERIOLogger.LogEntry(LOG_STATE.FULLDEBUG,filename,"CollectAndSendData","Setting attribute values=<" + ValueList[i] + ">" );
                    }
                    try
                    {
                        string retv = "";
                        // Joins the values with spaces purely for the debug log entry.
                        for (int v = 0; v < retValues.Length; v++)
                        {                            
                            if(retv == "" )
                                retv=retValues[v];
                            else
                                retv=retv+" "+retValues[v];
                        }
                        JALBERIOLogger.LogEntry(LOG_STATE.FULLDEBUG, filename, "CollectAndSendData", "Calling cpdll_SetAttributeValues w/ retValues.Length=<" + retValues.Length + "> retValues=<" + retv + "> reqid=<" + reqid + ">");
                        // A nonzero result is logged but does not stop the loop, so the remaining
                        // rows are still attempted.
                        retVal = cpdll_SetAttributeValues(retValues, retValues.Length, reqid);
                        if (retVal != 0)
                            JALBERIOLogger.LogEntry(LOG_STATE.ERROR, filename, "CollectAndSendData", "cpdll_SetAttributeValues failed with return code=<" + retVal + ">");
                        else
                            JALBERIOLogger.LogEntry(LOG_STATE.FULLDEBUG, filename, "CollectAndSendData", "cpdll_SetAttributeValues returned success.");
                        // Counts rows that reached the native call, whatever its return code; rows
                        // that threw an exception are not counted.
                        rowsReturned++;
                    }
                    catch (System.TypeInitializationException e)
                    {
                        JALBERIOLogger.LogEntry(LOG_STATE.ERROR, filename, "CollectAndSendData", "cpdll_SetAttributeValues failed with exception: e.message=<" + e.Message + ">  e.InnerException=<" + e.InnerException + ">");
                    }
                    catch( Exception e)
                    {
                        JALBERIOLogger.LogEntry(LOG_STATE.ERROR, filename, "CollectAndSendData", "cpdll_SetAttributeValues failed with exception: " + e);
                    }
                    
                    i++;
                }
            }

            JALBERIOLogger.LogEntry(LOG_STATE.FULLDEBUG, filename, "CollectAndSendData", "Calling SendData for reqid=<" + reqid + ">");
            
            // Called even when ValueList was null, so every collect request gets a reply, possibly
            // with no rows.
            cpdll_SendData(reqid);

            DateTime collectEnd = DateTime.Now;
            TimeSpan collectDuration = collectEnd - collectStart;
            // Discovery durations are added here too, so they count toward the next logged cycle
            // total.
            totalCycleDuration += collectDuration;

            if (!attrgrp.EndsWith("_nodes"))
                JALBERIOLogger.LogEntry(LOG_STATE.TIMING, filename, "CollectAndSendData", "TIMING: Collection attrgrp=<" + attrgrp + ">  subnode=<" + subnode + ">  rows returned=<" + rowsReturned + "> duration: <" + collectDuration + ">");
            // Records when this request finished, which the next call uses to decide whether a new
            // cycle has begun.
            lastRequestEndTime = collectEnd;
            JALBERIOLogger.LogEntry(LOG_STATE.ENTRY, filename, "CollectAndSendData", "Exit w/ attrgrp=<" + attrgrp + ">  subnode=<" + subnode + ">  reqid=<" + reqid + ">  rows returned=<" + rowsReturned + ">");


        }

            
        /// <summary>
        /// Handles assemblies the runtime cannot find by loading them from a folder under the
        /// location given in KE6_METASYS_DLL_LOCATION. It returns null when the load fails, and the
        /// runtime then reports the original load failure.
        /// </summary>
        private static System.Reflection.Assembly currentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string fullPath;
            Assembly theAssemblyToProcess = null;
            Assembly theOwningAssembly = null;

            JALBERIOLogger.LogEntry(LOG_STATE.ENTRY, filename, "currentDomain_AssemblyResolve", "Entry");

            // The referenced assemblies are listed only for the debug log; the lookup below does
            // not use them.
            theOwningAssembly = Assembly.GetExecutingAssembly();

            AssemblyName[] arrRefAssemblies = theOwningAssembly.GetReferencedAssemblies();

            for (int i = 0; i < arrRefAssemblies.Length;i++ )
            {
                AssemblyName name = arrRefAssemblies[i];
                JALBERIOLogger.LogEntry(LOG_STATE.FULLDEBUG, filename, "currentDomain_AssemblyResolve", "arrRefAssemblies[" + i + "] name.FullName=<" + name.FullName + ">");
            }

            JALBERIOLogger.LogEntry(LOG_STATE.ENTRY, filename, "currentDomain_AssemblyResolve", "Event was raised by <" + args.Name + ">");
            // it looks as if we have to assume that all three files are
            // located in the same folder
            string assemblyName = args.Name.Split(',')[0];
            // If the variable is unset the result is null, string concatenation treats it as
            // empty, and the path becomes "/.NET App/" followed by the name.
            string MetasysRootDir = Environment.GetEnvironmentVariable("KE6_METASYS_DLL_LOCATION");
            // Only the simple name before the first comma is used, so the version and public key
            // token in args.Name play no part in which file is loaded.
            fullPath = MetasysRootDir + "/.NET App/" + assemblyName + ".dll";            
            try
            {
                theAssemblyToProcess = Assembly.LoadFrom(fullPath);
                JALBERIOLogger.LogEntry(LOG_STATE.FULLDEBUG, filename, "currentDomain_AssemblyResolve", "Assembly added Name=<" + theAssemblyToProcess.GetName().Name + "> FullName=<" + theAssemblyToProcess.FullName + "> path=<" + fullPath + ">");
            }

            catch (System.IO.FileNotFoundException e)
            {
                JALBERIOLogger.LogEntry(LOG_STATE.ERROR, filename, "currentDomain_AssemblyResolve", "Failed to find <" + fullPath + ">. Please determine the location of the Metasys Secure Access DLLs, correct the agent configuration, and restart the agent.");
                JALBERIOLogger.LogEntry(LOG_STATE.FULLDEBUG, filename, "currentDomain_AssemblyResolve", "Assemble.LoadFrom failed with exception: e=<" + e + ">");
            }
            catch (Exception e)
            {
                JALBERIOLogger.LogEntry(LOG_STATE.ERROR, filename, "currentDomain_AssemblyResolve", "Assemble.LoadFrom failed with exception: e=<" + e + ">");

            }

            JALBERIOLogger.LogEntry(LOG_STATE.EXIT, filename, "currentDomain_AssemblyResolve", "Exit");
            // Null when either catch ran, because the variable keeps its initial value.
            return theAssemblyToProcess;

        }

        /// <summary>
        /// Public so it can be called from outside this class; Main calls it once after its request
        /// loop ends.
        /// </summary>
        public static void CloseCPCIConnection()
        {
            JALBERIOLogger.LogEntry(LOG_STATE.DEBUG, filename, "CloseCPCIConnection", "Entry");
            int retVal = cpdll_CloseConnection();
            JALBERIOLogger.LogEntry(LOG_STATE.DEBUG, filename, "CloseCPCIConnection", "Exit. cpdll_CloseConnection return code=<" + retVal + ">");            
        }

        
        /// <summary>
        /// Looks for a running process whose name is "KE6AGENT_" plus the instance name; Main uses
        /// the result to decide whether to keep retrying a failed wait.
        /// </summary>
        private static bool ParentProcessAlive()
        {
            bool parentAlive = false;
            JALBERIOLogger.LogEntry(LOG_STATE.DEBUG, filename, "ParentProcessAlive", "Entry");
            string pname = "KE6AGENT_" + JALBERIOUtils.GetinstanceName();
            JALBERIOLogger.LogEntry(LOG_STATE.DEBUG, filename, "ParentProcessAlive", "Parent process name = <" + pname + ">");
            Process[] procArr = Process.GetProcesses();
            // Process names from GetProcesses carry no file extension, so they can be compared
            // with pname directly.
            for (int procCtr = 0; procCtr < procArr.Length && procArr[procCtr] != null; procCtr++)
            {
                JALBERIOLogger.LogEntry(LOG_STATE.DEBUG, filename, "ParentProcessAlive", "procArr[" + procCtr + "] name=<" + procArr[procCtr].ProcessName + ">");
                // The comparison ignores case by lowering both sides, and the first match ends the
                // search.
                if (procArr[procCtr].ProcessName.ToLower() == pname.ToLower())
                {
                    JALBERIOLogger.LogEntry(LOG_STATE.TIMING, filename, "ParentProcessAlive", "Parent process <" + pname + "> is running. ppid=<" + procArr[procCtr].Id + ">");
                    parentAlive = true;
                    break;
                }
            }
            if (!parentAlive)
                JALBERIOLogger.LogEntry(LOG_STATE.ERROR, filename, "ParentProcessAlive", "Parent process name = <" + pname + "> is no longer active/alive.");
            JALBERIOLogger.LogEntry(LOG_STATE.DEBUG, filename, "ParentProcessAlive", "Exit w/ return code=<" + parentAlive + ">");
            return parentAlive;
        }

        /// <summary>
        /// The steps run in a fixed order: open the connection, register every group, complete
        /// registration, discover devices, then serve requests until shutdown.
        /// </summary>
        public unsafe static void Main(string[] args)
        {
            // This array and attrHandles are parallel: position i in one belongs to position i in
            // the other, and registration and request lookup both rely on that.
            string[] attrGroups = { ChillerDiscovery, ChillerSummary, ChillerAnalog, ChillerBinary, PDUDiscovery, PDUSummary, PDUAnalog, PDUBinary,
                                    CRACDiscovery, CRACSummary, CRACAnalog, CRACBinary, UPSDiscovery, UPSSummary, UPSAnalog, UPSBinary,
                                    GENDiscovery, GENSummary, GENAnalog, GENBinary, SensorDiscovery, SensorAnalog, OtherDiscovery, OtherAnalog, OtherBinary };
            // Both arrays hold 25 entries in the same order.
            int[] attrHandles = { CHILLER_DISCOVERY_HANDLE, CHILLER_SUMMARY_HANDLE, CHILLER_ANALOG_DEVICE_HANDLE, CHILLER_BINARY_DEVICE_HANDLE,
                                  PDU_DISCOVERY_HANDLE, PDU_SUMMARY_HANDLE, PDU_ANALOG_DEVICE_HANDLE, PDU_BINARY_DEVICE_HANDLE,
                                  CRAC_DISCOVERY_HANDLE, CRAC_SUMMARY_HANDLE, CRAC_ANALOG_DEVICE_HANDLE, CRAC_BINARY_DEVICE_HANDLE,
                                  UPS_DISCOVERY_HANDLE, UPS_SUMMARY_HANDLE, UPS_ANALOG_DEVICE_HANDLE, UPS_BINARY_DEVICE_HANDLE,
                                  GENERATOR_DISCOVERY_HANDLE, GEN_SUMMARY_HANDLE, GEN_ANALOG_DEVICE_HANDLE, GEN_BINARY_DEVICE_HANDLE,
                                  SENSOR_DISCOVERY_HANDLE, SENSOR_ANALOG_DEVICE_HANDLE, OTHER_DISCOVERY_HANDLE, OTHER_ANALOG_DEVICE_HANDLE, OTHER_BINARY_DEVICE_HANDLE };

            // The handler is attached before any other step so that assemblies loaded later in
            // Main can be resolved through it.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(currentDomain_AssemblyResolve);
            JALBERIOLogger.LogInit("cpci");
            JALBERIOUtils.Init();
            JALBERIOUtils.processEnvironmentVariables();
            JALBERIOUtils.ProcessEnvironmentFile();
            JALBERIOLogger.DeleteOldLogFiles(JALBERIOUtils.GetagentBinDir());

            // The return code is only logged; registration goes ahead even if the open failed.
            int retVal = cpdll_OpenConnection();
            JALBERIOLogger.LogEntry(LOG_STATE.DEBUG, filename, "Main", "cpdll_OpenConnection return code=<" + retVal + ">");
            // the agent hands back the address of the handle with each request, so it must not move
            int* handles = (int*)Marshal.AllocHGlobal(attrHandles.Length * sizeof(int));
            // Each handle value is copied into the unmanaged block, and the slot's own address is
            // registered. Because the agent refers back to that address, each slot must keep its
            // value for as long as the connection lives.
            for (int i = 0; i < attrGroups.Length; i++)
            {
                handles[i] = attrHandles[i];
                retVal = cpdll_RegisterAttrGroup(attrGroups[i], 1, &handles[i]);
                JALBERIOLogger.LogEntry(LOG_STATE.DEBUG, filename, "Main", "cpdll_RegisterAttrGroup(" + attrGroups[i] + ") return code=<" + retVal + ">");
            }
            // Registration has to be completed before discovery runs and before any request is
            // awaited.
            cpdll_RegistrationComplete();

            DiscoverMonitoredEnv();
            // A background thread does not keep the process alive, so it ends when Main returns.
            Thread asynchThread = new Thread(delegate() { collectAsynch(null); });
            asynchThread.IsBackground = true;
            asynchThread.Start();

            // bStop is set only in this loop, by a shutdown request or by a parent check that
            // fails.
            while (!bStop)
            {
                IntPtr reqPtr;
                // A failed wait yields no request, so continue skips cpdll_FreeRequest. The loop
                // stops if the parent process is gone; otherwise it sleeps five seconds and waits
                // again.
                if (cpdll_WaitForRequest(&reqPtr) != CP_OK)
                {
                    JALBERIOLogger.LogEntry(LOG_STATE.ERROR, filename, "Main", "cpdll_WaitForRequest failed");
                    if (!ParentProcessAlive())
                        bStop = true;
                    else
                        Thread.Sleep(JALBERIOUtils.Sleep_5sec);
                    continue;
                }
                // Copies the native request into a managed struct; the pointer fields still refer
                // to library memory, which stays valid until cpdll_FreeRequest below.
                Request req = (Request)Marshal.PtrToStructure(reqPtr, typeof(Request));
                if (req.reqType == CP_SHUTDOWN)
                    bStop = true;
                else if (req.reqType == CP_COLLECTDATA)
                {
                    // Maps the handle back to its group through the parallel arrays; for example,
                    // handle 209 sits at index 6, which gives "PDU_Analog_Devices" and then
                    // "analog_device".
                    string attrgrp = attrGroups[Array.IndexOf(attrHandles, *req.handle)];
                    // Sensor analog keeps its own name so that the type column is added. Other
                    // analog and binary groups collapse to the generic collector names, while
                    // summary and discovery names pass through unchanged.
                    if (*req.handle == SENSOR_ANALOG_DEVICE_HANDLE)
                        attrgrp = "sensor_analog_device";
                    else if (attrgrp.EndsWith("_Analog_Devices"))
                        attrgrp = "analog_device";
                    else if (attrgrp.EndsWith("_Binary_Devices"))
                        attrgrp = "binary_device";
                    CollectAndSendData(attrgrp, req.subnode, req.id);
                }
                // Runs for every request received, shutdown included, before the loop checks bStop
                // again.
                cpdll_FreeRequest(reqPtr);
            }
            // Reached only after the loop ends, whether by a shutdown request or because the
            // parent process is gone.
            CloseCPCIConnection();
        }

        #region staticVars
        /// <summary>
        /// Running total of collection time for the current cycle, reset in CollectAndSendData when
        /// more than a second has passed between requests.
        /// </summary>
        private static TimeSpan totalCycleDuration;
        /// <summary>
        /// Checked by both the request loop and the background thread's loop.
        /// </summary>
        private static bool bStop = false;
        /// <summary>
        /// Device list built by DiscoverMonitoredEnv and passed to the collector on every request.
        /// </summary>
        private static string[] devices = null;
        /// <summary>
        /// End time of the previous collection; MinValue means no request has been handled yet.
        /// </summary>
        private static DateTime lastRequestEndTime = DateTime.MinValue;
        #endregion
    }

}
