/*
 * Wraps remote web-service calls made through the MS SOAP Toolkit COM client by late-bound
 * reflection: device, object, command and property listing, property reads and writes, and
 * commands. Results are either printed to the console or returned as string arrays.
 * SetupConnection keeps one shared static SOAP client and one static security object, logs in when
 * neither exists, and prepares authentication for the next named web method using the server time
 * from getCurrentSiteTime, which caches that time for three minutes. Each call method runs the
 * same retry loop: it rebuilds the session when the shared client has been cleared, invokes the
 * method with by-reference arguments, and clears the shared client on a session-loss error so the
 * next attempt logs in again. Recursive printers walk the object tree depth-first through
 * getObjectList. The multi-property printer then converts units and scales analog present values
 * by ten.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Timers;
using System.Threading;

using MetasysMSSDA = MetasysSystemSecureDataAccess;
namespace TaldeLio
{
	/// <summary>
	/// All fields are static and no member takes a lock, so every caller in the process shares one
	/// session, one cached site time and one output index; nothing here coordinates concurrent
	/// calls.
	/// </summary>
	public class JALBERIOWebServices
	{
		/// <summary>
		/// Shared client for the basic-services endpoint. Only SetupConnection creates it, and any
		/// call method that sees a session-loss error sets it back to null, so its next retry logs
		/// in again. Call methods test this field, not their soapClient parameter, to decide
		/// whether to reconnect.
		/// </summary>
		private static MSSOAPLib30.SoapClient30 soapClient = null;
		/// <summary>
		/// Separate client for the time-service endpoint, built lazily by getCurrentSiteTime and
		/// kept for the life of the process; it is set back to null only when its own creation
		/// attempt fails.
		/// </summary>
		private static MSSOAPLib30.SoapClient30 TimeSoapClient = null;
		/// <summary>
		/// Reflected type of TimeSoapClient, set alongside it in getCurrentSiteTime and reused on
		/// later calls to invoke GetCurrentTime; the other methods declare their own local type and
		/// do not touch this field.
		/// </summary>
		private static Type type = null;
		/// <summary>
		/// Buffer size limits. MAX_METASYS_DEVICES sizes the initial out-array handed to the list
		/// calls, and MAX_PARAMLIST_SIZE caps how many output lines the property printer with a
		/// property list can collect.
		/// </summary>
		public  const  int MAX_PROPLIST_SIZE    = 100;
		public  const  int MAX_REFLIST_SIZE     = 100;
		public  const  int MAX_PARAMLIST_SIZE   = 50;
		public  const  int MAX_METASYS_DEVICES  = 2500;

		//for use with call to MetasysMSSDA.MSSDAAPI.LoginUser
		private static MetasysMSSDA.MSSDAAPI jalberioSecurity;

		static private string[] deviceReferenceList = new string[MAX_REFLIST_SIZE];
		static private string[] propList = new string[MAX_PROPLIST_SIZE];
		static private string[] paramList = new string[MAX_PARAMLIST_SIZE];
		/// <summary>
		/// Only PrintPropertyList without a property list writes this. It resets the flag to false
		/// at the start of each call and sets it to true for the two one-line formats, so this
		/// initial value never reaches that method's output logic.
		/// </summary>
		static private bool singleLineOutput = true; // default to yes
		/// <summary>
		/// True until SetupConnection has probed an existing session once. After that first probe,
		/// whatever its outcome, later calls reuse an existing session without probing it.
		/// </summary>
		static private bool probeConnection = true;

		/// <summary>
		/// Starts as DateTime.MinValue, so the first getCurrentSiteTime call always contacts the
		/// server; it is moved three minutes ahead only after a non-empty time comes back.
		/// </summary>
		static private DateTime timeToResync;
		/// <summary>
		/// Last server time text handed to callers; set to an empty string when every fetch attempt
		/// fails.
		/// </summary>
		static private string currentSiteTime;

		/// <summary>
		/// Set once, by the first getDeviceList call that returns entries, to the first entry's
		/// text before its first comma; later calls leave it unchanged.
		/// </summary>
		public static string metasysDevice = null;

		/// <summary>
		/// Source tag passed as the second argument of every log entry in this class.
		/// </summary>
		public const string filename = "JALBERIOWebServices.cs";


		/// <summary>
		/// Returns the server's current time text for use in InitMethodAuthentication, fetching it
		/// at most once per three minutes and returning the cached text in between. Returns an
		/// empty string when every fetch attempt fails; SetupConnection substitutes a fixed
		/// timestamp string in that case when it builds a new session.
		/// </summary>
		private static string getCurrentSiteTime(string siteDirectorComputerName)
		{
			string wsdlUrl;
			bool cached = false;


			// The local clock only decides whether the cache is stale; the text returned always
			// comes from the server.
			DateTime currTime = System.DateTime.Now;
			JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "getCurrentSiteTime", "Current time on this machine is " + currTime.ToString());

			//
			// invoke the RetrieveCurrentSiteTime call to get the "current" time from the site
			// director. We only invoke this if 3 minutes has elapsed since the agent started,
			// or the last time we got it. During the intervening time, we return the cached
			// site time to reduce network load.
			//
			if (currTime.CompareTo(timeToResync) > 0)
			{
				// use the cached SoapClient30 object, otherwise we need to recreate it
				// to re-establish a connection to the Metasys server.
				if (TimeSoapClient == null)
				{
					// Create the SoapClient30 object for Time Service
					JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "getCurrentSiteTime", "Creating a new TimeSoapClient");
					// Each attempt after the first sleeps GetwebServiceRetryInterval() times
					// Sleep_1sec before trying. For example, 3 retries with an interval of 5 give
					// at most two waits of 5 * Sleep_1sec. The other service calls in this class
					// use the same retry shape.
					for (int i = 0; i < JALBERIOUtils.GetwebServiceRetries(); i++)
					{
						try
						{
							if (i > 0)
							{
								Thread.Sleep(JALBERIOUtils.GetwebServiceRetryInterval() * JALBERIOUtils.Sleep_1sec);
								JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getCurrentSiteTime", "Retry <" + i + "> of <" + JALBERIOUtils.GetwebServiceRetries() + "> for TimeSoapClient.GetType");
							}

							// Each attempt builds a fresh COM client. The catch below nulls the
							// field, so a client whose MSSoapInit threw is never kept for later
							// calls.
							JALBERIOWebServices.TimeSoapClient = new MSSOAPLib30.SoapClient30Class();
							// The WSDL URL is built over plain http from the site director host
							// and a fixed service path; MSSoapInit reads it to learn the service's
							// operations before GetCurrentTime can be invoked.
							wsdlUrl = "http://" + siteDirectorComputerName + "/MetasysIII/WS/TimeManagement/TimeService.asmx?WSDL";
							TimeSoapClient.MSSoapInit(wsdlUrl, // Name of the file containing the WSDL or the URL to the WSDL listing.
								"TimeService", // The ServiceName from the WSDL
								"TimeServiceSoap", // The ProtocolName
								"");

							// Get the type of the SoapClient30 with reflection - and InvokeMember()
							type = TimeSoapClient.GetType();
						}
						catch (Exception e)
						{
							// Creation and WSDL loading failures are logged and retried. If every
							// attempt fails, TimeSoapClient stays null and the next stale-cache
							// call tries to build it again.
							JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "getCurrentSiteTime", "TimeSoapClient.GetType failed with " + e);
							TimeSoapClient = null;
							continue;
						}
						// Reached only when creation and MSSoapInit both succeeded, which ends the
						// creation loop.
						break;
					}
				}
				// Invokes GetCurrentTime late-bound. If no client could be built, the invocation
				// throws, is caught below, and leaves an empty time for this attempt.
				for (int i = 0; i < JALBERIOUtils.GetwebServiceRetries(); i++)
				{
					try
					{
						if (i > 0)
						{
							Thread.Sleep(JALBERIOUtils.GetwebServiceRetryInterval() * JALBERIOUtils.Sleep_1sec);
							JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getCurrentSiteTime", "Retry <" + i + "> of <" + JALBERIOUtils.GetwebServiceRetries() + ">");
						}
						// Invoke the webservice method with reflection
						MSXML2.IXMLDOMNodeList xnodes = (MSXML2.IXMLDOMNodeList)type.InvokeMember("GetCurrentTime",
							BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod,
							null,
							TimeSoapClient,
							null);
						// The result is read as an XML node list, and the time text is taken from
						// its second node (index 1).
						currentSiteTime = xnodes[1].text;
						JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "getCurrentSiteTime", "JALBERIO API: GetCurrentTime returned:<" + currentSiteTime + ">");

					}
					catch (Exception e)
					{
						JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "getCurrentSiteTime", "InvokeMember failed with " + e);
						// Clearing on each failure means that a final failed attempt returns an
						// empty string rather than an older time.
						currentSiteTime = "";
						continue;
					}
					break;
				}
				JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "getCurrentSiteTime", "Current time on server is : " + currentSiteTime);
				// Only a successful fetch moves the resync deadline. After a failure, the next
				// call contacts the server again instead of serving an empty cached value for
				// three minutes.
				if (currentSiteTime != "")
					timeToResync = currTime.AddMinutes(3);
				cached = false;
			}
			else
			{
				// Within the window the cached text is returned without any network call. Failures
				// never advance the deadline, so this path only serves a value from a successful
				// fetch.
				JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "getCurrentSiteTime", "Using cached time on server of : " + currentSiteTime);
				cached = true;
			}

			JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "getCurrentSiteTime", "Exit (cached time used = " + cached + ")");

			return currentSiteTime;

		}


		/// <summary>
		/// Prints references to the console. With recurse false it prints one line per device or
		/// per given reference; with recurse true it prints each one's whole object subtree through
		/// getObjectListRecurse. The soapClient parameter is replaced by SetupConnection's result
		/// before each use.
		/// </summary>
		public static void PrintObjectList(MSSOAPLib30.SoapClient30 soapClient,
			string siteDirector,
			string user,
			string pass,
			string[] deviceReferenceList,
			bool recurse)

		{
			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "PrintObjectList", "Entry");
			string[] pDeviceList;
			string[] cDeviceList;

			// A null first entry selects listing every device from the server instead of using the
			// given references.
			if (deviceReferenceList[0] == null)
			{

				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "PrintObjectList", "deviceReferenceList[0] = NULL");
				// Prepares authentication for GetDeviceList. It is not init-only, so an existing
				// session may be probed or rebuilt before the device listing runs.
				soapClient = SetupConnection(siteDirector, user, pass, null, "GetDeviceList", false);

				pDeviceList = getDeviceList(soapClient, siteDirector, user, pass, null);
				// A null device list prints nothing.
				if (pDeviceList != null)
				{
					cDeviceList = new string[pDeviceList.Length];
					for (int i = 0; i < pDeviceList.Length; i++)
					{
						// Each device entry is comma-separated, and only the text before the first
						// comma is used as the reference; for example, an entry "DEV1,x,y" yields
						// "DEV1".
						cDeviceList[i] = pDeviceList[i].Split(',')[0];

						if (cDeviceList[i] != null)
						{
							if (!recurse)
							{
								Console.WriteLine(cDeviceList[i]);
							}
							else
							{
								// Authentication is prepared for GetObjectList with this device as
								// the reference before its subtree is walked; in this branch the
								// walk always recurses.
								soapClient = SetupConnection(siteDirector, user, pass, cDeviceList[i], "GetObjectList", false);
								getObjectListRecurse(soapClient, siteDirector, user, pass, cDeviceList[i], true);
							}
						}
					}
				}
			}
			else
			{
				// Null entries are skipped rather than ending the loop, so gaps in the array are
				// allowed.
				for (int i = 0; i < deviceReferenceList.Length; i++)
				{
					if (deviceReferenceList[i] != null)
					{
						if (!recurse)
						{
							Console.WriteLine(deviceReferenceList[i]);
						}
						else
						{
							// This branch runs only with recurse true. Authentication is prepared
							// for GetObjectList on each reference before its subtree is printed.
							soapClient = SetupConnection(siteDirector, user, pass, deviceReferenceList[i], "GetObjectList", false);
							getObjectListRecurse(soapClient, siteDirector, user, pass, deviceReferenceList[i], recurse);
						}
					}
				}
			}

			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "PrintObjectList", "Exit");
		}


		/// <summary>
		/// Returns the child references of one object. It calls GetObjectList with the reference
		/// and an out array, then keeps the text before the first comma of each returned entry.
		/// Returns null for a null reference, when the last attempt threw, and when the result is
		/// null, starts with an empty string or has exactly 100 entries. It also returns null when
		/// the server reports the configured root folder missing.
		/// </summary>
		public static string[] getObjectList(MSSOAPLib30.SoapClient30 soapClient,
			string siteDirectorComputerName,
			string username,
			string password,
			string reference)
		{


			int result = 0;

			// Initial out buffer. The service replaces it through args[1], so its size only
			// matters as the placeholder for the by-reference slot.
			string[] valueList = new string[MAX_METASYS_DEVICES];
			string[] parsedObjectList = null;
			Type type;
			bool connectionFailed = false;

			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getObjectList", "Entry");

			// A null reference returns at once, before any session work.
			if (reference == null) return null;

			// Init-only call. When a shared session exists, this only re-runs
			// InitMethodAuthentication for GetObjectList on this reference; when none exists, it
			// logs in and builds the client.
			soapClient = SetupConnection(siteDirectorComputerName, username, password, reference, "GetObjectList", true);

			JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "getObjectList", "reference = " + reference);
			// Both arguments are marked by-reference in the ParameterModifier, so InvokeMember
			// copies the method's outputs back into args; the returned list is read from args[1]
			// afterwards.
			object[] args = new object[2];
			args[0] = reference;
			args[1] = valueList;

			ParameterModifier pMod = new ParameterModifier(2);
			pMod[0] = true;
			pMod[1] = true;

			ParameterModifier[] args_mod = { pMod };
			for (int i = 0; i < JALBERIOUtils.GetwebServiceRetries(); i++)
			{
				try
				{
					connectionFailed = false;
					if (i > 0)
					{
						Thread.Sleep(JALBERIOUtils.GetwebServiceRetryInterval() * JALBERIOUtils.Sleep_1sec);
						JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getObjectList", "Retry <" + i + "> of <" + JALBERIOUtils.GetwebServiceRetries() + ">");
					}
					// Tests the shared static client, not the parameter. A session-loss failure in
					// the catch below clears it, and the next attempt logs in again through
					// SetupConnection. A null return from SetupConnection skips to the next
					// attempt.
					if (JALBERIOWebServices.soapClient == null)
					{
						soapClient = SetupConnection(siteDirectorComputerName, username, password, reference, "GetObjectList", false);
						if (soapClient == null)
						{
							continue;
						}
					}
					type = soapClient.GetType();
					// The integer return code is only logged. Success is judged from whether an
					// exception was thrown and from the contents of args[1].
					result = (int)type.InvokeMember("GetObjectList",
											BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod,
											null,
											soapClient,
											args,
											args_mod,
											null,
											null);
					// Builds a comma-joined copy of the returned entries for the debug log only;
					// it does not affect the result.
					string valueListConcatenation = null;
					valueList = (string[])args[1];
					if (valueList != null)
						for (int i1 = 0; i1 < valueList.Length; i1++)
							if (valueListConcatenation == null)
								valueListConcatenation = valueList[i1];
							else
								valueListConcatenation = valueListConcatenation + "," + valueList[i1];

					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getObjectList", "JALBERIO API: GetObjectList(ref=<" + reference + ">) returned:<" + valueListConcatenation + ">");
				}

				catch (TargetInvocationException tie)
				{
					// Session-loss messages clear the shared client so the next attempt logs in
					// again; other invocation errors retry on the same session.
					if (ErrorRequiresConnectionReset(tie.ToString()))
					{
						JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "getObjectList",
							"Login no longer exists, possibly due to a network problem, " +
							"or the Metasys device that the agent is communicating with was reset. The agent will re-establish the login session.");
						JALBERIOWebServices.soapClient = null;
					}
					else
						JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "getObjectList", "InvokeMember authentication failed with TargetInvocationException");
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getObjectList", "exception: " + tie);
					valueList = null;
					parsedObjectList = null;
					// Marks this attempt as failed. The flag is reset at the top of each attempt,
					// so after the loop it reflects only the last attempt.
					connectionFailed = true;
					continue;
				}
				catch (COMException coe)
				{

					// COM failures retry on the same session; only invocation errors carrying
					// session-loss text clear it.
					JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "getObjectList", "InvokeMember authentication failed with COMException");
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getObjectList", "exception: " + coe);
					valueList = null;
					parsedObjectList = null;
					connectionFailed = true;
					continue;
				}

				catch (Exception e)
				{
					JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "getObjectList", "InvokeMember failed with " + e);
					valueList = null;
					parsedObjectList = null;
					connectionFailed = true;
					continue;
				}
				// Leaves the retry loop after the first attempt that completes without throwing.
				break;
			}
			// Parsing runs only when the last attempt completed; otherwise parsedObjectList stays
			// null.
			if (!connectionFailed)
			{
				JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "getObjectList", "result : <" + result + ">");
				JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "getObjectList", "args[0] = <" + args[0] + ">");

				valueList = (string[]) args[1];

				// These cases are treated as having no children: no array, an empty first entry,
				// or an array of exactly 100 entries.
				if (valueList == null || valueList[0] == "" || valueList.Length == 100)
				{
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getObjectList", "ValueList is NULL");
					parsedObjectList = null;
				}
				else
				{
					// The service signals a missing object through the first entry's text. If the
					// missing object is the configured root folder, discovery of that device stops
					// with null; otherwise the message is only logged and the entries are still
					// parsed below.
					if (valueList[0] == "Object does not exist")
					{
						string rootReference = (string)args[0];
						// The folder is the last '/' segment and the device is the first. For
						// example, "DEV1/Root" gives folder "Root" and device "DEV1".
						string[] rootReferenceParts = rootReference.Split('/');
						string rootFolder = rootReferenceParts[rootReferenceParts.Length - 1];
						if (rootFolder == JALBERIOUtils.GetrootFolder())
						{
							JALBERIOLogger.LogEntry(Global.LOW_ERROR, filename, "getObjectList",
								"The agent is configured to discover Metasys folders and objects beneath <" + rootFolder + ">, " +
								"but that folder does not exist on the device <" + rootReferenceParts[0] + ">. " +
								"If the agent is communicating with a site director, then this may not be a problem. " +
								"If necessary, check the agent configuration or the Metasys configuration, then restart the agent.");
							return null;
						}
						else
						{
							JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "getObjectList", "The object <" + rootFolder + "> does not exist.");
						}
					}

					JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "getObjectList", "ValueList length = " + valueList.Length);

					for (int i = 0; i < valueList.Length; i++)
					{

						JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "getObjectList", "ValueList[" + i + "] : <" + valueList[i] + ">");
					}
					// Keeps the part before the first comma of each entry, so "A/B,extra" becomes
					// "A/B"; the result has the same length as the service's list.
					parsedObjectList = new String[valueList.Length];
					for (int i = 0; i < valueList.Length; i++)
					{
						parsedObjectList[i] = valueList[i].Split(',')[0];
					}
				}

				if (parsedObjectList == null)
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getObjectList", "parsedObjectList is NULL");
				else
				{
					JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "getObjectList", "parsedObjectList length is " + parsedObjectList.Length);
					for (int i = 0; i < parsedObjectList.Length; i++)
					{
						JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getObjectList", "parsedObjectList[" + i + "] = " + parsedObjectList[i]);
					}
				}

			}


			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getObjectList", "Exit");
			return parsedObjectList;
		}

		/// <summary>
		/// Prints reference and then, when recurse is true, walks its children depth-first,
		/// printing each child before its own children. A branch stops at a null reference or when
		/// getObjectList returns null, so recursion depth follows the depth of the object tree.
		/// </summary>
		public static void getObjectListRecurse(MSSOAPLib30.SoapClient30 soapClient,
			string siteDirectorComputerName,
			string username,
			string password,
			string reference,
			bool recurse)
		{
			if (reference == null)
			{
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getObjectListRecurse", "Entry for reference = NULL");
				return;
			}
			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getObjectListRecurse", "Entry for reference = " + reference);
			// Printed before the child lookup, so a reference appears even when it has no children
			// or its lookup fails.
			Console.WriteLine(reference);

			if (recurse)
			{
				string[] parsedObjectList = getObjectList(soapClient, siteDirectorComputerName, username, password, reference);

				// A null child list ends this branch without error; the siblings above it
				// continue.
				if (parsedObjectList == null)
					return;

				for (int i = 0; i < parsedObjectList.Length; i++)
				{

					getObjectListRecurse(soapClient, siteDirectorComputerName, username, password, parsedObjectList[i], recurse);
				}
			}
			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getObjectListRecurse", "Exit");
		}

		// Print a list of Device references starting at a particular reference (or most likely default root "/"
		public static void PrintDeviceList(MSSOAPLib30.SoapClient30 soapClient,
			string siteDirectorComputerName,
			string username,
			string password,
			string[] referenceList)
		{
			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "PrintDeviceList", "Entry");
			if (referenceList == null)
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "PrintDeviceList", "referenceList = NULL");
			else
			{
				// Logging stops at the first null entry.
				for (int i = 0; i < referenceList.Length; i++)
				{
					if (referenceList[i] == null)
						break;
					JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "PrintDeviceList", "referenceList[" + i + "] = " + referenceList[i]);
				}
			}
			// Only the first reference is passed to getDeviceList; any others are only logged
			// above.
			string[] deviceList = getDeviceList(soapClient, siteDirectorComputerName, username, password, referenceList[0]);

			if (deviceList == null)
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "PrintDeviceList", "getDeviceList returned no devices. No output to print.");
			else
				for (int i = 0; i < deviceList.Length; i++)
				{
					// Rejoins each entry's comma-separated fields with the configured output
					// separator. With separator ';', the entry "a,b,c" prints as "a;b;c". The
					// initial null is treated as empty by string concatenation.
					string[] parts = deviceList[i].Split(',');
					string reference = null;
					for (int j = 0; j < parts.Length; j++)
					{
						reference += parts[j];
						if ((j + 1) < parts.Length)
							reference = reference + JALBERIOUtils.GetoutputSeperatorChar();
					}
					Console.WriteLine(reference);
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "PrintDeviceList", "output=<" + reference + ">");
				}
			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "PrintDeviceList", "Exit");
		}


		/// <summary>
		/// Calls GetDeviceList for reference (null asks for the root level) and returns the raw
		/// entries, each still comma-separated. Returns null when the last attempt threw or the
		/// service returns no entries. SetupConnection also uses it as the probe that tests whether
		/// an existing session still works.
		/// </summary>
		public static string[] getDeviceList(MSSOAPLib30.SoapClient30 soapClient,
			string siteDirectorComputerName,
			string username,
			string password,
			string reference)
		{


			int result = 0;

			string[] valueList = new string[MAX_METASYS_DEVICES];
			Type type;
			bool connectionFailed = false;

			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getDeviceList", "Entry");

			//
			// Invoke the GetDeviceList method with reflection.
			//
			object[] args = new object[2];
			// A null reference is passed through as is, asking the service for the top-level
			// device list.
			args[0] = reference;
			args[1] = valueList;
			ParameterModifier pMod = new ParameterModifier(2);
			pMod[0] = true;
			pMod[1] = true;
			ParameterModifier[] args_mod = { pMod };
			for (int i = 0; i < JALBERIOUtils.GetwebServiceRetries(); i++)
			{
				try
				{
					connectionFailed = false;
					if (i > 0)
					{
						Thread.Sleep(JALBERIOUtils.GetwebServiceRetryInterval() * JALBERIOUtils.Sleep_1sec);
						JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getDeviceList", "Retry <" + i + "> of <" + JALBERIOUtils.GetwebServiceRetries() + ">");
					}
					if (JALBERIOWebServices.soapClient == null)
					{
						// Rebuilds the session for GetDeviceList with a null reference, whatever
						// reference this call was given.
						soapClient = SetupConnection(siteDirectorComputerName, username, password, null, "GetDeviceList", false);
						if (soapClient == null)
						{
							continue;
						}
					}
					type = soapClient.GetType();
					result = (int)type.InvokeMember("GetDeviceList",
									BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod,
									null,
									soapClient,
									args,
									args_mod,
									null,
									null);
					string valueListConcatenation = null;
					valueList = (string[])args[1];
					if (valueList != null)
						for (int i1 = 0; i1 < valueList.Length; i1++)
							if (valueListConcatenation == null)
								valueListConcatenation = valueList[i1];
							else
								valueListConcatenation = valueListConcatenation + "," + valueList[i1];
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getDeviceList", "JALBERIO API: GetDeviceList(ref=<" + reference + ">) returned:<" + valueListConcatenation + ">");
					// A null joined string means the service returned a null array, an empty array
					// or a single null entry. The method then returns null at once from inside the
					// loop, so no further attempts run and the exit log below is skipped.
					if (valueListConcatenation == null)
					{
						JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getDeviceList", "Exit w/ null");
						return null;
					}
					else
					{
						// The first non-empty result fixes metasysDevice for the rest of the
						// process.
						if (metasysDevice == null)
						{
							metasysDevice = valueListConcatenation.Split(',')[0];
							JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "getDeviceList", "metasysDevice set to <" + metasysDevice + ">");
						}
					}
				}
				catch (TargetInvocationException tie)
				{
					if (ErrorRequiresConnectionReset(tie.ToString()))
					{
						JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "getDeviceList",
							"Login no longer exists, possibly due to a network problem, " +
							"or the Metasys device that the agent is communicating with was reset. The agent will re-establish the login session.");
						// Clearing the shared client makes the next attempt log in again through
						// SetupConnection.
						JALBERIOWebServices.soapClient = null;
					}
					else
						JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "getDeviceList", "InvokeMember authentication failed with TargetInvocationException");

					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getDeviceList", "InvokeMember exception: " + tie);
					valueList = null;
					connectionFailed = true;
					continue;
				}
				catch (COMException coe)
				{
					JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "getDeviceList", "InvokeMember authentication failed with COMException");
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getDeviceList", "InvokeMember exception: " + coe);
					valueList = null;
					connectionFailed = true;
					continue;
				}
				catch (Exception e)
				{
					JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "getDeviceList", "InvokeMember failed with exception: " + e);
					valueList = null;
					connectionFailed = true;
					continue;
				}
				break;
			}
			if (!connectionFailed)
			{
				JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "getDeviceList", "result : <" + result + ">");
				JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "getDeviceList", "arg[0] = <" + args[0] + ">");

				// The array written back through args[1] is returned to the caller unchanged,
				// entries still comma-separated.
				valueList = (string[]) args[1];

				if (valueList == null)
				{
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getDeviceList", "ValueList is NULL");
				}
				else
				{
					for (int i = 0; i < valueList.Length; i++)
					{

						JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG, filename, "getDeviceList", "ValueList[" + i + "] : <" + valueList[i] + ">");
					}

				}
			}

			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getDeviceList", "Exit");
			return valueList;

		}


		/// <summary>
		/// Prints the commands available for the first reference, one line each, as reference,
		/// separator and command. A null result prints a notice line instead. Only referenceList[0]
		/// is used, and it may be null.
		/// </summary>
		public static void PrintCommandList(MSSOAPLib30.SoapClient30 soapClient,
			string siteDirectorComputerName,
			string username,
			string password,
			string[] referenceList)
		{
			if (referenceList[0] == null)
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "PrintCommandList", "Entry w/ reference = NULL");
			else
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "PrintCommandList", "Entry w/ reference = " + referenceList[0]);
			// A null first reference is passed through to getCommandList as is.
			string[] commandList = getCommandList(soapClient, siteDirectorComputerName, username, password, referenceList[0]);
			if (commandList == null)
				Console.WriteLine("PrintCommandList: call to getCommandList returned NULL");
			else
			{
				for (int i = 0; i < commandList.Length; i++)
					Console.WriteLine("" + referenceList[0] + JALBERIOUtils.GetoutputSeperatorChar() + commandList[i]);
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "PrintCommandList", "Exit");
			}
		}

		/// <summary>
		/// Calls GetCommandList for one reference and returns the entries from args[1] unchanged,
		/// or null when the last attempt threw.
		/// </summary>
		public static string[] getCommandList(MSSOAPLib30.SoapClient30 soapClient,
			string siteDirectorComputerName,
			string username,
			string password,
			string reference)
		{


			int result = 0;

			string[] valueList = new string[MAX_METASYS_DEVICES];
			Type type;
			bool connectionFailed = false;

			if (reference == null)
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getCommandList", "Entry w/ reference = NULL");
			else
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getCommandList", "Entry w/ reference = " + reference);

			//
			// Invoke the GetCommandList method with reflection.
			//
			object[] args = new object[2];
			args[0] = reference;
			args[1] = valueList;
			ParameterModifier pMod = new ParameterModifier(2);
			pMod[0] = true;
			pMod[1] = true;
			ParameterModifier[] args_mod = { pMod };
			for (int i = 0; i < JALBERIOUtils.GetwebServiceRetries(); i++)
			{
				try
				{
					connectionFailed = false;
					if (i > 0)
					{
						Thread.Sleep(JALBERIOUtils.GetwebServiceRetryInterval() * JALBERIOUtils.Sleep_1sec);
						JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getCommandList", "Retry <" + i + "> of <" + JALBERIOUtils.GetwebServiceRetries() + ">");
					}
					if (JALBERIOWebServices.soapClient == null)
					{
						// A lost session is rebuilt for GetCommandList with a null reference
						// rather than this reference.
						soapClient = SetupConnection(siteDirectorComputerName, username, password, null, "GetCommandList", false);
						if (soapClient == null)
						{
							continue;
						}
					}
					type = soapClient.GetType();
					result = (int)type.InvokeMember("GetCommandList",
									BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod,
									null,
									soapClient,
									args,
									args_mod,
									null,
									null);
					string valueListConcatenation = null;
					valueList = (string[])args[1];
					if (valueList != null)
						for (int i1 = 0; i1 < valueList.Length; i1++)
							if (valueListConcatenation == null)
								valueListConcatenation = valueList[i1];
							else
								valueListConcatenation = valueListConcatenation + "," + valueList[i1];
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getCommandList", "JALBERIO API: GetDeviceList(ref=<" + reference + ">) returned:<" + valueListConcatenation + ">");
				}
				catch (TargetInvocationException tie)
				{
					if (ErrorRequiresConnectionReset(tie.ToString()))
					{
						JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "getCommandList",
							"Login no longer exists, possibly due to a network problem, " +
							"or the Metasys device that the agent is communicating with was reset. The agent will re-establish the login session.");
						// Clearing the shared client makes the next attempt log in again.
						JALBERIOWebServices.soapClient = null;
					}
					else
						JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "getCommandList", "InvokeMember authentication failed with TargetInvocationException");
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getCommandList", "exception: " + tie);
					valueList = null;
					connectionFailed = true;
					continue;
				}
				catch (COMException coe)
				{
					JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "getCommandList", "InvokeMember authentication failed with COMException");
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getCommandList", "exception: " + coe);
					valueList = null;
					connectionFailed = true;
					continue;
				}
				catch (Exception e)
				{
					JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "getCommandList", "InvokeMember failed with " + e);
					valueList = null;
					connectionFailed = true;
					continue;
				}
				break;
			}
			if (!connectionFailed)
			{
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getCommandList", "result : <" + result + ">");
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getCommandList", "arg[0] = <" + args[0] + ">");

				// The entries written back through the by-reference slot are returned as is.
				valueList = (string[]) args[1];

				if (valueList == null)
				{
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getCommandList", "ValueList is NULL");
				}
				else
				{
					for (int i = 0; i < valueList.Length; i++)
					{

						JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getCommandList", "ValueList[" + i + "] : <" + valueList[i] + ">");
					}

				}
			}

			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getCommandList", "Exit");
			return valueList;
		}

		/// <summary>
		/// Writes propertyValue to the first property of the first reference through WriteProperty.
		/// Returns the service's integer code, or -9 when the last attempt threw. Prints "True" on
		/// a zero code; the priority and status outputs are only logged.
		/// </summary>
		public static int writeProperty(MSSOAPLib30.SoapClient30 soapClient,
			string siteDirectorComputerName,
			string username,
			string password,
			string[] referenceList,
			string[] propList,
			string propertyValue)
		{

			int result = 0;
			Type type;
			string priority, status;

			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "writeProperty", "Entry w/ reference = <" + referenceList[0] + ">  property = <" + propList[0] + "> + new value = <" + propertyValue + ">");

			// Five by-reference slots: reference, property and value go in, and the service fills
			// in priority and status.
			object[] args = new object[5];

			// Only the first entries of referenceList and propList are sent; any further entries
			// are not written.
			args[0] = referenceList[0];
			args[1] = propList[0];
			args[2] = propertyValue;
			args[3] = null;
			args[4] = null;
			bool connectionFailed = false;
			ParameterModifier pMod = new ParameterModifier(5);
			pMod[0] = true;
			pMod[1] = true;
			pMod[2] = true;
			pMod[3] = true;
			pMod[4] = true;
			ParameterModifier[] args_mod = { pMod };
			for (int i = 0; i < JALBERIOUtils.GetwebServiceRetries(); i++)
			{
				try
				{
					connectionFailed = false;
					if (i > 0)
					{
						Thread.Sleep(JALBERIOUtils.GetwebServiceRetryInterval() * JALBERIOUtils.Sleep_1sec);
						JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "writeProperty", "Retry <" + i + "> of <" + JALBERIOUtils.GetwebServiceRetries() + ">");
					}
					if (JALBERIOWebServices.soapClient == null)
					{
						// A lost session is rebuilt for WriteProperty with a null reference.
						soapClient = SetupConnection(siteDirectorComputerName, username, password, null, "WriteProperty", false);
						if (soapClient == null)
						{
							continue;
						}
					}
					type = soapClient.GetType();

					result = (int)type.InvokeMember("WriteProperty",
										BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod,
										null,
										soapClient,
										args,
										args_mod,
										null,
										null);

					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "writeProperty", "JALBERIO API: WriteProperty(ref=<" + referenceList[0] + "> prop=<" + propList[0] + ">)  returned:<" + result + ">");
				}

				catch (TargetInvocationException tie)
				{
					if (ErrorRequiresConnectionReset(tie.ToString()))
					{
						JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "writeProperty",
							"Login no longer exists, possibly due to a network problem, " +
							"or the Metasys device that the agent is communicating with was reset. The agent will re-establish the login session.");
						JALBERIOWebServices.soapClient = null;
					}
					else
						JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "writeProperty", "InvokeMember authentication failed with TargetInvocationException");
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "writeProperty", "exception: " + tie);
					// -9 is this method's code for a call that did not complete; a later
					// successful attempt overwrites it with the service's code.
					result = -9;
					connectionFailed = true;
					continue;
				}
				catch (COMException coe)
				{
					JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "writeProperty", "InvokeMember authentication failed with COMException");
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "writeProperty", "exception: " + coe);
					result = -9;
					connectionFailed = true;
					continue;
				}
				catch (Exception e)
				{
					JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "writeProperty", "InvokeMember failed with " + e);
					result = -9;
					connectionFailed = true;
					continue;
				}
				break;
			}
			if (!connectionFailed)
			{
				// Priority and status are read back from the by-reference slots the service
				// filled.
				priority = (string)args[3];
				status = (string)args[4];

				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "writeProperty", "priority : <" + priority + ">");
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "writeProperty", "status : <" + status + ">");

				// The console gets "True" only for a zero code; any other code reaches the caller
				// only through the return value.
				if (result == 0)
					Console.WriteLine("True");
			}

			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "writeProperty", "result : <" + result + ">");

			return result;

		}

		/// <summary>
		/// Sends cmd with paramList to one reference through SendCommand. Returns the service's
		/// code, or -9 when the last attempt threw. Priority, status and returned parameters come
		/// back through args[3] to args[5] and are only logged.
		/// </summary>
		public static int sendCommand(MSSOAPLib30.SoapClient30 soapClient,
			string siteDirectorComputerName,
			string username,
			string password,
			string reference,
			string cmd,
			string[] paramList)
		{


			int result = 0;
			Type type;
			string priority, status;
			string[] returnParams = null;
			bool connectionFailed = false;

			if (reference == null)
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "sendCommand", "Entry w/ reference = NULL");
			if (cmd == null)
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "sendCommand", "Entry w/ cmd = NULL");

			if (cmd != null && reference != null)
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "sendCommand", "Entry w/ reference = " + reference +
					"  cmd = " + cmd);

			// Six by-reference slots: reference, command and parameters go in; priority, status
			// and return parameters are filled by the service.
			object[] args = new object[6];
			args[0] = reference;
			args[1] = cmd;
			// paramList is sent as given, null included.
			args[2] = paramList;
			args[3] = null;
			args[4] = null;
			args[5] = returnParams;

			ParameterModifier pMod = new ParameterModifier(6);
			pMod[0] = true;
			pMod[1] = true;
			pMod[2] = true;
			pMod[3] = true;
			pMod[4] = true;
			pMod[5] = true;
			ParameterModifier[] args_mod = { pMod };
			for (int i = 0; i < JALBERIOUtils.GetwebServiceRetries(); i++)
			{
				try
				{
					connectionFailed = false;
					if (i > 0)
					{
						Thread.Sleep(JALBERIOUtils.GetwebServiceRetryInterval() * JALBERIOUtils.Sleep_1sec);
						JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "sendCommand", "Retry <" + i + "> of <" + JALBERIOUtils.GetwebServiceRetries() + ">");
					}
					if (JALBERIOWebServices.soapClient == null)
					{
						// A lost session is rebuilt for SendCommand with a null reference.
						soapClient = SetupConnection(siteDirectorComputerName, username, password, null, "SendCommand", false);
						if (soapClient == null)
						{
							continue;
						}
					}
					type = soapClient.GetType();
					result = (int)type.InvokeMember("SendCommand",
									BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod,
									null,
									soapClient,
									args,
									args_mod,
									null,
									null);
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "sendCommand", "JALBERIO API: SendCommand(ref=<" + reference + "> cmd=<" + cmd + ">)  returned:<" + result + ">");
				}

				catch (TargetInvocationException tie)
				{
					if (ErrorRequiresConnectionReset(tie.ToString()))
					{
						JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "sendCommand",
							"Login no longer exists, possibly due to a network problem, " +
							"or the Metasys device that the agent is communicating with was reset. The agent will re-establish the login session.");
						JALBERIOWebServices.soapClient = null;
					}
					else
						JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "sendCommand", "InvokeMember authentication failed with TargetInvocationException");
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "sendCommand", "exception:" + tie);
					connectionFailed = true;
					result = -9;
					continue;
				}
				catch (COMException coe)
				{
					JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "sendCommand", "InvokeMember authentication failed with COMException");
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "sendCommand", "exception:" + coe);
					connectionFailed = true;
					result = -9;
					continue;
				}
				catch (Exception e)
				{
					JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "sendCommand", "InvokeMember failed with " + e);
					connectionFailed = true;
					result = -9;
					continue;
				}
				break;
			}
			if (!connectionFailed)
			{
				priority = (string)args[3];
				status = (string)args[4];
				// Returned parameters are logged here but not handed back; the caller only
				// receives the code.
				returnParams = (string[])args[5];

				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "sendCommand", "priority : <" + priority + ">");
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "sendCommand", "status : <" + status + ">");

				if (returnParams == null)
				{
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "sendCommand", "returnParams is NULL");
				}
				else
				{
					for (int i = 0; i < returnParams.Length; i++)
					{

						JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "sendCommand", "returnParams[" + i + "] : <" + returnParams[i] + ">");
					}

				}
			}

			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "sendCommand", "Exit: result = <" + result + ">");
			return result;
		}

		/// <summary>
		/// Next free slot in the outList that displayPropertyRecurse fills. It only increases, so
		/// it must be set to the starting slot before a walk. The target array must have room for
		/// every visited object, or the write throws IndexOutOfRangeException.
		/// </summary>
		public static int deviceIndex;
		/// <summary>
		/// Reads prop of reference with ReadProperty. Without outList it prints the result; with
		/// outList it stores reference, separator and string value at outList[deviceIndex]. With
		/// recurse it then repeats this depth-first for each child from getObjectList. A reference
		/// that the server says belongs to another device ends the whole process.
		/// </summary>
		public static void displayPropertyRecurse(MSSOAPLib30.SoapClient30 soapClient,
			string siteDirectorComputerName,
			string username,
			string password,
			string reference,
			string prop,
			bool recurse,
			string[] outList)
		{
			string[] parsedObjectList;

			int result = 0;
			Type type;

			string stringValue = null;
			float rawValue = 0.0f;
			string reliability = null;
			string priority = null;

			bool connectionFailed = false;

			// A null reference returns before any call and prints nothing.
			if (reference == null)
			{
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "displayPropertyRecurse", "Entry for reference = NULL");
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "displayPropertyRecurse", "Exit");
				return;
			}
			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "displayPropertyRecurse", "Entry for reference = " + reference);

			//
			// Invoke the ReadProperty method with reflection.
			//
			object[] args = new object[6];
			// The outputs come back in args[2] to args[5]. args[3] starts as a boxed float so that
			// the returned raw value can be unboxed with (float).
			args[0] = reference;
			args[1] = prop;

			args[2] = stringValue;
			args[3] = rawValue;
			args[4] = reliability;
			args[5] = priority;

			ParameterModifier pMod = new ParameterModifier(6);
			pMod[0] = true;
			pMod[1] = true;

			pMod[2] = true;
			pMod[3] = true;
			pMod[4] = true;
			pMod[5] = true;
			ParameterModifier[] args_mod = { pMod };

			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "displayPropertyRecurse", "ReadProperty call: reference = <" + reference + ">");
			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "displayPropertyRecurse", "ReadProperty call: prop      = <" + prop + ">");

			// Unlike the other call loops, attempts here follow each other with no wait in
			// between.
			for (int i = 0; i < JALBERIOUtils.GetwebServiceRetries(); i++)
			{
				try
				{
					connectionFailed = false;
					if (JALBERIOWebServices.soapClient == null)
					{
						// A lost session is rebuilt for ReadProperty with a null reference.
						soapClient = SetupConnection(siteDirectorComputerName, username, password, null, "ReadProperty", false);
						if (soapClient == null)
						{
							continue;
						}
					}
					type = soapClient.GetType();

					result = (int)type.InvokeMember("ReadProperty",
										BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod,
										null,
										soapClient,
										args,
										args_mod,
										null,
										null);
					// The outputs are copied out here for the per-attempt log and again after the
					// loop for output.
					stringValue = (string)args[2];
					rawValue = (float)args[3];
					reliability = (string)args[4];
					priority = (string)args[5];
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "displayPropertyRecurse", "JALBERIO API: ReadProperty(ref=<" + reference + "> prop=<" + prop + "> ) result=<" + result + ">  reliability=<" + reliability + ">  priority=<" + priority + ">  stringValue=<" + stringValue + ">  rawValue=<" + rawValue + ">");
				}

				catch (TargetInvocationException tie)
				{
					// This message means the reference is served by a device other than the
					// configured site director. It is treated as a configuration error, and the
					// process exits with code 0 without retrying.
					if (tie.ToString().IndexOf("received a web request that was meant for the device") != -1)
					{
						JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "displayPropertyRecurse",
							"The reference item <" + reference + "> " +
							"does not exist on <" + JALBERIOUtils.GetsiteDirector() + ">. " +
							"Please correct the agent configuration and restart the agent.");
						connectionFailed = true;
						JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "displayPropertyRecurse", "Terminating provider.");
						System.Environment.Exit(0);
					}
					else
						if (ErrorRequiresConnectionReset(tie.ToString()))
					{
						JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "displayPropertyRecurse",
							"Login no longer exists, possibly due to a network problem, " +
							"or the Metasys device that the agent is communicating with was reset. The agent will re-establish the login session.");
						JALBERIOWebServices.soapClient = null;
					}
					else
						JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "displayPropertyRecurse", "InvokeMember authentication failed with TargetInvocationException");
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "displayPropertyRecurse", "exception: " + tie);
					connectionFailed = true;
					continue;
				}
				catch (COMException coe)
				{
					JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "displayPropertyRecurse", "InvokeMember authentication failed with COMException");
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "displayPropertyRecurse", "exception: " + coe);
					connectionFailed = true;
					continue;
				}
				catch (Exception e)
				{
					JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "displayPropertyRecurse", "InvokeMember failed with " + e);
					connectionFailed = true;
					continue;
				}
				break;
			}
			// Nothing is printed or stored for a reference whose read failed on the last attempt,
			// and its children are not visited.
			if (!connectionFailed)
			{
				stringValue = (string)args[2];
				rawValue = (float)args[3];
				reliability = (string)args[4];
				priority = (string)args[5];

				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "displayPropertyRecurse", "ReadProperty returned: result=<" + result + ">  reliability=<" + reliability + ">  priority=<" + priority + ">  stringValue=<" + stringValue + ">  rawValue=<" + rawValue + ">");

				// The console form ends with a trailing separator. With ';' it looks like
				// "R;P;s;r;rel;pri;" for reference, property, string value, raw value, reliability
				// and priority. The list form keeps only reference and string value.
				if (outList == null)
					Console.WriteLine(reference + JALBERIOUtils.GetoutputSeperatorChar() + prop + JALBERIOUtils.GetoutputSeperatorChar() + stringValue +
						JALBERIOUtils.GetoutputSeperatorChar() + rawValue + JALBERIOUtils.GetoutputSeperatorChar() + reliability + JALBERIOUtils.GetoutputSeperatorChar() + priority + JALBERIOUtils.GetoutputSeperatorChar());
				else
					outList[deviceIndex++] = reference + JALBERIOUtils.GetoutputSeperatorChar() + stringValue;


				if (recurse)
				{
					// Children are listed only after this object's own read succeeded.
					parsedObjectList = getObjectList(soapClient, siteDirectorComputerName, username, password, reference);

					if (parsedObjectList == null)
						return;

					for (int i = 0; i < parsedObjectList.Length; i++)
					{
						// Authentication is prepared again for ReadProperty on each child before
						// descending, because InitMethodAuthentication takes the reference that
						// the next call acts on.
						soapClient = SetupConnection(siteDirectorComputerName, username, password, parsedObjectList[i], "ReadProperty", true);
						displayPropertyRecurse(soapClient, siteDirectorComputerName, username, password, parsedObjectList[i], prop, recurse, outList);
					}
				}
			}
			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "displayPropertyRecurse", "Exit");
			return;
		}

		/// <summary>
		/// Reads prop of reference with ReadProperty and returns only its string form; the raw
		/// float, reliability and priority are logged and dropped. Returns null for a null
		/// reference or when the last attempt threw.
		/// </summary>
		public static string getProperty(MSSOAPLib30.SoapClient30 soapClient,
			string siteDirectorComputerName,
			string username,
			string password,
			string reference,
			string prop)
		{

			Type type;

			int result = 0;

			string ReadPropertyReturnValueAsString = null;
			float ReadPropertyReturnValueAsFloat = 0.0f;
			string reliability = null;
			string priority = null;
			bool connectionFailed = false;

			string returnValue = null;

			if (reference == null)
			{
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getProperty", "Entry for reference = NULL");
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getProperty", "Exit");
				return null;
			}

			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getProperty", "Entry for reference = " + reference);

			//
			// Invoke the ReadProperty method with reflection.
			//
			object[] args = new object[6];
			args[0] = reference;
			args[1] = prop;

			args[2] = ReadPropertyReturnValueAsString;
			// A boxed float in this slot lets the returned raw value be unboxed with (float) after
			// the call.
			args[3] = ReadPropertyReturnValueAsFloat;
			args[4] = reliability;
			args[5] = priority;

			ParameterModifier pMod = new ParameterModifier(6);
			pMod[0] = true;
			pMod[1] = true;

			pMod[2] = true;
			pMod[3] = true;
			pMod[4] = true;
			pMod[5] = true;
			ParameterModifier[] args_mod = { pMod };

			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getProperty", "ReadProperty call: reference=<" + reference + ">  prop=<" + prop + ">");


			for (int i = 0; i < JALBERIOUtils.GetwebServiceRetries(); i++)
			{
				try
				{
					connectionFailed = false;
					if (i > 0)
					{
						Thread.Sleep(JALBERIOUtils.GetwebServiceRetryInterval() * JALBERIOUtils.Sleep_1sec);
						JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getProperty", "Retry <" + i + "> of <" + JALBERIOUtils.GetwebServiceRetries() + ">");
					}
					if (JALBERIOWebServices.soapClient == null)
					{
						// A lost session is rebuilt for ReadProperty with a null reference.
						soapClient = SetupConnection(siteDirectorComputerName, username, password, null, "ReadProperty", false);
						if (soapClient == null)
						{
							continue;
						}
					}
					type = soapClient.GetType();

					result = (int)type.InvokeMember("ReadProperty",
										BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod,
										null,
										soapClient,
										args,
										args_mod,
										null,
										null);
					ReadPropertyReturnValueAsString = (string)args[2];
					ReadPropertyReturnValueAsFloat = (float)args[3];
					reliability = (string)args[4];
					priority = (string)args[5];
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getProperty", "JALBERIO API: ReadProperty(ref=<" + reference + "> prop=<" + prop + "> ) result=<" + result + ">  reliability=<" + reliability + ">  priority=<" + priority + ">  stringValue=<" + ReadPropertyReturnValueAsString + ">  rawValue=<" + ReadPropertyReturnValueAsFloat + ">");
				}

				catch (TargetInvocationException tie)
				{
					if (ErrorRequiresConnectionReset(tie.ToString()))
					{
						JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "getProperty",
							"Login no longer exists, possibly due to a network problem, " +
							"or the Metasys device that the agent is communicating with was reset. The agent will re-establish the login session.");
						JALBERIOWebServices.soapClient = null;
					}
					else
						JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "getProperty", "InvokeMember authentication failed with TargetInvocationException");
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getProperty", "exception: " + tie);
					connectionFailed = true;
					continue;
				}
				catch (COMException coe)
				{
					JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "getProperty", "InvokeMember authentication failed with COMException");
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getProperty", "exception: " + coe);
					connectionFailed = true;
					continue;
				}
				catch (Exception e)
				{
					JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "getProperty", "InvokeMember failed with " + e);
					connectionFailed = true;
					continue;
				}
				break;
			}
			if (!connectionFailed)
			{
				ReadPropertyReturnValueAsString = (string)args[2];
				ReadPropertyReturnValueAsFloat = (float)args[3];
				reliability = (string)args[4];
				priority = (string)args[5];

				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getProperty", "ReadProperty returned: result      : <" + result + ">");
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getProperty", "ReadProperty returned: reliability : <" + reliability + ">");
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getProperty", "ReadProperty returned: priority    : <" + priority + ">");
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getProperty", "ReadProperty returned: stringValue : <" + ReadPropertyReturnValueAsString + ">");
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getProperty", "ReadProperty returned: rawValue    : <" + ReadPropertyReturnValueAsFloat + ">");

				// Only the string form reaches the caller; the value stays null when the call did
				// not complete.
				returnValue = ReadPropertyReturnValueAsString;
			}
			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getProperty", "Exit : return value=" + returnValue);
			return returnValue;

		}

		///
		/// <summary>
		///
		/// Print the list of properties offered by the specified device.
		///
		/// Call JALBERIO API GetPropertyList, then process since
		/// the metasys API doesn't provide the requested output
		/// of one per line
		/// </summary>
		public static void PrintPropertyList(string outputFormat,
			MSSOAPLib30.SoapClient30 soapClient,
			string siteDirectorComputerName,
			string username,
			string password,
			string[] referenceList)
		{

			string loc = "PrintPropertyList (w/o propList specified)";
			string concatenatedValueLine = null;
			bool concatenatedValueLineRowMode = false;

			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, loc, "Entry");

			// Reset on every call, so the default format prints one reference, separator and
			// property name per line.
			singleLineOutput = false;

			// "OneLinePerRef" prints one line per reference with its property names joined by the
			// separator. "OneLineAllRefs" puts every reference's names on one line, each block
			// ending in a separator. With ';', R1 having a,b and R2 having c, the first gives
			// "a;b" and "c", and the second gives "a;b;c;".
			if (outputFormat == "OneLinePerRef")
			{
				singleLineOutput = true;
				concatenatedValueLineRowMode = false;
			}
			else
				if (outputFormat == "OneLineAllRefs")
			{
				singleLineOutput = true;
				concatenatedValueLineRowMode = true;
			}
			// The list ends at its first null entry. A reference whose property list comes back
			// null is skipped without output.
			for (int i = 0; i < referenceList.Length; i++)
			{
				if (referenceList[i] == null)
				{
					break; // from for-i loop
				}
				// Each reference gets its own GetPropertyList call, so a failure for one reference
				// does not stop the others.
				string[] valueList = getPropertyList(soapClient, siteDirectorComputerName, username, password, referenceList[i]);
				if (valueList != null)
				{
					for (int j = 0; j < valueList.Length; j++)
						if (!singleLineOutput)
							Console.WriteLine(referenceList[i] + JALBERIOUtils.GetoutputSeperatorChar() + valueList[j]);
						else
						{
							// Appending to a null string starts from empty, so the first value
							// needs no special case.
							concatenatedValueLine += valueList[j];
							if ((j + 1) < valueList.Length)
								concatenatedValueLine = concatenatedValueLine + JALBERIOUtils.GetoutputSeperatorChar();
						}
					// In the per-reference format the line is printed and cleared after each
					// reference.
					if (singleLineOutput && !concatenatedValueLineRowMode)
					{
						Console.WriteLine(concatenatedValueLine);
						concatenatedValueLine = null;
					}

					// In the all-references format a separator closes each reference's block, and
					// the single line is printed once after the loop.
					if (concatenatedValueLineRowMode)
						concatenatedValueLine = concatenatedValueLine + JALBERIOUtils.GetoutputSeperatorChar();
				}
			}
			if (concatenatedValueLineRowMode)
				Console.WriteLine(concatenatedValueLine);

			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, loc, "Exit");

		}

		/// <summary>
		/// Calls GetPropertyList for one reference and returns the entries from args[1], or null
		/// when the last attempt threw. The initial ten-entry array only fills the by-reference
		/// slot before the call.
		/// </summary>
		public static string[] getPropertyList(MSSOAPLib30.SoapClient30 soapClient,
			string siteDirectorComputerName,
			string username,
			string password,
			string reference)
		{
			string[] valueList = new string[10];
			object result = null;
			Type type;
			bool connectionFailed = false;

			object[] args = new object[2];
			args[0] = reference;
			args[1] = valueList;

			ParameterModifier pMod = new ParameterModifier(2);
			pMod[0] = true;
			pMod[1] = true;

			ParameterModifier[] args_mod = { pMod };

			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getPropertyList", "Calling InvokeMember GetPropertyList with arg[0] = <" + args[0] + ">");
			// Pre-set so the log shows "None" when no invocation completed. Unlike the other
			// calls, the return value is kept as an object and never cast.
			result = "None";
			for (int i = 0; i < JALBERIOUtils.GetwebServiceRetries(); i++)
			{
				try
				{
					connectionFailed = false;
					if (i > 0)
					{
						Thread.Sleep(JALBERIOUtils.GetwebServiceRetryInterval() * JALBERIOUtils.Sleep_1sec);
						JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getPropertyList", "Retry <" + i + "> of <" + JALBERIOUtils.GetwebServiceRetries() + ">");
					}
					if (JALBERIOWebServices.soapClient == null)
					{
						// A lost session is rebuilt for GetPropertyList with a null reference.
						soapClient = SetupConnection(siteDirectorComputerName, username, password, null, "GetPropertyList", false);
						if (soapClient == null)
						{
							continue;
						}
					}
					type = soapClient.GetType();
					result = type.InvokeMember("GetPropertyList",
									BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod,
									null,
									soapClient,
									args,
									args_mod,
									null,
									null);
					string valueListConcatenation = null;
					valueList = (string[])args[1];
					if (valueList != null)
						for (int i1 = 0; i1 < valueList.Length; i1++)
							if (valueListConcatenation == null)
								valueListConcatenation = valueList[i1];
							else
								valueListConcatenation = valueListConcatenation + "," + valueList[i1];
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getPropertyList", "JALBERIO API: GetPropertyList(ref=<" + reference + ">) statusResults=<" + result + ">  returned:<" + valueListConcatenation + ">");
				}

				catch (TargetInvocationException tie)
				{
					if (ErrorRequiresConnectionReset(tie.ToString()))
					{
						JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "getPropertyList",
							"Login no longer exists, possibly due to a network problem, " +
							"or the Metasys device that the agent is communicating with was reset. The agent will re-establish the login session.");
						// Clearing the shared client makes the next attempt log in again.
						JALBERIOWebServices.soapClient = null;
					}
					else
						JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "getPropertyList", "InvokeMember authentication failed with TargetInvocationException");
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getPropertyList", "exception: " + tie);
					valueList = null;
					connectionFailed = true;
					continue;
				}
				catch (COMException coe)
				{
					JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "getPropertyList", "InvokeMember authentication failed with COMException");
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getPropertyList", "exception: " + coe);
					valueList = null;
					connectionFailed = true;
					continue;
				}
				catch (Exception e)
				{
					JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "getPropertyList", "InvokeMember failed with " + e);
					valueList = null;
					connectionFailed = true;
					continue;
				}
				break;
			}
			if (!connectionFailed)
			{
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getPropertyList", "statusResults : <" + result + ">");
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getPropertyList", "arg[0] = <" + args[0] + ">");

				valueList = (string[]) args[1];

				if (valueList == null)
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getPropertyList", "ValueList is NULL");
				else
				{
					for (int i = 0; i < valueList.Length; i++)
					{

						JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getPropertyList", "ValueList[" + i + "] : <" + valueList[i] + ">");
					}
				}
			}
			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "getPropertyList", "Exit");
			return valueList;
		}

		//
		// For the caller-specified list of properties, call jalberio getProperty for each and 
		// write the returnd results to STDOUT.
		//
		public static string[] PrintPropertyList(
			string outputFormat,
			MSSOAPLib30.SoapClient30 soapClient,
			string siteDirectorComputerName,
			string username,
			string password,
			string[] referenceList,
			string[] propList)
		{
			string loc = "PrintPropertyList (w/ propList specified)";
			string[] valueList;
			string concatenatedValueLine = null;
			// Collects every emitted line, printed or not, and returns them. There are
			// MAX_PARAMLIST_SIZE slots, so producing more output lines than that throws
			// IndexOutOfRangeException.
			string[] outputValues = new string[MAX_PARAMLIST_SIZE];
			int outputValueIdx = 0;

			bool silentMode = false; // don't print output lines - only create newOutputValue
			bool concatenatedValueLineOneLiner = false;
			bool concatenatedValueLineRowMode = false;

			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, loc, "Entry w/ outputFormat=<" + outputFormat + ">");

			// outputFormat is read by prefix and suffix. A "Silent" prefix suppresses console
			// output but still fills the returned array. An "OneLinePerRef" or "OneLineAllRefs"
			// suffix picks a joined format; null or any other value gives one line per property.
			if (outputFormat != null)
			{
				if (outputFormat.StartsWith("Silent"))
					silentMode = true;

				if (outputFormat.EndsWith("OneLinePerRef"))
				{
					concatenatedValueLineOneLiner = true;
					concatenatedValueLineRowMode = false;
				}
				else
					if (outputFormat.EndsWith("OneLineAllRefs"))
				{
					concatenatedValueLineOneLiner = true;
					concatenatedValueLineRowMode = true;
				}
			}

			for (int i = 0; i < referenceList.Length; i++)
			{
				if (referenceList[i] == null)
				{
					break; // from for-i loop
				}

				// The device part is everything before the first '/', so "DEV1/Folder/Obj" gives
				// "DEV1". This local hides the static metasysDevice.
				string metasysDevice = referenceList[i].Split('/')[0];

				string metasysObjectType = null;
				bool probeOnly = false;
				// Holds the three properties read in place of propList for the AV probe case.
				string[] probeList = new string[3];

				int j;
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, loc, "Searching Device[].reference for <" + referenceList[i] + ">");



				// Looks up the object type in the discovery table by reference or mapped
				// reference, stopping at the first blank entry. j is kept after the loop; at a
				// match it is that entry's index.
				for (j = 0; (j < JALBERIODiscovery.Device.Length) && (JALBERIODiscovery.Device != null) && (JALBERIODiscovery.Device[j].reference != null) && (JALBERIODiscovery.Device[j].reference != ""); j++)
				{

					if (referenceList[i] == JALBERIODiscovery.Device[j].reference)
					{
						JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, loc, "Match found JALBERIODiscovery.Device[" + j + "]=<" + JALBERIODiscovery.Device[j].reference + ">  metasysObjectType=<" + JALBERIODiscovery.Device[j].metasysObjectType + ">");
						metasysObjectType = JALBERIODiscovery.Device[j].metasysObjectType;
						break;
					}
					else
					{
						if (referenceList[i] == JALBERIODiscovery.Device[j].mappedReference)
						{
							JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, loc, "Match found JALBERIODiscovery.Device[" + j + "]=<" + JALBERIODiscovery.Device[j].reference + ">  metasysObjectType=<" + JALBERIODiscovery.Device[j].metasysObjectType + ">");
							metasysObjectType = JALBERIODiscovery.Device[j].metasysObjectType;
							break;
						}
					}

				}

				// For an AV object asked only for Present Value, Units and Name are read as well,
				// because ConvertUnits converts only when all three are present. Only the
				// requested value is output, since the output loop runs over propList.
				if (metasysObjectType == "AV" && propList.Length == 1 && propList[0] == "Present Value")
				{
					probeOnly = true;
					probeList[0] = propList[0];
					probeList[1] = "Units";
					probeList[2] = "Name";
				}

				JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, loc, "referenceList[" + i + "]=<" + referenceList[i] + ">  objtype=<" + metasysObjectType + ">");

				// Authentication is prepared for ReadPropertyMultiple on this device before each
				// read.
				soapClient = SetupConnection(siteDirectorComputerName, username, password, metasysDevice, "ReadPropertyMultiple", false);

				if (probeOnly == true)
					valueList = ReadPropertyMultiple(soapClient, siteDirectorComputerName, username, password, metasysDevice, referenceList[i], probeList);
				else
					valueList = ReadPropertyMultiple(soapClient, siteDirectorComputerName, username, password, metasysDevice, referenceList[i], propList);

				// A failed read ends the whole call with null, discarding lines already collected
				// for earlier references.
				if (valueList == null)
				{
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, loc, "Exit. ValueList = null");
					return null;
				}

				// Conversion uses the list that was actually read, so names and values line up by
				// position.
				if (probeOnly == true)
					valueList = ConvertUnits(probeList, valueList);
				else
					valueList = ConvertUnits(propList, valueList);

				// The discovery index j found above is passed as the device index; ConvertScale
				// converts only analog types.
				valueList = ConvertScale(j, propList, valueList);

				// Output walks propList, not probeList, so extra probed values beyond its length
				// are dropped.
				for (j = 0; j < propList.Length; j++)
					if (!concatenatedValueLineOneLiner)
					{
						string v = referenceList[i] + JALBERIOUtils.GetoutputSeperatorChar() +
							propList[j] + JALBERIOUtils.GetoutputSeperatorChar() + valueList[j];
						// Each line is reference, separator, property name, separator, value, and
						// it is stored even in silent mode.
						outputValues[outputValueIdx++] = v;
						if (!silentMode)
						{
							Console.WriteLine(v);
							JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, loc, "output = <" + v + ">");
						}
					}
					else
					{
						// Empty values become "N/A" only in the joined formats, so the line keeps
						// one field per property: values "21" and "" with ';' give "21;N/A".
						if (valueList[j] == "") valueList[j] = "N/A";
						concatenatedValueLine += valueList[j];
						if ((j + 1) < propList.Length)
							concatenatedValueLine = concatenatedValueLine + JALBERIOUtils.GetoutputSeperatorChar();
					}
				if (concatenatedValueLineOneLiner && !concatenatedValueLineRowMode)
				{
					// A joined line is emitted only when it has more than one character, and the
					// buffer is cleared only then.
					if (concatenatedValueLine.Length > 1)
					{
						outputValues[outputValueIdx] = concatenatedValueLine;
						JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, loc, "outputValue[" + outputValueIdx + "]=<" + outputValues[outputValueIdx] + ">");
						outputValueIdx++;
						if (!silentMode)
						{
							Console.WriteLine(concatenatedValueLine);
							JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, loc, "output = <" + concatenatedValueLine + ">");
						}
						concatenatedValueLine = null;
					}
				}
				else
				{
					// In the all-references format each reference's block is followed by a
					// separator while another slot remains in referenceList.
					if (i + 1 < referenceList.Length)
						concatenatedValueLine = concatenatedValueLine + JALBERIOUtils.GetoutputSeperatorChar();
				}
			}
			// The all-references line is emitted once, after every reference has been read.
			if (concatenatedValueLineRowMode == true && concatenatedValueLine.Length > 1)
			{
				outputValues[outputValueIdx] = concatenatedValueLine;
				JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, loc, "outputValue[" + outputValueIdx + "]=<" + outputValues[outputValueIdx] + ">");
				outputValueIdx++;
				if (!silentMode)
				{
					Console.WriteLine(concatenatedValueLine);
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, loc, "output = <" + concatenatedValueLine + ">");
				}
				concatenatedValueLine = null;
			}
			// Logs the collected lines up to the first null or empty slot.
			for (int j = 0; j < outputValues.Length && (outputValues[j] != null) && (outputValues[j] != ""); j++)
				JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, loc, "outputValue[" + j + "]=<" + outputValues[j] + ">");
			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, loc, "Exit");
			return outputValues;
		}
		//
		// for the caller specified list of properties and the input device reference, call ReadPropertyMultiple.
		//
		//
		public static string[] ReadPropertyMultiple(MSSOAPLib30.SoapClient30 soapClient,
			string siteDirectorComputerName,
			string username,
			string password,
			string devReference,
			string reference,
			string[] propertyList)
		{
			int result = 0;
			// Single-element lists: one object reference goes in, and one value array comes out.
			string[] referenceList = new string[1];
			string[] valueList = new string[1];
			Type type;
			bool connectionFailed = false;

			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ReadPropertyMultiple", "Entry");

			JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG, filename, "ReadPropertyMultiple", "input parm siteDirectorComputerName=<" + siteDirectorComputerName +
				">  username=<" + username + ">  password=<****>  devReference=<" + devReference + ">  reference=<" + reference + ">");
			for (int i = 0; i < propertyList.Length; i++)
			{

				JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG, filename, "ReadPropertyMultiple", "input parm propertyList[" + i + "] = <" + propertyList[i] + ">");
			}

			// devReference is always recomputed from the part of reference before the first '/',
			// so the value passed in is overwritten: "DEV1/A/B" sends "DEV1" as the device.
			devReference = reference.Split('/')[0];
			referenceList[0] = reference;
			//
			// Invoke the ReadPropertyMultiple method with reflection.
			//
			object[] args = new object[4];
			args[0] = devReference;
			args[1] = referenceList;
			args[2] = propertyList;
			// The value array returned in args[3] lines up by position with propertyList.
			args[3] = valueList;

			ParameterModifier pMod = new ParameterModifier(4);
			pMod[0] = true;
			pMod[1] = true;
			pMod[2] = true;
			pMod[3] = true;
			ParameterModifier[] args_mod = { pMod };

			JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "ReadPropertyMultiple", "Calling InvokeMember ReadPropertyMultiple with args[0]    = <" + args[0] + ">");
			for (int i = 0; i < referenceList.Length; i++)
			{

				JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "ReadPropertyMultiple", "Calling InvokeMember ReadPropertyMultiple with args[1][" + i + "] = <" + referenceList[i] + ">");
			}
			for (int i = 0; i < propertyList.Length; i++)
			{

				JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "ReadPropertyMultiple", "Calling InvokeMember ReadPropertyMultiple with args[2][" + i + "] = <" + propertyList[i] + ">");
			}

			for (int i = 0; i < JALBERIOUtils.GetwebServiceRetries(); i++)
			{
				try
				{
					connectionFailed = false;
					if (i > 0)
					{
						Thread.Sleep(JALBERIOUtils.GetwebServiceRetryInterval() * JALBERIOUtils.Sleep_1sec);
						JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ReadPropertyMultiple", "Retry <" + i + "> of <" + JALBERIOUtils.GetwebServiceRetries() + ">");
					}
					if (JALBERIOWebServices.soapClient == null)
					{
						// A lost session is rebuilt against this call's device reference.
						soapClient = SetupConnection(siteDirectorComputerName, username, password, devReference, "ReadPropertyMultiple", false);
						if (soapClient == null)
						{
							continue;
						}
					}
					type = soapClient.GetType();
					result = (int)type.InvokeMember("ReadPropertyMultiple",
									BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod,
									null,
									soapClient,
									args,
									args_mod,
									null,
									null);
					// The three joined strings below exist only for the debug log.
					string valueListConcatenation = null;
					valueList = (string[])args[3];
					if (valueList != null)
						for (int i1 = 0; i1 < valueList.Length; i1++)
							if (valueListConcatenation == null)
								valueListConcatenation = valueList[i1];
							else
								valueListConcatenation = valueListConcatenation + "," + valueList[i1];
					string referenceListConcatenation = null;
					for (int i1 = 0; i1 < referenceList.Length; i1++)
						if (referenceListConcatenation == null)
							referenceListConcatenation = referenceList[i1];
						else
							referenceListConcatenation = referenceListConcatenation + "," + referenceList[i1];
					string propertyListConcatenation = null;
					for (int i1 = 0; i1 < propertyList.Length; i1++)
						if (propertyListConcatenation == null)
							propertyListConcatenation = propertyList[i1];
						else
							propertyListConcatenation = propertyListConcatenation + "," + propertyList[i1];
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ReadPropertyMultiple", "JALBERIO API: ReadPropertyMultiple(devRef=<" + devReference + "> objs=<" + referenceListConcatenation + "> props=<" + propertyListConcatenation + ">) result=<" + result + ">  returned:<" + valueListConcatenation + ">");
				}
				catch (TargetInvocationException tie)
				{
					if (ErrorRequiresConnectionReset(tie.ToString()))
					{
						JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "ReadPropertyMultiple",
							"Login no longer exists, possibly due to a network problem, " +
							"or the Metasys device that the agent is communicating with was reset. The agent will re-establish the login session.");
						// Clearing the shared client makes the next attempt log in again.
						JALBERIOWebServices.soapClient = null;
					}
					else
						JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "ReadPropertyMultiple", "InvokeMember authentication failed with TargetInvocationException");
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ReadPropertyMultiple", "exception: " + tie);
					valueList = null;
					connectionFailed = true;
					continue;
				}
				catch (COMException coe)
				{
					JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "ReadPropertyMultiple", "InvokeMember authentication failed with COMException");
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ReadPropertyMultiple", "exception: " + coe);
					valueList = null;
					connectionFailed = true;
					continue;
				}
				catch (Exception e)
				{
					JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "ReadPropertyMultiple", "InvokeMember failed with " + e);
					valueList = null;
					connectionFailed = true;
					continue;
				}
				break;
			}
			if (!connectionFailed)
			{
				JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG, filename, "ReadPropertyMultiple", "result : <" + result + ">");
				// A nonzero code marks every discovery entry with this reference as invalid, and a
				// zero code marks them valid, so the flag tracks the latest read. Both scans stop
				// at the first blank entry.
				if (result != 0)
				{
					JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "ReadPropertyMultiple", "API call for object <" + reference + "> failed. Confirm that the object exists and the mapping file specifies a valid object reference, then restart the agent.");
					for (int i = 0; (i < JALBERIODiscovery.Device.Length) && (JALBERIODiscovery.Device != null) && (JALBERIODiscovery.Device[i] != null) && (JALBERIODiscovery.Device[i].reference != null) && (JALBERIODiscovery.Device[i].reference != ""); i++)
					{
						if (JALBERIODiscovery.Device[i].reference == reference)
						{
							JALBERIODiscovery.Device[i].metasysObjectValid = false;
							JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "ReadPropertyMultiple", "JALBERIODiscovery.Device[" + i + "].metasysObjectValid=<" + JALBERIODiscovery.Device[i].metasysObjectValid + ">");
						}
					}
				}
				else
					for (int i = 0; (i < JALBERIODiscovery.Device.Length) && (JALBERIODiscovery.Device != null) && (JALBERIODiscovery.Device[i] != null) && (JALBERIODiscovery.Device[i].reference != null) && (JALBERIODiscovery.Device[i].reference != ""); i++)
					{
						if (JALBERIODiscovery.Device[i].reference == reference)
							JALBERIODiscovery.Device[i].metasysObjectValid = true;
					}
				JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG, filename, "ReadPropertyMultiple", "arg[0] = <" + args[0] + ">");

				// A null value array is returned as null without the Name fallback.
				if (args[3] == null)
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ReadPropertyMultiple", "API returned a NULL value list");
				else
				{
					valueList = (string[])args[3];
					int k;
					// Finds this reference's discovery index k for the Name fallback; the scan
					// stops at a match or at the first blank entry.
					for (k = 0; (k < JALBERIODiscovery.Device.Length) && (JALBERIODiscovery.Device != null) && (JALBERIODiscovery.Device[k] != null) && (JALBERIODiscovery.Device[k].reference != null) && (JALBERIODiscovery.Device[k].reference != ""); k++)
					{
						if (JALBERIODiscovery.Device[k].reference == reference)
						{
							break;
						}
					}
					for (int i = 0; i < propertyList.Length; i++)
					{


						if (valueList == null)
						{
							JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG, filename, "ReadPropertyMultiple", "ValueList is NULL");
							break;
						}

						// A blank Name from the service is replaced with the name recorded for
						// this object in the discovery table.
						if (propertyList[i] == "Name")
							if (valueList[i] == null || valueList[i] == "")
							{
								JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG, filename, "ReadPropertyMultiple", "Name returned by API is blank, so get it from the Device[] where reference=<" + reference + ">");
								valueList[i] = JALBERIODiscovery.Device[k].metasysName;
								JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG, filename, "ReadPropertyMultiple", "Name set to JALBERIODiscovery.Device[" + k + "].metasysName=<" + JALBERIODiscovery.Device[k].metasysName + ">");
							}
						JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG, filename, "ReadPropertyMultiple", "returning propertyList[" + i + "] : <" + propertyList[i] + ">  ValueList[" + i + "] : <" + valueList[i] + ">");
					}
				}
			}
			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ReadPropertyMultiple", "Exit");
			return valueList;

		}
		/// <summary>
		/// Adjusts the Present Value and Units entries of a value list that lines up by position
		/// with propList. It acts only when Units, Present Value and Name were all read; i, x and y
		/// hold their positions. Fahrenheit becomes Celsius, so 68 gives (68 - 32) / 1.8 = 20. A
		/// Name starting with "PF_" with blank units is multiplied by 100 and given "%", so 0.85
		/// gives 85.
		/// </summary>
		private static string[] ConvertUnits(string[] propList, string[] ValueList)
		{
			int i;
			bool unitsCollected = false;
			int x;
			bool presentValueCollected = false;
			int y;
			bool nameCollected = false;

			double PV;
			double newPV;

			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ConvertUnits", "Entry");

			// A null list or a null first entry passes through untouched.
			if (ValueList == null || ValueList[0] == null)
			{
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ConvertUnits", "Exit w/o conversion. ValueList upon entry is null.");
				return ValueList;
			}
			// Units supplied?
			for (i = 0; i < propList.Length; i++)
			{

				// Each search loop leaves its index at the property's position, and that position
				// is then used directly into ValueList.
				if (propList[i] == "Units")
				{
					unitsCollected = true;
					break;
				}
			}

			if (!unitsCollected)
			{
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ConvertUnits", "Exit w/o conversion. Units property not collected.");
				return ValueList;
			}

			// Present Value supplied?
			for (x = 0; x < propList.Length; x++)
			{

				if (propList[x] == "Present Value")
				{
					presentValueCollected = true;
					break;
				}
			}

			if (!presentValueCollected)
			{
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ConvertUnits", "Exit w/o conversion. Present Value property not collected.");
				return ValueList;
			}

			// Name supplied?
			for (y = 0; y < propList.Length; y++)
			{

				if (propList[y] == "Name")
				{
					nameCollected = true;
					break;
				}
			}

			if (!nameCollected)
			{
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ConvertUnits", "Exit w/o conversion. Name property not collected.");
				return ValueList;
			}

			JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "ConvertUnits", "Collected Name=<" + ValueList[y] + ">");
			JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "ConvertUnits", "Collected Units=<" + ValueList[i] + ">");
			JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "ConvertUnits", "Collected Present Value=<" + ValueList[x] + ">");

			//Convert f to c
			if (ValueList[i] == JALBERIOUtils.GetMetasysFahrenheitUnit() && ValueList[x] != "")
			{
				PV = Convert.ToDouble(ValueList[x]);
				PV = (PV - 32) / 1.8;
				JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "ConvertUnits", "Converted <" + ValueList[x] + "> deg F to <" + PV + "> deg C");
				// The array is changed in place. The units are rewritten to the Celsius text so
				// that the value and unit stay consistent.
				ValueList[x] = Convert.ToString(PV);
				ValueList[i] = JALBERIOUtils.GetMetasysCelsiusUnit();
			}

			//Convert PF to percent
			if (ValueList[y].IndexOf("PF_") == 0 && ValueList[i] == "" && ValueList[x] != "")
			{
				// Runs after the temperature step. The name test uses IndexOf == 0, so "PF_" must
				// be at the very start of the name.
				newPV = Convert.ToDouble(ValueList[x]);
				newPV = newPV * 100;
				JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "ConvertUnits", "Converted <" + ValueList[x] + "> % to <" + newPV + "> %");
				ValueList[x] = Convert.ToString(newPV);
				ValueList[i] = "%";
			}

			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ConvertUnits", "Exit");

			return ValueList;

		}
		/// <summary>
		/// Multiplies an analog object's Present Value by ten and rounds it to an integer string,
		/// so "21.37" becomes "214". Only AV, AI and AO types at Device[deviceIndex] are converted,
		/// and only when Present Value is in propList; its position j indexes ValueList.
		/// </summary>
		private static string[] ConvertScale(int deviceIndex, string[] propList, string[] ValueList)
		{
			int j;
			bool pvCollected = false;

			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ConvertScale", "Entry");

			// A null list or a null first entry passes through untouched.
			if (ValueList == null || ValueList[0] == null)
			{
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ConvertScale", "Exit w/o conversion. ValueList upon entry is null.");
				return ValueList;
			}

			JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "ConvertScale", "JALBERIODiscovery.Device[" + deviceIndex + "].metasysObjectType=<" + JALBERIODiscovery.Device[deviceIndex].metasysObjectType + ">");
			if (JALBERIODiscovery.Device[deviceIndex] == null)
			{
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ConvertScale", "Exit w/o conversion. JALBERIODiscovery.Device[" + deviceIndex + "] = NULL");
				return ValueList;
			}
			else
				if ((JALBERIODiscovery.Device[deviceIndex].metasysObjectType != "AV") &&
					(JALBERIODiscovery.Device[deviceIndex].metasysObjectType != "AI") &&
					(JALBERIODiscovery.Device[deviceIndex].metasysObjectType != "AO"))
			{
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ConvertScale", "Exit w/o conversion. Object Type not Analog.");
				return ValueList;
			}

			// Present Value supplied?
			for (j = 0; j < propList.Length; j++)
			{

				if (propList[j] == "Present Value")
				{
					pvCollected = true;
					break;
				}
			}

			if (!pvCollected)
			{
				JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ConvertScale", "Exit w/o conversion. Present Value property not collected.");
				return ValueList;
			}
			JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "ConvertScale", "Collected Present Value=<" + ValueList[j] + ">");

			// convert any PV value and return results.

			try
			{
				decimal presentValue = 0;
				int convPV = 0;

				// A null value is normalised to an empty string instead of being parsed.
				if (ValueList[j] == null || ValueList[j] == "")
				{
					ValueList[j] = "";
				}
				else
				{
					presentValue = Convert.ToDecimal(ValueList[j]);
					// Math.Round on a decimal rounds halves to even, so "2.25" becomes 22.5 and
					// then 22, while "2.35" becomes 23.5 and then 24.
					convPV = (int)Math.Round(presentValue * 10, 0);
					ValueList[j] = Convert.ToString(convPV);
				}

				JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "ConvertScale", "Conversion successful: ValueList[" + j + "]=<" + ValueList[j] + ">");
			}
			catch (Exception e)
			{
				// A parse failure is logged and leaves the entry as it was; the list is still
				// returned.
				JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "ConvertScale", "Convert.ToDecimal(ValueList[" + j + "]=<" + ValueList[j] + ">) returned exception:" + e);
			}

			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ConvertScale", "Exit");

			return ValueList;
		}

		///
		/// <summary>
		///                                                                
		/// Log into the site director. 
		/// Create the soap client with all the WSDL                         
		/// </summary>		                                              
		public static MSSOAPLib30.SoapClient30 SetupConnection(string siteDirectorComputerName, string username, string password, string reference, string JALBERIOCallType, bool initialization_only)
		{
			string siteTime;
			object retStatus = null;
			int result;
			bool existingConnectionUsable = false;

			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "SetupConnection", "Entry w/ reference = <" + reference + ">  JALBERIOCallType = <" + JALBERIOCallType + "> initialization only = " + initialization_only);
			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "SetupConnection", "Entry w/ siteDirectorComputerName = <" + siteDirectorComputerName + ">  username = <" + username + ">  password = ****");

			// Three paths. With a shared client and initialization_only set, only
			// InitMethodAuthentication runs for JALBERIOCallType and reference. With a shared
			// client otherwise, the first call probes it with GetDeviceList and reuses it if that
			// returns entries. With no shared client, or after a failed probe, a new security
			// object logs in and a new client is built.
			if (soapClient != null)
				if (initialization_only)
				{
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "SetupConnection", "doing InitMethodAuthentication only");

					siteTime = getCurrentSiteTime(siteDirectorComputerName);
					// Prepares authentication again for this call type and reference on the
					// existing session without checking that the session still works.
					result = jalberioSecurity.InitMethodAuthentication(siteTime, JALBERIOCallType, reference, ref retStatus);
					existingConnectionUsable = true;
				}
				else
				{
					JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "SetupConnection", "found a pre-existing connection. Will use listdev to determine if it's alive");
					siteTime = getCurrentSiteTime(siteDirectorComputerName);
					//
					// try a getDeviceList and see what happens. If it returns null, we've lost the connection
					// (ir-reparably) and we need to fall thru to create a new connection
					string probedRef = null;
					if (reference != null)
					{
						// The probe targets only the device part of the reference, so "DEV1/A"
						// probes "DEV1".
						probedRef = reference.Split('/')[0];
					}
					if (probeConnection)
					{
						JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "SetupConnection", "JALBERIO API: Calling jalberioSecurity.InitMethodAuthentication siteTime=<" + siteTime + "> , method=GetDeviceList ,  ref=<" + probedRef + ">");

						// Authentication is first prepared for the probe call itself. After a
						// successful probe it is prepared again for the caller's method.
						result = jalberioSecurity.InitMethodAuthentication(siteTime, "GetDeviceList", probedRef, ref retStatus);

						JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "SetupConnection", "JALBERIO API: jalberioSecurity.InitMethodAuthentication returned rc=<" + result + ">  retStatus=<" + retStatus + ">");

						// getDeviceList goes straight to the invocation while the static client is
						// set. If a session-loss error clears it, getDeviceList's next attempt
						// calls back into SetupConnection to log in again.
						string[] deviceList = getDeviceList(soapClient, siteDirectorComputerName, username, password, probedRef);
						if (deviceList != null)
						{
							JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "SetupConnection", "prior connection is valid, so using existing connection");
							siteTime = getCurrentSiteTime(siteDirectorComputerName);
							JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "SetupConnection", "JALBERIO API: Calling jalberioSecurity.InitMethodAuthentication siteTime=<" + siteTime + "> , method=<" + JALBERIOCallType + "> ,  ref=<" + reference + ">");
							result = jalberioSecurity.InitMethodAuthentication(siteTime, JALBERIOCallType, reference, ref retStatus);
							JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "SetupConnection", "JALBERIO API: jalberioSecurity.InitMethodAuthentication returned rc=<" + result + ">  retStatus=<" + retStatus + ">");
							existingConnectionUsable = true;
						}
						else
						{
							JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "SetupConnection", "prior connection is no longer valid. Will start a new connection");
							existingConnectionUsable = false;
						}
						// Cleared after the first probe whatever its result, so a session is
						// probed at most once per process.
						probeConnection = false;
					}
					else
					{
						JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "SetupConnection", "JALBERIO API: Calling jalberioSecurity.InitMethodAuthentication siteTime=<" + siteTime + "> , method=<" + JALBERIOCallType + "> ,  ref=<" + reference + ">");
						// After the one probe, an existing session is reused unchecked. A lost
						// session is then detected only when a later call fails with a
						// session-loss error.
						result = jalberioSecurity.InitMethodAuthentication(siteTime, JALBERIOCallType, reference, ref retStatus);
						JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "SetupConnection", "JALBERIO API: jalberioSecurity.InitMethodAuthentication returned rc=<" + result + ">  retStatus=<" + retStatus + ">");
						existingConnectionUsable = true;
					}
				}
			else
			{
				JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "SetupConnection", "did not find any pre-existing connection for reference (" + reference + "). Will start a new connection");
				existingConnectionUsable = false;
			}

			if (!existingConnectionUsable)
			{
				// Create JALBERIO objects that will be used with the MSSoap Toolkit.
				//
				// jalberioSecurity is a global with lifespan of this agent.
				// 
				int rc = 0;
				try
				{
					// A new security object replaces any earlier one; failure to create it ends
					// the process with exit code 0.
					JALBERIOWebServices.jalberioSecurity = new MetasysMSSDA.MSSDAAPIClass();
				}
				catch (COMException ce)
				{
					JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "SetupConnection", "Cannot access one or more DLLs. Confirm that the Metasys DLLs are located in the directory specified during agent configuration.");
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "SetupConnection", "new  MSSDAAPI() failed with " + ce);
					JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "SetupConnection", "Terminating provider.");
					Environment.Exit(0);
				}
				catch (Exception e)
				{
					JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "SetupConnection", "new  MSSDAAPI() failed with " + e);
					JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "SetupConnection", "Terminating provider.");
					Environment.Exit(0);
				}

				try
				{
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "SetupConnection", "JALBERIO API: Calling jalberioSecurity.LoginUser siteDirectorComputerName=<" + siteDirectorComputerName + "> , username=<" + username + "> ,  password=<****>");
					// Logs in with the given credentials. A zero rc is the only success value;
					// anything else goes to the check below.
					rc = jalberioSecurity.LoginUser(siteDirectorComputerName, username, password, ref retStatus);
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "SetupConnection", "JALBERIO API: jalberioSecurity.LoginUser returned result=<" + rc + ">  retStatus=<" + retStatus + ">");
				}
				catch (Exception e)
				{
					JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "SetupConnection", "Metasys login failed. Possible causes are network issues or invalid credentials. " +
					"Please check the network connection between the Agent machine and Metasys Server. Also verify the agent configuration " +
					"contains the correct Metasys IP Address/hostname, Metasys User Name, and Metasys Password. " +
					"After correcting the problem, restart the agent.");
					JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "SetupConnection", "jalberioSecurity.LoginUser failed with " + e);
					// A thrown login is turned into rc -1, with the exception message as status,
					// so both kinds of failure go through the check below.
					rc = -1;
					retStatus = e.Message;
				}


				// at startup, it's better to just die and give the user and automatic indication that something is
				// wrong, then fumble around with retries and timeouts.
				if (rc != 0)
				{
					JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "SetupConnection", "Metasys login failed. Possible causes are network issues or invalid credentials. " +
						"Please check the network connection between the Agent machine and Metasys Server. Also verify the agent configuration " +
						"contains the correct Metasys IP Address/hostname, Metasys User Name, and Metasys Password. " +
						"After correcting the problem, restart the agent.");
					JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "SetupConnection", "jalberioSecurity.LoginUser: Unexpected error: " + retStatus);
					// A session-loss status returns null so that the caller's retry loop can try
					// again; any other login failure ends the process.
					if (ErrorRequiresConnectionReset(retStatus.ToString()))
					{
						JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "SetupConnection", "Exit w/ null");
						return null;
					}
					JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "SetupConnection", "Terminating provider.");
					Environment.Exit(0);
				}

				try
				{
					// Replaces the shared client; any old client is no longer referenced from
					// here.
					JALBERIOWebServices.soapClient = new MSSOAPLib30.SoapClient30Class();
				}
				catch (COMException ce)
				{
					JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "SetupConnection", "Cannot access one or more DLLs. Confirm that the Metasys DLLs are located in the directory specified during agent configuration.");
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "SetupConnection", "new  SoapClient30() failed with " + ce);
					JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "SetupConnection", "Terminating provider.");
					Environment.Exit(0);

				}
				catch (Exception e)
				{
					JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "SetupConnection", "new  SoapClient30() failed with " + e);
					JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "SetupConnection", "Terminating provider.");
					Environment.Exit(0);
				}

				string wsdlUrl = "http://" + siteDirectorComputerName + "/MetasysIII/WS/BasicServices.asmx?WSDL";
				try
				{
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "SetupConnection", "JALBERIO API: Calling soapClient.MSSoapInit wsdlURL=<" + wsdlUrl + ">");
					// Binds to the basic-services WSDL over plain http on the site director. The
					// security object's header handler is attached next.
					soapClient.MSSoapInit(wsdlUrl, // Name of the file containing the WSDL or the URL to the WSDL listing.
						"BasicServices", // The ServiceName from the WSDL
						"BasicServicesSoap", // The ProtocolName
						"");
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "SetupConnection", "JALBERIO API: Calling soapClient.MSSoapInit completed");

					// Assigns the header handler to the created SoapClient.
					// (In the MS SOAP Toolkit soap messages have to have a header.)
					soapClient.HeaderHandler = JALBERIOWebServices.jalberioSecurity.headerHandler;
				}
				catch (Exception e)
				{
					JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "SetupConnection", "soapClient.MSSoapInit failed with " + e);
					JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "SetupConnection", "Terminating provider.");
					Environment.Exit(0);
				}

				siteTime = getCurrentSiteTime(siteDirectorComputerName);
				// A fresh session authenticates with the server's time. When that time is
				// unavailable, a fixed timestamp string is used instead of an empty one.
				if (siteTime.Equals(""))
				{
					JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "SetupConnection", "siteTime is blank");
					siteTime = "2008-11-18T18:51:00Z";
				}

				try
				{
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "SetupConnection", "JALBERIO API: Calling jalberioSecurity.InitMethodAuthentication siteTime=<" + siteTime + "> , method=<" + JALBERIOCallType + "> ,  ref=<" + reference + ">");
					// Prepares authentication for the caller's method and reference on the new
					// session; a throw here ends the process.
					result = JALBERIOWebServices.jalberioSecurity.InitMethodAuthentication(siteTime, JALBERIOCallType, reference, ref retStatus);
					JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "SetupConnection", "JALBERIO API: jalberioSecurity.InitMethodAuthentication returned rc=<" + result + ">  retStatus=<" + retStatus + ">");
					JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "SetupConnection", "JALBERIO API: jalberioSecurity.InitMethodAuthentication(" + JALBERIOCallType + ") completed, siteTime = <" + siteTime + "> rc = <" + result + "> retStatus = <" + retStatus.ToString() + ">");
				}
				catch (Exception e)
				{
					JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "SetupConnection", "jalberioSecurity.InitMethodAuthentication failed with " + e);
					JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "SetupConnection", "Terminating provider.");
					Environment.Exit(0);
				}
			}
			JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "SetupConnection", "Exit w/ existingConnectionUsable = " + existingConnectionUsable);
			// Returns the shared client whichever path ran, or null only from the session-loss
			// login branch above.
			return soapClient;
		}

		/// <summary>
		/// Classifies an error or status text as session loss by case-sensitive substring match on
		/// four messages: invalid session token, connection time-out, authentication failure, and
		/// login-client initialisation failure. On true, the call methods clear the shared client
		/// so their next attempt logs in again, while SetupConnection returns null.
		/// </summary>
		static bool ErrorRequiresConnectionReset(string errmsg)
		{
			if (errmsg.IndexOf("Invalid session token") != -1 ||
				errmsg.IndexOf("Connector:Connection time out") != -1 ||
				errmsg.IndexOf("Authentication failed") != -1 ||
                errmsg.IndexOf("unable to initialize the Login SOAP Client") != -1)

                return true;
			else
				return false;
		}

		
	}
}
