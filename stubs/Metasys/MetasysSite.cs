// Stand-in for the Metasys site director that the SOAP toolkit and JCI's secure data access reach;
// no Metasys server is on this machine. It answers from a plain-text site file named by the
// environment variable KE6_SITE_FILE (default: metasys_site.txt in the working directory):
//   user=<user name>
//   password=<password>
//   <reference>|<Object Type>|<Name>|<Description>|<Units>|<Present Value>|<commands, comma separated>
// Lines starting with # are comments. An object's parent is its reference less the last ".part"
// (or, for "device/folder", the device). Writes and commands change the objects for this process only.
using System;
using System.Collections.Generic;
using System.IO;

static class MetasysSite
{
    public static readonly string[] Properties = { "Object Type", "Name", "Description", "Units", "Present Value" };
    public const string ObjectDoesNotExist = "Object does not exist";

    static readonly Dictionary<string, string> settings = new Dictionary<string, string>();
    static readonly List<string> references = new List<string>();
    static readonly Dictionary<string, string[]> objects = new Dictionary<string, string[]>();
    static readonly List<string> sessions = new List<string>();

    static MetasysSite()
    {
        string siteFile = Environment.GetEnvironmentVariable("KE6_SITE_FILE") ?? "metasys_site.txt";
        if (!File.Exists(siteFile))
        {
            Console.Error.WriteLine("Metasys site file <" + siteFile + "> not found");
            return;
        }
        foreach (string line in File.ReadAllLines(siteFile))
        {
            if (line.Trim().Length == 0 || line.StartsWith("#"))
                continue;
            string[] fields = line.Split('|');
            if (fields.Length == 1)
                settings[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
            else
            {
                Array.Resize(ref fields, 7);
                references.Add(fields[0]);
                objects[fields[0]] = fields;
            }
        }
    }

    public static string Login(string user, string password)
    {
        string siteUser, sitePassword;
        if (!settings.TryGetValue("user", out siteUser) || !settings.TryGetValue("password", out sitePassword)
            || user != siteUser || password != sitePassword)
            return null;
        lock (sessions)
        {
            sessions.Add(Guid.NewGuid().ToString());
            return sessions[sessions.Count - 1];
        }
    }

    public static bool SignedIn(object headerHandler)
    {
        lock (sessions)
            return headerHandler is string && sessions.Contains((string)headerHandler);
    }

    public static string[] Find(string reference)
    {
        string[] fields;
        return reference != null && objects.TryGetValue(reference, out fields) ? fields : null;
    }

    public static string Parent(string reference)
    {
        int slash = reference.IndexOf('/');
        int dot = reference.LastIndexOf('.');
        if (slash == -1)
            return null;
        return reference.Substring(0, dot > slash ? dot : slash);
    }

    public static List<string> Children(string reference)
    {
        return references.FindAll(r => Parent(r) == reference);
    }

    // 0 and the value, or non-zero and the reason it could not be read
    public static int Read(string reference, string property, out string value)
    {
        string[] fields = Find(reference);
        int index = Array.IndexOf(Properties, property);
        if (fields == null)
            value = ObjectDoesNotExist;
        else if (index == -1)
            value = "Unknown property";
        else
            value = fields[index + 1] ?? "";
        return fields == null || index == -1 ? 1 : 0;
    }

    public static int Write(string reference, string property, string value)
    {
        string current;
        if (Read(reference, property, out current) != 0)
            return 1;
        Find(reference)[Array.IndexOf(Properties, property) + 1] = value;
        return 0;
    }
}
