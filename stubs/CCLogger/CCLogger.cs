// Stand-in for IBM's CCG logger (CCLogger), which is not on this machine.
// It holds named objects (loggers, file handlers) with properties. The property file given to the
// constructor sets them, one "<object name>.<property>=<value>" a line. A logger writes each message
// to the "fileName" of its file handler, if the message's level reaches the logger's "level"
// (DEBUG_MAX 1000 ... ERROR 6000; FATAL and plain text are always written). When a file would grow
// past "maxFileBytes" it is moved to <file>.1 (and .1 to .2 and so on, keeping "maxFiles" files).
using System;
using System.Collections.Generic;
using System.IO;

public class CCLogger
{
    static readonly string[] levelNames = { "DEBUG_MAX", "DEBUG_MID", "DEBUG_MIN", "INFO", "WARN", "ERROR", "FATAL" };
    static readonly Dictionary<string, string> fileProperties = new Dictionary<string, string>();
    static readonly List<string> objectKeys = new List<string>();
    static readonly List<Dictionary<string, string>> objects = new List<Dictionary<string, string>>();

    public IntPtr Logger { get; private set; }
    public IntPtr FileHandler { get; private set; }
    public string Catalog { get; private set; }

    public CCLogger(string name, string propertyFile, string catalog)
    {
        if (File.Exists(propertyFile))
            foreach (string line in File.ReadAllLines(propertyFile))
            {
                int equals = line.IndexOf('=');
                if (equals > 0 && !line.StartsWith("#"))
                    fileProperties[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        Logger = CCgGetObject(name, "ccg_logger");
        Catalog = catalog;
    }

    public void SetFileHandler(string name)
    {
        FileHandler = CCgGetObject(name, "ccg_filehandler");
        objects[(int)Logger - 1]["fileHandler"] = FileHandler.ToString();
    }

    public static IntPtr CCgGetObject(string name, string className)
    {
        lock (objects)
        {
            int index = objectKeys.IndexOf(className + ":" + name);
            if (index == -1)
            {
                Dictionary<string, string> properties = new Dictionary<string, string>();
                foreach (KeyValuePair<string, string> p in fileProperties)
                    if (p.Key.StartsWith(name + "."))
                        properties[p.Key.Substring(name.Length + 1)] = p.Value;
                objectKeys.Add(className + ":" + name);
                objects.Add(properties);
                index = objects.Count - 1;
            }
            return (IntPtr)(index + 1);
        }
    }

    public static void CCgSetObjProp(IntPtr obj, string property, string value)
    {
        lock (objects)
            objects[(int)obj - 1][property] = value;
    }

    public static int CCgIsLoggable(IntPtr logger, int level)
    {
        string levelName;
        lock (objects)
            objects[(int)logger - 1].TryGetValue("level", out levelName);
        int threshold = (Array.IndexOf(levelNames, levelName ?? "INFO") + 1) * 1000;
        return level >= threshold ? 1 : 0;
    }

    public static void CCgLogText(IntPtr logger, string msg) { Write(logger, int.MaxValue, msg); }
    public static void CCgLogDebugMax(IntPtr logger, string file, string method, int line, string msg) { Write(logger, 1000, "DEBUG_MAX " + file + " " + method + ": " + msg); }
    public static void CCgLogDebugMid(IntPtr logger, string file, string method, int line, string msg) { Write(logger, 2000, "DEBUG_MID " + file + " " + method + ": " + msg); }
    public static void CCgLogDebugMin(IntPtr logger, string file, string method, int line, string msg) { Write(logger, 3000, "DEBUG_MIN " + file + " " + method + ": " + msg); }
    public static void CCgLogInfo(IntPtr logger, string catalog, int msgId, int code, string msg) { Write(logger, 4000, msg); }
    public static void CCgLogWarn(IntPtr logger, string catalog, int msgId, int code, string msg) { Write(logger, 5000, msg); }
    public static void CCgLogError(IntPtr logger, string catalog, int msgId, int code, string msg) { Write(logger, 6000, msg); }
    public static void CCgLogFatal(IntPtr logger, string catalog, int msgId, int code, string msg) { Write(logger, 7000, msg); }

    static void Write(IntPtr logger, int level, string msg)
    {
        if (CCgIsLoggable(logger, level) == 0)
            return;
        lock (objects)
        {
            string handler, fileName, maxBytes, maxFiles;
            if (!objects[(int)logger - 1].TryGetValue("fileHandler", out handler))
                return;
            Dictionary<string, string> properties = objects[int.Parse(handler) - 1];
            if (!properties.TryGetValue("fileName", out fileName))
                return;
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + msg + Environment.NewLine;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
            if (properties.TryGetValue("maxFileBytes", out maxBytes) && File.Exists(fileName)
                && new FileInfo(fileName).Length + line.Length > long.Parse(maxBytes))
            {
                int keep = properties.TryGetValue("maxFiles", out maxFiles) ? int.Parse(maxFiles) : 1;
                for (int i = keep - 1; i > 1; i--)
                    if (File.Exists(fileName + "." + (i - 1)))
                        File.Move(fileName + "." + (i - 1), fileName + "." + i, true);
                if (keep > 1)
                    File.Move(fileName, fileName + "." + 1, true);
                else
                    File.Delete(fileName);
            }
            File.AppendAllText(fileName, line);
        }
    }
}
