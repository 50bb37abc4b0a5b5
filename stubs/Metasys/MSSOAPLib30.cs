// Stand-in for the Microsoft SOAP Toolkit 3.0 (MSSOAPLib30) as the provider uses it against the
// Metasys web services: the methods of BasicServices and TimeService, answered by the Metasys site
// director stand-in (MetasysSite). A call other than GetCurrentTime fails with "Invalid session token"
// unless the header handler carries a signed-in session (MetasysSystemSecureDataAccess.MSSDAAPI),
// and a call fails unless MSSoapInit named the service that offers it.
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace MSSOAPLib30
{
    public interface SoapClient30
    {
        void MSSoapInit(string bstrWSDLFile, string bstrServiceName, string bstrPort, string bstrWSMLFile);
        object HeaderHandler { get; set; }
    }

    public class SoapClient30Class : SoapClient30
    {
        string service;

        public object HeaderHandler { get; set; }

        /// <summary>
        /// Only the service name is kept, and the WSDL file, port and WSML file arguments are
        /// ignored, unlike the SOAP Toolkit's MSSoapInit, which loads and parses the WSDL and fails
        /// when it cannot.
        /// </summary>
        public void MSSoapInit(string bstrWSDLFile, string bstrServiceName, string bstrPort, string bstrWSMLFile)
        {
            service = bstrServiceName;
        }

        void CheckService(string serviceName)
        {
            if (service != serviceName)
                throw new COMException("The method is not a method of the service <" + service + ">");
        }

        void CheckSession()
        {
            CheckService("BasicServices");
            if (!MetasysSite.SignedIn(HeaderHandler))
                throw new COMException("Invalid session token");
        }

        // the object's fields, or null with the list answered by the reason
        string[] Existing(string reference, ref string[] list)
        {
            CheckSession();
            string[] fields = MetasysSite.Find(reference);
            if (fields == null)
                list = new string[] { MetasysSite.ObjectDoesNotExist };
            return fields;
        }

        public MSXML2.IXMLDOMNodeList GetCurrentTime()
        {
            CheckService("TimeService");
            System.DateTime now = System.DateTime.Now;
            return new MSXML2.NodeList(now.ToString("s"), now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"));
        }

        public int GetDeviceList(string reference, ref string[] deviceList)
        {
            CheckSession();
            List<string> devices = new List<string>();
            foreach (string device in MetasysSite.Children(null))
            {
                string[] fields = MetasysSite.Find(device);
                if (string.IsNullOrEmpty(reference) || reference.Split('/')[0] == device)
                    devices.Add(device + "," + fields[1].ToLower() + "," + fields[2]);
            }
            deviceList = devices.Count == 0 ? null : devices.ToArray();
            return 0;
        }

        public int GetObjectList(string reference, ref string[] objectList)
        {
            if (Existing(reference, ref objectList) == null)
                return 1;
            List<string> children = MetasysSite.Children(reference);
            objectList = children.Count == 0 ? null : children.ConvertAll(c => c + "," + MetasysSite.Find(c)[2]).ToArray();
            return 0;
        }

        public int GetCommandList(string reference, ref string[] commandList)
        {
            string[] fields = Existing(reference, ref commandList);
            if (fields == null)
                return 1;
            commandList = string.IsNullOrEmpty(fields[6]) ? null : fields[6].Split(',');
            return 0;
        }

        public int GetPropertyList(string reference, ref string[] propertyList)
        {
            string[] fields = Existing(reference, ref propertyList);
            if (fields == null)
                return 1;
            List<string> properties = new List<string>();
            for (int i = 0; i < MetasysSite.Properties.Length; i++)
                if (!string.IsNullOrEmpty(fields[i + 1]))
                    properties.Add(MetasysSite.Properties[i]);
            propertyList = properties.ToArray();
            return 0;
        }

        public int ReadProperty(string reference, string property, ref string stringValue, ref float rawValue, ref string reliability, ref string priority)
        {
            CheckSession();
            int result = MetasysSite.Read(reference, property, out stringValue);
            float.TryParse(stringValue, NumberStyles.Float, CultureInfo.InvariantCulture, out rawValue);
            return result;
        }

        public int ReadPropertyMultiple(string device, string[] references, string[] properties, ref string[] values)
        {
            CheckSession();
            int result = 0;
            values = new string[references.Length * properties.Length];
            for (int r = 0; r < references.Length; r++)
                for (int p = 0; p < properties.Length; p++)
                    result |= MetasysSite.Read(references[r], properties[p], out values[r * properties.Length + p]);
            return result;
        }

        public int WriteProperty(string reference, string property, string value, ref string priority, ref string status)
        {
            CheckSession();
            int result = MetasysSite.Write(reference, property, value);
            if (result != 0)
                MetasysSite.Read(reference, property, out status);
            return result;
        }

        public int SendCommand(string reference, string command, string[] parameters, ref string priority, ref string status, ref string[] returnParams)
        {
            CheckSession();
            string[] fields = MetasysSite.Find(reference);
            if (fields == null || System.Array.IndexOf((fields[6] ?? "").Split(','), command) == -1)
            {
                status = fields == null ? MetasysSite.ObjectDoesNotExist : "Command not supported";
                return 1;
            }
            if (parameters != null && parameters.Length > 0 && parameters[0] != null)
                MetasysSite.Write(reference, "Present Value", parameters[0]);
            return 0;
        }
    }
}
