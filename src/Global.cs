//
// 	  @PURPOSE
//      Constants shared by the provider source files: array sizes, the markers of settings that were
//      not set, and the logging levels used by the callers of JALBERIOLogger.LogEntry
//


namespace TaldeLio
{
	// logging levels understood by JALBERIOLogger.LogEntry
	public enum JALBERIOAgentLoggingLevel
	{
		DEBUG_MAX = 1000,
		DEBUG_MED = 2000,
		DEBUG_MIN = 3000,
		INFO      = 4000,
		WARN      = 5000,
		ERROR     = 6000,
		FATAL     = 7000,
		DEFAULT   = 9999
	}

	// message catalog ids (jciagentLog.cat)
	public enum ECAT
	{
		CAT_MSG_000001,
		CAT_MSG_000001_CODE
	}

	public class Global
	{
		public const int    MAX_STRING_PROPS       = 100;
		public const int    MAX_ALPHA_ATTRIBUTES   = 50;

		// values of the user-configurable variables before the environment file is read
		public const char   HARDCODED_INIT_CHAR    = '\0';
		public const string HARDCODED_INIT_STRING  = "none";
		public const int    HARDCODED_INIT_INT     = -1;
		public const char   DEFAULT_SEPARATOR_CHAR = ';';

		public const int    XTREMELY_LOW_DEBUG     = (int)JALBERIOAgentLoggingLevel.DEBUG_MIN;
		public const int    LOW_LOW_DEBUG          = (int)JALBERIOAgentLoggingLevel.DEBUG_MED;
		public const int    LOW_DEBUG              = (int)JALBERIOAgentLoggingLevel.DEBUG_MAX;
		public const int    MEDIUM_HIGH_DEBUG      = (int)JALBERIOAgentLoggingLevel.DEBUG_MIN;
		public const int    LOW_ERROR              = (int)JALBERIOAgentLoggingLevel.WARN;
		public const int    NORMAL_ERROR           = (int)JALBERIOAgentLoggingLevel.ERROR;
	}

	public class LOG_STATE
	{
		public const int ENTRY     = (int)JALBERIOAgentLoggingLevel.DEBUG_MIN;
		public const int EXIT      = (int)JALBERIOAgentLoggingLevel.DEBUG_MIN;
		public const int DEBUG     = (int)JALBERIOAgentLoggingLevel.DEBUG_MED;
		public const int FULLDEBUG = (int)JALBERIOAgentLoggingLevel.DEBUG_MAX;
		public const int TIMING    = (int)JALBERIOAgentLoggingLevel.INFO;
		public const int ERROR     = (int)JALBERIOAgentLoggingLevel.ERROR;
	}
}
