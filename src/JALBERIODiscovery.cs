/*
 * Reads device, unit, object-type and subnode definitions from XML files into static tables, then
 * turns a list of discovered objects into the shared Device and Subnode arrays that the rest of
 * the agent reads. The object list comes from one of two places. DiscoverMetasys queries devices
 * through JALBERIOWebServices and also records folders in JALBERIOUtils.metasysFolders.
 * DiscoverMetasysUsingFile validates the entries of a mapping file. Both save their rows to a
 * discovery text file that a later "use existing" run can reuse. CreateMasterDeviceReference needs
 * ReadDeviceXMLFile to have filled SubnodeMetadata and UnitMetadata first; it then adds derived
 * entries, applies the mapping file through ProcessMappingFile and writes the device XML through
 * CreateDeviceXML. Every table is a fixed-size static array filled from index 0, and the first
 * null slot marks its end.
 */
using System;
using System.IO;
using System.Xml;
using System.Text.RegularExpressions;
using MSSOAPLib30;

namespace TaldeLio
{                  

/// <summary>
/// All members are static, so the tables keep their contents between calls within the process.
/// Loops over them stop at the first null slot rather than at a stored count.
/// </summary>
public class JALBERIODiscovery
{

    /// <summary>
    /// Passed as the source tag on every log entry written from this class.
    /// </summary>
    public const string filename = "JALBERIODiscovery.cs";

    /// <summary>
    /// One entry per device_desc element, in the order the elements are read across all matched
    /// files. A field initializer may use a const declared further down the class.
    /// </summary>
    public static DeviceMeta[] DeviceMetadata = new DeviceMeta[MAX_DEVICE_DEFINITIONS];
    /// <summary>
    /// One entry per unit_desc element. Its per-property deriveFrom arrays decide which derived
    /// Device entries CreateMasterDeviceReference adds for a subnode whose type equals unitName.
    /// </summary>
    public static UnitMeta[] UnitMetadata = new UnitMeta[MAX_UNIT_DEFINITIONS];
    /// <summary>
    /// Subnode name patterns, tested in array order against each native device. The first pattern
    /// that matches decides the type and code of the subnode created for that device's folder.
    /// </summary>
    public static SubnodeMeta[] SubnodeMetadata = new SubnodeMeta[MAX_SUBNODE_DEFINITIONS];
    /// <summary>
    /// Name/objcode pairs read from objtype elements, indexed from 0 within the device_type
    /// section.
    /// </summary>
    public static DeviceTypeMeta[] DeviceTypeMetadata = new DeviceTypeMeta[MAX_DEVICE_TYPES];
    /// <summary>
    /// Master object list. Native entries come first, one per input row of
    /// CreateMasterDeviceReference, and derived entries are appended after them. CreateDeviceXML
    /// writes each entry together with its array position.
    /// </summary>
    public static DeviceType[] Device                 = new DeviceType  [JALBERIOWebServices.MAX_METASYS_DEVICES];
    /// <summary>
    /// Distinct subnode entries keyed by name. CreateMasterDeviceReference adds a name only if no
    /// existing slot already holds it, and CollectDiscoveryAttributeGroup reads the array back by
    /// attrgrp.
    /// </summary>
    public static SubnodeType[] Subnode               = new SubnodeType [MAX_SUBNODES];
    /// <summary>
    /// Holds the client returned by the most recent SetupConnection call. Each web-service step
    /// here opens a new connection and replaces this value.
    /// </summary>
    private static SoapClient30 soapClient            = null;


    // product-specific definitions
    public const int MAX_DEVICE_DEFINITIONS  = 500;
    /// <summary>
    /// Sizes each DeviceMeta's four parallel property arrays.
    /// </summary>
    public const int MAX_ATTRS_PER_DEVICE    = 50;
    /// <summary>
    /// Sizes UnitMetadata. The MAX_ATTRS_PER_UNIT value below sizes each unit's eight parallel
    /// property arrays.
    /// </summary>
    public const int MAX_UNIT_DEFINITIONS    = 20;
    public const int MAX_ATTRS_PER_UNIT      = 50;
    public const int MAX_DEVICE_TYPES        = 50;
    public const int MAX_SUBNODE_DEFINITIONS = 10;
    public const int MAX_SUBNODES            = 500;
    /// <summary>
    /// In this file it bounds the debug loop over JALBERIOUtils.metasysFolders in DiscoverMetasys.
    /// </summary>
    public const int MAX_FOLDERS             = 1000;

    /// <summary>
    /// Copied into the version field of every new SubnodeType, and from there into each row that
    /// CollectDiscoveryAttributeGroup returns.
    /// </summary>
    public const string subnodeversion = "06.21.00";
    /// <summary>
    /// Upper-cased and built into each subnode's affinity and msn strings.
    /// </summary>
    public const string productcode    = "E6";

    /// <summary>
    /// Upper limit on delete attempts for the discovery and device XML files, with a one-second
    /// sleep after each failure. Once the limit is reached the loop ends and the method continues
    /// to write the file.
    /// </summary>
    public const int maxFileDeleteRetries = 10;

    /// <summary>
    /// Returns -1 when no file in itmdir matches the name pattern, otherwise 0; problems with
    /// attributes are logged and never change the result. The counters below persist from one file
    /// to the next, so definitions in a later file are appended after those of an earlier one.
    /// Callers must run this before CreateMasterDeviceReference, which reads UnitMetadata and
    /// SubnodeMetadata.
    /// </summary>
    public static int ReadDeviceXMLFile(string itmdir, string JALBERIODeviceDefinitionFile)
    {

        String deviceName = null;
        String unitName = null;
        String attrLabel = null;
        String attrType = null;
        String attrMaxLen = null;
        String attrScale = null;
        string attrRef = null;
        string attrMetric = null;
        string pattern = null;
        string attrgrp = null;
        string refobjtype = null;

        JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ReadDeviceXMLFile", "Entry w/ file=<"+itmdir+"\\"+JALBERIODeviceDefinitionFile+">");
        // Directory.GetFiles treats the name as a search pattern, so wildcards can match several
        // definition files. They are processed in the order returned.
        string[] fqSchemaFilespec = Directory.GetFiles(itmdir, JALBERIODeviceDefinitionFile);
        // With no match the static tables are left exactly as they were.
        if (fqSchemaFilespec.Length == 0)
        {
            JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "ReadDeviceXMLFile", "Device XML file found: NONE" );
            JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ReadDeviceXMLFile", "Exit: return -1");
            return -1;
        }
        else
        {
            for (int i = 0; i < fqSchemaFilespec.Length; i++)
                JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "ReadDeviceXMLFile", "Device XML file found: " + fqSchemaFilespec[i]);

            // The device and unit indexes start at -1 because they are incremented before the new
            // slot is written, so the first definition lands in slot 0. iAttrDef is a single
            // counter shared by every section. It is reset when a device or unit starts and when a
            // device_type or subnodes node is seen. For example, one device_desc followed by three
            // labelled properties fills DeviceMetadata[0] slots 0–2; the next device_desc moves to
            // slot 1 and restarts at 0.
            int iDevDef = -1;
            int iUnitDef = -1;
            int iAttrDef = 0;

            for (int n = 0; n < fqSchemaFilespec.Length; n++)
            {
                JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG, filename, "ReadDeviceXMLFile", "Processing: " + fqSchemaFilespec[n]);

                // Setting XmlResolver to null stops the reader from loading external resources
                // such as DTDs that a definition file refers to.
                XmlTextReader reader = new XmlTextReader(fqSchemaFilespec[n]);
                reader.XmlResolver = null;
                string currentEntity = null;
                while (reader.Read())
                {


                    // currentEntity keeps the name of the last named node other than "property".
                    // Text and whitespace nodes have an empty Name and leave it unchanged.
                    // Property nodes are therefore handled by the branch of the section that
                    // encloses them.
                    if (reader.Name != null && reader.Name != "" && reader.Name != "property")
                        currentEntity = reader.Name;

                    // The device attribute is read from every node in this section. On property
                    // nodes it comes back null, which sends them to the property branch below.
                    if (currentEntity == "device_desc")
                    {
                        deviceName = reader.GetAttribute("device");
                        // IsStartElement is false on the closing tag, so that node is skipped. The
                        // continue also bypasses the unit, objtype and subnode checks further down
                        // for that node.
                        if (reader.Name == "device_desc" && reader.IsStartElement() == false)
                        {
                            continue;
                        }
                        // A device_desc element without a device attribute still gets a slot under
                        // "NOT_SPECIFIED", so the properties that follow it have an entry to
                        // attach to.
                        if (reader.Name == "device_desc" && deviceName == null)
                        {
                            JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "ReadDeviceXMLFile", "<" + reader.Name + "> element required attribute <device> is missing");
                            deviceName = "NOT_SPECIFIED";
                        }

                        if (deviceName != null)
                        {
                            JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG, filename, "ReadDeviceXMLFile", "device=<" + deviceName + ">");


                            // from <device> create new entry in DeviceMetadata[0]
                            unitName = deviceName;

                            // Each new device takes the next slot and restarts the property
                            // counter at 0.
                            iDevDef++;
                            iAttrDef = 0;
                            DeviceMetadata[iDevDef] = new DeviceMeta();
                            DeviceMetadata[iDevDef].deviceName = deviceName;

                        }   //if (deviceName != null)
                        else
                        {
                            // All four attributes are read on every non-device node in the
                            // section. Only nodes that carry a label are stored.
                            attrLabel = reader.GetAttribute("label");
                            attrType = reader.GetAttribute("type");
                            attrMaxLen = reader.GetAttribute("maximum_length");
                            attrScale = reader.GetAttribute("scale");

                            if (attrLabel != null)
                            {

                                JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG, filename, "ReadDeviceXMLFile", "label=<" + attrLabel + ">  type=<" + attrType + ">  maxlen=<" + attrMaxLen + ">  scale=<" + attrScale + ">");

                                // from <property> elements within <propertyDefs> and <device> scope
                                DeviceMetadata[iDevDef].attrName     [iAttrDef] = attrLabel;
                                // The same index iAttrDef is written into all four arrays, so slot
                                // k in each array describes the same property. The checks below
                                // only log problems; the entry has already been stored.
                                DeviceMetadata[iDevDef].dataType     [iAttrDef] = attrType;
                                DeviceMetadata[iDevDef].maximumLength[iAttrDef] = attrMaxLen;
                                DeviceMetadata[iDevDef].scale        [iAttrDef] = attrScale;
                                iAttrDef++;

                                if (attrType == null)
                                {
                                    JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "ReadDeviceXMLFile", "<" + reader.Name + "> element of device=<" + DeviceMetadata[iDevDef].deviceName + ">  label=<" + attrLabel + ">  required attribute <type> is missing");
                                }
                                else if (attrType != "string" && attrType != "numeric")
                                {
                                    JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "ReadDeviceXMLFile", "<" + reader.Name + "> element of device=<" + DeviceMetadata[iDevDef].deviceName + ">  label=<" + attrLabel + ">  required attribute <type> is invalid value of <" +attrType+"> must be either string or numeric");
                                }
                                // A string property needs maximum_length and a numeric property
                                // needs scale. When either is missing, null is stored in that
                                // slot.
                                if (attrType == "string" && attrMaxLen == null)
                                {
                                    JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "ReadDeviceXMLFile", "<" + reader.Name + "> element of device=<" + DeviceMetadata[iDevDef].deviceName + ">  label=<" + attrLabel + ">  required attribute (for type=string) <maximum_length> is missing");
                                }
                                if (attrType == "numeric" && attrScale == null)
                                {
                                    JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "ReadDeviceXMLFile", "<" + reader.Name + "> element of device=<" + DeviceMetadata[iDevDef].deviceName + ">  label=<" + attrLabel + ">  required attribute (for type=numeric) <scale> is missing");
                                }
                            }
                            else if (reader.Name == "property")
                            {
                                JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "ReadDeviceXMLFile", "<" + reader.Name + "> element of device=<" + DeviceMetadata[iDevDef].deviceName + "> required attribute <label> is missing");
                            }

                        }   //else [if (deviceName != null)]


                    }



                    // Same structure as the device branch. The unit element supplies pattern and
                    // attrgrp, and each labelled property fills eight parallel arrays.
                    if(currentEntity == "unit_desc")
                    {
                        unitName = reader.GetAttribute("unit");
                        // A closing unit_desc tag is skipped so that it does not open a new unit
                        // slot.
                        if (reader.Name == "unit_desc" && reader.IsStartElement() == false)
                        {
                            continue;
                        }
                        // A missing unit attribute is replaced with "NOT_SPECIFIED" so that the
                        // unit and its properties are still stored.
                        if (reader.Name == "unit_desc" && unitName == null)
                        {
                            JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "ReadDeviceXMLFile", "<" + reader.Name + "> element required attribute <unit> is missing");
                            unitName = "NOT_SPECIFIED";
                        }
                        if (unitName != null)
                        {
                            pattern = reader.GetAttribute("pattern");
                            attrgrp = reader.GetAttribute("attrgrp");

                            JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG, filename, "ReadDeviceXMLFile", "unit=<" + unitName + ">>  pattern = <" + pattern + ">  attrgrp = <" + attrgrp + ">");


                            // from <unit> create new entry in UnitMetadata[0]
                            deviceName = unitName;

                            // Opens the next UnitMetadata slot and restarts the shared property
                            // counter at 0.
                            iUnitDef++;
                            iAttrDef = 0;
                            UnitMetadata[iUnitDef] = new UnitMeta();
                            UnitMetadata[iUnitDef].unitName = unitName;
                            UnitMetadata[iUnitDef].pattern  = pattern;
                            UnitMetadata[iUnitDef].attrgrp  = attrgrp;

                            // A missing attrgrp or pattern is logged, and null is kept in the new
                            // entry.
                            if (attrgrp == null)
                            {
                                JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "ReadDeviceXMLFile", "<" + reader.Name + "> element unit=<" + unitName + ">  required attribute <attrgrp> is missing");
                            }
                            if (pattern == null)
                            {
                                JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "ReadDeviceXMLFile", "<" + reader.Name + "> element unit=<" + unitName + ">  required attribute <pattern> is missing");
                            }

                        }
                        else
                        {
                            // refname, metric and refobjtype fill the deriveFrom arrays.
                            // CreateMasterDeviceReference later matches refname against a device
                            // short name and refobjtype against its object type, and copies metric
                            // into the derived entry's property.
                            attrLabel = reader.GetAttribute("label");
                            string typeOfUnits = reader.GetAttribute("typeofunits");
                            attrType = reader.GetAttribute("type");
                            attrMaxLen = reader.GetAttribute("maximum_length");
                            attrScale = reader.GetAttribute("scale");
                            attrRef = reader.GetAttribute("refname");
                            attrMetric = reader.GetAttribute("metric");
                            refobjtype = reader.GetAttribute("refobjtype");

                            if (attrLabel != null)
                            {
                                JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG, filename, "ReadDeviceXMLFile", "label=<" + attrLabel + ">  type=<" + attrType + ">  maxlen=<" + attrMaxLen + ">  scale=<" + attrScale + ">  refname=<" + attrRef + ">  metric=<" + attrMetric + ">");

                                // from <property> elements within <unit>
                                UnitMetadata[iUnitDef].attrName       [iAttrDef] = attrLabel;
                                // All eight arrays are written at one index. Unlike the device
                                // branch, no check limits type to string or numeric here; only
                                // missing attributes are logged.
                                UnitMetadata[iUnitDef].dataType       [iAttrDef] = attrType;
                                UnitMetadata[iUnitDef].TypeOfUnits    [iAttrDef] = typeOfUnits;
                                UnitMetadata[iUnitDef].maximumLength  [iAttrDef] = attrMaxLen;
                                UnitMetadata[iUnitDef].scale          [iAttrDef] = attrScale;
                                UnitMetadata[iUnitDef].deriveFromRef  [iAttrDef] = attrRef;
                                UnitMetadata[iUnitDef].deriveFromMetric[iAttrDef] = attrMetric;
                                UnitMetadata[iUnitDef].deriveFromObjectType[iAttrDef] = refobjtype;
                                iAttrDef++;

                                if (attrType == null)
                                {
                                    JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "ReadDeviceXMLFile", "<" + reader.Name + "> element of unit=<" + UnitMetadata[iUnitDef].unitName + ">  label=<" + attrLabel + ">  required attribute <type> is missing");
                                }
                                if (attrType == "string"  && attrMaxLen == null)
                                {
                                    JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "ReadDeviceXMLFile", "<" + reader.Name + "> element of unit=<" + UnitMetadata[iUnitDef].unitName + ">  label=<" + attrLabel + ">  required attribute (for type=string) <maximum_length> is missing");
                                }
                                if (attrType == "numeric" && attrScale == null)
                                {
                                    JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "ReadDeviceXMLFile", "<" + reader.Name + "> element of unit=<" + UnitMetadata[iUnitDef].unitName + ">  label=<" + attrLabel + ">  required attribute (for type=numeric) <scale> is missing");
                                }
                                if (attrRef == null)
                                {
                                    JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "ReadDeviceXMLFile", "<" + reader.Name + "> element of unit=<" + UnitMetadata[iUnitDef].unitName + ">  label=<" + attrLabel + ">  required attribute <refname> is missing");
                                }
                                if (attrMetric == null)
                                {
                                    JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "ReadDeviceXMLFile", "<" + reader.Name + "> element of unit=<" + UnitMetadata[iUnitDef].unitName + ">  label=<" + attrLabel + ">  required attribute <metric> is missing");
                                }
                                if (refobjtype == null)
                                {
                                    JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "ReadDeviceXMLFile", "<" + reader.Name + "> element of unit=<" + UnitMetadata[iUnitDef].unitName + ">  label=<" + attrLabel + ">  required attribute <refobjtype> is missing");
                                }
                            }

                            else if (reader.Name == "property")
                            {
                                JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "ReadDeviceXMLFile", "<" + reader.Name + "> element of unit=<" + UnitMetadata[iUnitDef].unitName + "> required attribute <label> is missing");
                            }

                        }   //else [if (unitName != null)]


                    }




                    // Restarts the shared counter so that objtype entries fill DeviceTypeMetadata
                    // from slot 0.
                    if(currentEntity == "device_type")
                    {
                        iAttrDef = 0;
                    }



                    // deviceName and attrType are reused here to hold the name and objcode
                    // attributes. Only nodes that carry a name attribute add an entry.
                    if(currentEntity == "objtype")
                    {
                        deviceName = reader.GetAttribute("name");
                        attrType = reader.GetAttribute("objcode");
                        // A closing objtype tag is skipped, so it adds no entry.
                        if (reader.Name == "objtype" && reader.IsStartElement() == false)
                        {
                            continue;
                        }
                        if (reader.Name == "objtype" && deviceName == null)
                            JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "ReadDeviceXMLFile", "<" + reader.Name + "> element required attribute <name> is missing");
                        if (reader.Name == "objtype" && attrType == null)
                            JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "ReadDeviceXMLFile", "<" + reader.Name + "> element required attribute <objcode> is missing");
                        // An entry is stored whenever a name exists, even when objcode is missing
                        // and null is stored as the code.
                        if (deviceName != null)
                        {
                            DeviceTypeMetadata[iAttrDef] = new DeviceTypeMeta();
                            DeviceTypeMetadata[iAttrDef].name    = deviceName;
                            DeviceTypeMetadata[iAttrDef].objcode = attrType;
                            iAttrDef++;
                        }
                    }



                    // Restarts the shared counter so that subnode_desc entries fill
                    // SubnodeMetadata from slot 0.
                    if(currentEntity == "subnodes")
                    {
                        iAttrDef = 0;
                    }



                    // deviceName, attrType and pattern are reused to hold subnodename, subnodetype
                    // and pattern.
                    if(currentEntity == "subnode_desc")
                    {
                        deviceName = reader.GetAttribute("subnodename");
                        attrType = reader.GetAttribute("subnodetype");
                        pattern = reader.GetAttribute("pattern");
                        if (reader.Name == "subnode_desc" && reader.IsStartElement() == false)
                        {
                            continue;
                        }
                        if (reader.Name == "subnode_desc" && deviceName == null)
                            JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "ReadDeviceXMLFile", "<" + reader.Name + "> element required attribute <subnodename> is missing");
                        if (reader.Name == "subnode_desc" && attrType == null)
                            JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "ReadDeviceXMLFile", "<" + reader.Name + "> element required attribute <subnodetype> is missing");
                        if (reader.Name == "subnode_desc" && pattern == null)
                            JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "ReadDeviceXMLFile", "<" + reader.Name + "> element required attribute <pattern> is missing");
                        // The entry is stored whenever subnodename is present. A missing type or
                        // pattern is kept as null. A null pattern later makes the Regex
                        // constructor throw inside CreateMasterDeviceReference, which logs the
                        // error and moves on to the next pattern.
                        if (deviceName != null)
                        {
                            SubnodeMetadata[iAttrDef] = new SubnodeMeta();
                            SubnodeMetadata[iAttrDef].subnodeName = deviceName;
                            SubnodeMetadata[iAttrDef].subnodeType = attrType;
                            SubnodeMetadata[iAttrDef].pattern     = pattern;
                            iAttrDef++;
                        }
                    }


                }   //while (reader.Read())
                // Each file's reader is closed before the next file is opened.
                reader.Close();
            }   //for (int n = 0; n < fqSchemaFilespec.Length; n++)


            int i2;
            // totalAttrs counts the labelled properties by scanning attrName up to its first null.
            // For example, a unit with labels in slots 0–3 gets totalAttrs = 4. The outer loop
            // stops at the first unit slot that was never filled.
            for (int i = 0; UnitMetadata[i] != null; i++)
            {
                i2 = 0;
                for (i2 = 0; UnitMetadata[i].attrName[i2] != null; i2++)
                {
                }
                UnitMetadata[i].totalAttrs = i2;
            }


            // The blocks from here on only write the parsed tables to the debug log, each stopping
            // at the first null entry or null name.
            if(null == DeviceMetadata[0])
                JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ReadDeviceXMLFile", "XML: DeviceMetadata[0] = NULL");
            else if(null == DeviceMetadata[0].deviceName)
                JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ReadDeviceXMLFile", "XML: DeviceMetadata[0].deviceName = NULL");
            for (int i = 0; DeviceMetadata[i] != null && DeviceMetadata[i].deviceName != null; i++)
            {
                JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG, filename, "ReadDeviceXMLFile", "XML device name: DeviceMetadata[" + i + "] = <" + DeviceMetadata[i].deviceName + ">");
                for (int i4 = 0; DeviceMetadata[i].attrName[i4] != null; i4++)
                {
                    JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG, filename, "ReadDeviceXMLFile",
                        "XML attrName=<" + DeviceMetadata[i].attrName[i4] +
                        ">  type=<" + DeviceMetadata[i].dataType[i4] +
                        ">  maxlen=<" + DeviceMetadata[i].maximumLength[i4] +
                        ">  scale=<" + DeviceMetadata[i].scale[i4] + ">");
                }
            }

            if(null == UnitMetadata[0])
                JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ReadDeviceXMLFile", "XML: UnitMetadata[0] = NULL");
            else if(null == UnitMetadata[0].unitName)
                JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ReadDeviceXMLFile", "XML: UnitMetadata[0].unitName = NULL");

            for (int i = 0; UnitMetadata[i] != null && UnitMetadata[i].unitName != null; i++)
            {
                JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG, filename, "ReadDeviceXMLFile", "XML unit name: UnitMetadata[" + i + "] = <" + UnitMetadata[i].unitName + ">  pattern=<" + UnitMetadata[i].pattern+">  attrgrp=<"+UnitMetadata[i].attrgrp+"> totalAttrs=<"+UnitMetadata[i].totalAttrs+">");

                for (int i4 = 0; UnitMetadata[i].attrName[i4] != null; i4++)
                {
                    JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG, filename, "ReadDeviceXMLFile",
                        "XML attrName=<" + UnitMetadata[i].attrName[i4] +
                        ">  type=<" + UnitMetadata[i].dataType[i4] +
                        ">  maxlen=<" + UnitMetadata[i].maximumLength[i4] +
                        ">  scale=<" + UnitMetadata[i].scale[i4] +
                        ">  deriveFromRef=<" + UnitMetadata[i].deriveFromRef[i4] +
                        ">  deriveFromMetric=<" + UnitMetadata[i].deriveFromMetric[i4] +
                        ">  TypeOfUnits=<" + UnitMetadata[i].TypeOfUnits[i4] + ">");

                }
            }

            if(null == DeviceTypeMetadata[0])
                JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ReadDeviceXMLFile", "XML: DeviceTypeMetadata[0] = NULL");
            else if(null == DeviceTypeMetadata[0].name)
                JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ReadDeviceXMLFile", "XML: DeviceTypeMetadata[0].name = NULL");

            for (int i = 0; DeviceTypeMetadata[i] != null && DeviceTypeMetadata[i].name != null; i++)
            {
                JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG, filename, "ReadDeviceXMLFile", "XML device type name: DeviceTypeMetadata[" + i + "] = <" + DeviceTypeMetadata[i].name +">  objtype=<"+DeviceTypeMetadata[i].objcode+">");

            }

            for (int i = 0; SubnodeMetadata[i] != null && SubnodeMetadata[i].subnodeName != null; i++)
            {
                JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG, filename, "ReadDeviceXMLFile", "XML subnode name: SubnodeMetadata[" + i + "] = <" + SubnodeMetadata[i].subnodeName + ">  pattern=<" + SubnodeMetadata[i].pattern+">  type=<"+SubnodeMetadata[i].subnodeType+">");

            }

            JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ReadDeviceXMLFile", "Exit");
            // Reaching this point returns 0 even when missing or invalid attributes were logged
            // above.
            return 0;

        }   //else [if (fqSchemaFilespec.Length == 0)]
    }   //ReadDeviceXMLFile(string itmdir, string JALBERIODeviceDefinitionFile)



/// <summary>
/// Builds one native Device per input row, up to the first null row. Each row is split on the
/// output separator into reference, name, object type, description and units. The method then
/// assigns the device's folder to a subnode, appends derived entries, applies the mapping file and
/// writes the device XML. JALBERIOUtils.metasysFolders must already be filled, as DiscoverMetasys
/// does, for folder renames to be applied.
/// </summary>
public static void CreateMasterDeviceReference(String[] metasysDevices)
{
    JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "CreateMasterDeviceReference", "Entry w/ useFileBasedDiscovery=<"+JALBERIOUtils.GetuseFileBasedDiscovery()+">");

    int devCount = 0;
    int fsubcount = 0;
    // Chooses the text that subnode patterns are tested against. "reference" uses the whole
    // reference. "reference_first_part" uses the part before the first '.', which is set for
    // file-based discovery.
    string compareField = "reference";
    if(JALBERIOUtils.GetuseFileBasedDiscovery())
        compareField = "reference_first_part";


    // devCount is advanced on every path through this loop. Native entry k therefore always
    // corresponds to input row k.
    for (int i = 0; metasysDevices[i] != null; i++)
    {
        Device[devCount] = new DeviceType();
        // The row must have at least five fields. Assuming '|' as the separator,
        // "NAE1/Root.Floor2.Temp|Temp|AI|Room|degF" gives reference "NAE1/Root.Floor2.Temp", name
        // "Temp", type "AI", description "Room" and units "degF".
        string[] comp = metasysDevices[i].Split(JALBERIOUtils.GetoutputSeperatorChar());
        Device[devCount].reference          = comp[0];
        Device[devCount].metasysName        = comp[1];
        Device[devCount].metasysObjectType  = comp[2];
        Device[devCount].metasysDescription = comp[3];
        Device[devCount].metasysUnits       = comp[4];

        // Folder rows are kept in Device with an empty subnode and an empty device_type from the
        // constructor. They take no part in subnode or derived processing.
        if(Device[devCount].metasysObjectType == "Folder")
        {
            JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "CreateMasterDeviceReference", "Device[" + devCount + "].metasysName=<"+Device[devCount].metasysName+"> is a Folder, so skip the subnode processing");
            devCount++;
            continue;
        }

        string folderName = "none";
        // s[0] is the part before the first '/', and s[1] is the dotted path after it.
        string[] s = Device[devCount].reference.Split('/');
        // Without file-based discovery, a reference that has no '/' gets the folder name "N/A".
        // That name has no characters in the replacement set, so MakeTEPCompatibleName leaves it
        // as "N/A" and subnode matching still runs for it.
        if (JALBERIOUtils.GetuseFileBasedDiscovery() == false && s.Length < 2)
        {
            JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "CreateMasterDeviceReference", "format of reference item <" + Device[devCount].reference + "> is incorrect (no / delimiter found)");
            folderName = "N/A";
        }
        else
        {
            string[] folderArr;
            // In file-based mode the references are mapping-file names such as
            // "CRAC.CRAC_A.PF_TOTAL", which contain no '/'. The whole reference is then the dotted
            // path.
            if (JALBERIOUtils.GetuseFileBasedDiscovery() == true && s.Length < 2)
            {
                JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "CreateMasterDeviceReference", "Host/Device=<not specified>  Folder=<" + s[0] + ">");
                folderArr = s[0].Split('.');
            }
            else
            {
                JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "CreateMasterDeviceReference", "Host/Device=<" + s[0] + ">  Folder=<" + s[1] + ">");
                folderArr = s[1].Split('.');
            }
            // The folder is the second-to-last dot segment. "Root.Floor2.Temp" gives "Floor2", and
            // "CRAC.CRAC_A.PF_TOTAL" gives "CRAC_A". A path with only two segments, such as
            // "Root.Temp", gives "none", and no subnode is created for it.
            if (folderArr.Length > 2)
            {
                folderName = folderArr[(folderArr.Length - 2)]; // Folder name portion of itmEnergyV.Meter_PF

                // We've discovered there are mismatches in agent configs we have deployed in the field so that the folder names in the itm_metasysmapping.txt, added in Gen 3, don't match the directory they came from. They must match, so we are comparing both and if they don't match, we'll log a warning and use the directory name, since the agent configuration conditions in the guides will maintain its accuracy moving forward.
                JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "CreateMasterDeviceReference", "Searching for a Device[].reference that starts with JALBERIOUtils.metasysFolders[]");
                // Each metasysFolders entry is "folder reference, separator, folder name", as
                // DiscoverMetasys stores it. The first entry whose reference plus name delimiter
                // begins this device's reference supplies the folder name. Without such an entry,
                // folderName keeps the segment found above. The scan ends at the first null entry.
                for(int j = 0; null != JALBERIOUtils.metasysFolders[j]; j++)
                {
                    JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "CreateMasterDeviceReference", "JALBERIOUtils.metasysFolders["+j+"]=<" +JALBERIOUtils.metasysFolders[j]+">");

                    string[] arr1 = JALBERIOUtils.metasysFolders[j].Split(JALBERIOUtils.GetoutputSeperatorChar());
                    string metasysFolder = arr1[0]+JALBERIOUtils.GetmetasysNameDelimiter();
                    string metasysFolderName = arr1[1];

                    // IndexOf == 0 is a prefix test. Appending the delimiter makes the match end
                    // at a delimiter rather than part-way through a longer folder name.
                    if (Device[devCount].reference.IndexOf(metasysFolder) == 0)
                    {
                        if(metasysFolderName != folderName)
                        {
                            JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "CreateMasterDeviceReference", "Overriding folderName of <"+folderName+">  to be <"+metasysFolderName+"> because Metasys folder was renamed (Metasys object Name doesn't match Reference Item)");
                            folderName = metasysFolderName;
                        }
                        break;
                    }
                }
            }
            else
            {
                folderName = "none";
            }
            JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "CreateMasterDeviceReference", "folderName=<" + folderName + ">");
        }



        // convert Metasys folderName to a name that can be used for Tivoli object name
        string objName = MakeTEPCompatibleName("Device", folderName, Device[devCount].reference);
        // Checks whether an earlier Device already uses the cleaned name as its subnode. Only the
        // first object seen in a folder triggers the warning below, and later objects in the same
        // folder reuse the name silently.
        bool bObjNameUsed = false;
        for(int iDev = 0; iDev < Device.Length && Device[iDev] != null; iDev++)
        {
            if(objName == Device[iDev].subnode)
            {
                bObjNameUsed = true;
                break;
            }
        }
        // Warns only when cleaning changed the name, either by replacing characters or by adding a
        // numeric suffix, and the name was not already in use.
        if (folderName != objName && bObjNameUsed == false)
        {
            JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "CreateMasterDeviceReference", "The Metasys folder name <" + folderName + "> contains character(s) which are not allowed by ITM, so this folder will be represented as <" + objName + "> within Tivoli");
        }

        // Native entries keep the sequence value -1 from the constructor and an empty attrgrp.
        // Their short name is the full object name.
        Device[devCount].subnode              = objName;
        Device[devCount].metasysShortname     = Device[devCount].metasysName;
        Device[devCount].device_type          = "native";
        
        if (null == objName)
        {
            JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "CreateMasterDeviceReference", "Metasys Object Name=<" + Device[devCount].metasysName + "> does not contain the (.) delimiter, so cannot discern subnode portion of name from device portion, using reference.");
            string[] arr2 = Device[devCount].reference.Split('.');
            if (arr2.Length > 1)
            {
                objName = arr2[(arr2.Length - 1)];
                compareField = "reference";
            }
        }

        // Objects that have no folder stay in Device as native entries. They get neither a subnode
        // entry nor any derived entries, since derivation goes through Subnode.
        if (objName == null || objName == "none")
        {
            JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "CreateMasterDeviceReference", "subnodeName=<"+objName+"> thus no entry in the Subnode array will be made for this device.");
            devCount++;
            continue;
        }


        // create an entry in the Subnode array for each subnode name that is found within the device name
        if (SubnodeMetadata[0] == null)
            JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "CreateMasterDeviceReference", "No subnodes found in jalberio_devices.xml");
        for (int j = 0; SubnodeMetadata[j] != null; j++)
        {
           try
           {

            JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "CreateMasterDeviceReference", "Searching for match to pattern <" + SubnodeMetadata[j].pattern+">  compare field=<"+compareField+"> Device["+devCount+"].metasysName=<"+Device[devCount].metasysName+">  reference=<"+Device[devCount].reference+">");

            // The Regex is built again for every device and pattern pair. An invalid pattern makes
            // the constructor throw ArgumentException, which is caught below, and the loop goes on
            // to the next pattern.
            Regex regexExp = new Regex(SubnodeMetadata[j].pattern);
            Match matches = null;
            // In file-based mode, "CRAC.CRAC_A.PF_TOTAL" is tested as "CRAC". Otherwise the full
            // reference is tested.
            if(compareField == "reference")
                matches = regexExp.Match(Device[devCount].reference);
            else if(compareField == "reference_first_part")
            {
                string[] arr = Device[devCount].reference.Split('.');
                matches = regexExp.Match(arr[0]);
            }
            else
                matches = regexExp.Match(Device[devCount].metasysName);
            if (matches.Success)
            {
                JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "CreateMasterDeviceReference", "Match found: pattern <" + SubnodeMetadata[j].pattern + ">  in Device[" + devCount + "].metasysName=<" + Device[devCount].metasysName + ">");

                // A linear search stops either at an existing subnode with this name or at the
                // first empty slot, and a new entry is created only in the empty slot. When
                // several devices share a folder, the first matching device decides the subnode's
                // type and code.
                for (fsubcount = 0; Subnode[fsubcount] != null; fsubcount++)
                    if (Subnode[fsubcount].name == objName)
                        break;

                if (Subnode[fsubcount] == null)
                {
                    Subnode[fsubcount] = new SubnodeType();
                    Subnode[fsubcount].name = objName;
                    Subnode[fsubcount].type = SubnodeMetadata[j].subnodeName; // BlkPtAdm  e.g. priority
                    Subnode[fsubcount].code = SubnodeMetadata[j].subnodeType; 
                    Subnode[fsubcount].version = subnodeversion;
                    // A code of exactly two characters gets an underscore after the product code.
                    // Code "AB" gives "%IBM.KE6_AB", while code "ABC" gives "%IBM.KE6ABC".
                    if (Subnode[fsubcount].code.Length == 2)
                        Subnode[fsubcount].affinity = "%IBM.K" + productcode.ToUpper() + "_" + Subnode[fsubcount].code;
                    else
                        Subnode[fsubcount].affinity = "%IBM.K" + productcode.ToUpper() + Subnode[fsubcount].code;
                    // For example, name "CRAC_A" with code "AB" gives msn "E6:CRAC_A:AB".
                    Subnode[fsubcount].msn = productcode.ToUpper() + ":" + Subnode[fsubcount].name + ":" + Subnode[fsubcount].code;
                    // CollectDiscoveryAttributeGroup selects subnodes by comparing this value with
                    // its argument.
                    Subnode[fsubcount].attrgrp = Subnode[fsubcount].type + "_nodes"; // BlkPtAdm_nodes  e.g. priority_nodes || Always_Scoped_Metasys_Devices

                    JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "CreateMasterDeviceReference", "added Subnode[" + fsubcount + "].name=<" + Subnode[fsubcount].name + "> due to Device[" + devCount + "].metasysName=<" + Device[devCount].metasysName + ">  reference=<"+Device[devCount].reference+">");
                    fsubcount++;
                }
                break;

            }   //if (matches.Success)

           }
           catch (ArgumentException e)
           {
            // A bad pattern is logged, and the remaining patterns are still tried for this device.
            JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "CreateMasterDeviceReference", "Invalid regular expression <" + SubnodeMetadata[j].pattern + "> for Subnode <" + SubnodeMetadata[j].subnodeName + ">");
            JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "CreateMasterDeviceReference", "Failed with " + e);
           }
           catch (Exception e)
           {
             // Any other failure while handling this pattern is logged, and the loop continues
             // with the next pattern.
             JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "CreateMasterDeviceReference", "Failed with " + e);
           }


        }   //for (int j = 0; SubnodeMetadata[j] != null; j++)

        devCount++;


    }   // for (int i = 0; metasysDevices[i] != null; i++)


    // Debug listing of the native devices and subnodes built so far.
    if(null == Device[0])
        JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "CreateMasterDeviceReference", "No devices found.");
    else
    {
        // For debugging purposes, scan the list and print the devices that were added
        for (int i = 0; Device[i] != null; i++)
        {
            JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG, filename, "CreateMasterDeviceReference", "Device[" + i + "].metasysName=<" + Device[i].metasysName + ">  metasysObjectType=<" + Device[i].metasysObjectType + ">  metasysShortname=<" + Device[i].metasysShortname + ">  property=<" + Device[i].property + ">  reference=<" + Device[i].reference + ">  subnode=<" + Device[i].subnode + ">  attrgrp=<" + Device[i].attrgrp + ">  attrname=<" + Device[i].attrname + ">  fqattrname=<" + Device[i].fqattrname + ">  sequence=<" + Device[i].sequence + ">");
        }
    }
    if(null == Subnode[0])
        JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "CreateMasterDeviceReference", "No subnodes found.");
    else
    {
        for (int i = 0; Subnode[i] != null; i++)
        {
            JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG, filename, "CreateMasterDeviceReference", "Subnode[" + i + "].name = <" + Subnode[i].name + "> type=<" + Subnode[i].type + ">  code=<" + Subnode[i].code + ">");
        }
    }

    int derivedStart = 0;
    // derivedStart becomes the number of native entries. Derived entries are appended from that
    // slot onward, and the scan below stops before them so that newly added entries are not
    // examined again.
    for(derivedStart = 0; null != Device[derivedStart]; derivedStart++);


    // Now look at the populated Device/Subnode arrays to derive items, such as static Folders like "2nd_Floor"
    JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG, filename, "CreateMasterDeviceReference", "Start VIRTUAL device discovery");
    // A derived entry is added for each subnode, each unit whose unitName equals the subnode's
    // type, each native device in that subnode, and each unit property whose refname equals the
    // device's short name. For example, if a unit lists properties supply_air (refname "SAT") and
    // return_air (refname "RAT"), a device named "SAT" in that subnode yields one derived entry
    // with sequence 0.
    for (int j = 0; Subnode[j] != null; j++)
    {
        // The unit loop ends at the first empty slot or at a unit without a name.
        for (int j2 = 0; UnitMetadata[j2] != null && null != UnitMetadata[j2].unitName; j2++)
        {
            JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG, filename, "CreateMasterDeviceReference", "Searching for matches of Subnode[" + j + "].type=<" + Subnode[j].type + "> name=<"+Subnode[j].name+">");

            if (UnitMetadata[j2].unitName == Subnode[j].type)
            {
                // The j3 < derivedStart bound keeps the loop on native entries only.
                for (int j3 = 0; Device[j3] != null && j3 < derivedStart; j3++)
                {
                    JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG, filename, "CreateMasterDeviceReference", "Checking Device[" + j3 + "].subnode=<" + Device[j3].subnode + ">  compared to Subnode[" + j + "].name=<" + Subnode[j].name + ">");

                    if (Device[j3].subnode == Subnode[j].name)
                    {
                        // j4 indexes all of the unit's parallel arrays together. The scan stops at
                        // the first null refname, so a property without refname ends the scan for
                        // this unit.
                        for (int j4 = 0; UnitMetadata[j2].deriveFromRef[j4] != null; j4++)
                        {
                            if (Device[j3].metasysShortname == UnitMetadata[j2].deriveFromRef[j4])
                            {
                                // && binds tighter than ||, so the test reads: required "AV"
                                // accepts AV, AI or AO, and required "BV" accepts BV, BI, BO, MV,
                                // MI or MO. Any other required type never matches, and the else
                                // branch logs it.
                                if (UnitMetadata[j2].deriveFromObjectType[j4] == "AV" && (Device[j3].metasysObjectType == "AV" || Device[j3].metasysObjectType == "AI" || Device[j3].metasysObjectType == "AO")
                                  || UnitMetadata[j2].deriveFromObjectType[j4] == "BV" && (Device[j3].metasysObjectType == "BV" || Device[j3].metasysObjectType == "BI" || Device[j3].metasysObjectType == "BO" || Device[j3].metasysObjectType == "MV" || Device[j3].metasysObjectType == "MI" || Device[j3].metasysObjectType == "MO"))
                                {

                                    // One native device can produce several derived entries. This
                                    // happens when several properties, or several units of the
                                    // same type, name it.
                                    Device[devCount] = new DeviceType();
                                    Device[devCount].attrgrp               = UnitMetadata[j2].attrgrp;
                                    Device[devCount].attrname              = UnitMetadata[j2].attrName[j4];                 // supply_air
                                    // Joins the group and attribute names with a dot, for example
                                    // "Summary" and "supply_air" give "Summary.supply_air".
                                    Device[devCount].fqattrname            = Device[devCount].attrgrp + "." + Device[devCount].attrname;
                                    Device[devCount].metasysName           = Device[j3].metasysName;
                                    Device[devCount].metasysDescription    = Device[j3].metasysDescription;                 // "Description" field from the Metasys object in Metasys
                                    Device[devCount].metasysUnits          = Device[j3].metasysUnits;                       // "Units" field from the Metasys object in Metasys
                                    Device[devCount].metasysObjectType     = Device[j3].metasysObjectType;                  // AI
                                    Device[devCount].metasysShortname      = Device[j3].metasysShortname;                   // smallValueAI
                                    Device[devCount].property              = UnitMetadata[j2].deriveFromMetric[j4];         // Present Value
                                    Device[devCount].reference             = Device[j3].reference;
                                    Device[devCount].subnode               = Subnode[j].name;                               // Device_Folder
                                    // The property's position in the unit definition becomes the
                                    // sequence of the derived entry.
                                    Device[devCount].sequence              = j4;                                            // Sequence by which to discover attributes
                                    Device[devCount].device_type           = "derived";

                                    devCount++;
                                }
                                else
                                {
                                    JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "CreateMasterDeviceReference", "In Metasys folder <"+Device[j3].subnode+"> Device <"+Device[j3].metasysShortname+"> has an object type of <"+Device[j3].metasysObjectType+"> but the summary attribute group requires an object type compatible with <"+UnitMetadata[j2].deriveFromObjectType[j4]+">  therefore this object will not be associated with the summary attribute group");
                                }
                            }   //if (Device[j3].metasysShortname == UnitMetadata[j2].deriveFromRef[j4])

                        }   //for (int j4 = 0; UnitMetadata[j2].deriveFromRef[j4] != null; j4++)

                    }   //if (Device[j3].subnode == Subnode[j].name)

                }   //for (int j3 = 0; Device[j3] != null && j3 < derivedStart; j3++)

            }
        }
    }

    for (int i = derivedStart; Device[i] != null; i++)
    {
        JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG, filename, "CreateMasterDeviceReference", "Device[" + i + "].metasysName=<" + Device[i].metasysName + ">  metasysObjectType=<" + Device[i].metasysObjectType + ">  metasysShortname=<" + Device[i].metasysShortname + ">  property=<" + Device[i].property + ">  reference=<" + Device[i].reference + ">  subnode=<" + Device[i].subnode + ">  attrgrp=<" + Device[i].attrgrp + ">  attrname=<" + Device[i].attrname + ">  fqattrname=<" + Device[i].fqattrname + ">  sequence=<" + Device[i].sequence + ">");
    }

   
    // ProcessMappingFile needs the full Device array, native and derived, because it matches
    // mapping lines against references. CreateDeviceXML runs after it so that the file includes
    // the mapped references.
    ProcessMappingFile();

    CreateDeviceXML();

    int devIndex = 0;
    // Counts every filled Device slot, native and derived.
    for (devIndex = 0; Device[devIndex] != null; devIndex++);
    JALBERIOLogger.LogEntry((int)JALBERIOAgentLoggingLevel.INFO, filename, "CreateMasterDeviceReference", "Total raw and derived devices being monitored = <" + devIndex + ">");


    JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "CreateMasterDeviceReference", "Exit");
    return;

}   //CreateMasterDeviceReference


/// <summary>
/// With "use existing" and an existing discovery file, returns that file's lines unchanged.
/// Otherwise it gets the device list from the server, or builds it from deviceReferenceList. For
/// each device it recursively reads Object Type, Name, Description and Units under the root folder,
/// joins those results by reference and filters the joined rows. Folders are recorded in
/// JALBERIOUtils.metasysFolders, and the filtered rows are written to the discovery file and
/// returned. When there is nothing to discover, the method ends the process.
/// </summary>
public static String[] DiscoverMetasys(string discoverytype, string agentBinDir, string siteDirector, string user, string pass, string[] deviceReferenceList)
{
    JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "DiscoverMetasys", "Entry w/ discoverytype=<" + discoverytype + ">  agentBinDir=<" + agentBinDir+">  deviceReferenceList[0]=<"+(null == deviceReferenceList ? null : deviceReferenceList[0])+">");


    bool recurse = true;
    String[] devList = null;




    // metasysDevices receives the joined rows. metasysDevices_fromTxt holds the file lines on the
    // "use existing" path, and otherwise receives the Object Type results of the recursive read.
    String[] metasysDevices = new String[JALBERIOWebServices.MAX_METASYS_DEVICES];

    string[] metasysDevices_fromTxt = new string[metasysDevices.Length]; // intermediate read from file


    // open discovery file if exists and get metasysDevices from that ... "use existing"
    String discoveryTxtFile = null;
    // The path is "<agentBinDir>/<discovery base>_<instance>.txt". DiscoverMetasysUsingFile builds
    // the same path, so either discovery mode can reuse the file the other wrote.
    discoveryTxtFile = agentBinDir + "/" + JALBERIOUtils.GetdiscoveryTxtFileBase() + "_" + JALBERIOUtils.GetinstanceName() + ".txt";
    JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "DiscoverMetasys", "fqdiscoveryFile=<"+discoveryTxtFile+">");
    // Returns the stored rows directly. Reading stops when the array is full, and the slots after
    // the last line stay null, which ends the row loop in CreateMasterDeviceReference.
    if (discoverytype == "use existing")
    {
        if (System.IO.File.Exists(discoveryTxtFile) == true)
        {
            string discoveryTxtFileLine = null;
            // Read ALL records before closing and save them.
            System.IO.StreamReader discoveryTxtFileReader = System.IO.File.OpenText(discoveryTxtFile);
            int i = 0;
            while ((discoveryTxtFileLine = discoveryTxtFileReader.ReadLine()) != null  && i < metasysDevices_fromTxt.Length)
                    metasysDevices_fromTxt[i++] = discoveryTxtFileLine;
            discoveryTxtFileReader.Close();
            for (i = 0; i < metasysDevices_fromTxt.Length && metasysDevices_fromTxt[i] != null; i++)
            {
               JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG, filename, "DiscoverMetasys", "From file <" + discoveryTxtFile + "> line[" + i + "]=<" + metasysDevices_fromTxt[i] + ">");
            }
            JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "DiscoverMetasys", "Exit. used existing discovery file <" + discoveryTxtFile + ">");
            return metasysDevices_fromTxt;
        }
        else
        {
            JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG, filename, "DiscoverMetasys", "Discovery file <" + discoveryTxtFile + "> not found.");
        }
    }




    // recreate the discovery file
    if (System.IO.File.Exists(discoveryTxtFile) == true)
    {
        JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG, filename, "DiscoverMetasys", "Deleting and recreating discovery file <" + discoveryTxtFile + ">.");
        int deleteAttempts = 0;
        bool deleteSuccess = false;
        // The single & evaluates both sides, which have no side effects here, so the loop behaves
        // as it would with &&.
        while (false == deleteSuccess & deleteAttempts < maxFileDeleteRetries)
        {
            try
            {
                System.IO.File.Delete(discoveryTxtFile);
                deleteSuccess = true;
            }
            catch (Exception e)
            {
                JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "DiscoverMetasys", "Failed to delete file <" + discoveryTxtFile + "> on retry <" + deleteAttempts + "> of <" + maxFileDeleteRetries+">");
                JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "DiscoverMetasys", "File.Delete(" + discoveryTxtFile + ") returned exception: " + e);
                deleteSuccess = false;
                deleteAttempts++;
                System.Threading.Thread.Sleep(JALBERIOUtils.Sleep_1sec);
            }
        }
    }
    else
        JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG, filename, "DiscoverMetasys", "Creating discovery file <" + discoveryTxtFile + ">.");



    // With no configured references, the device list comes from the server. Otherwise the list is
    // built from the configured references up to the first null or empty one.
    if(null == deviceReferenceList || null == deviceReferenceList[0])
    {
        soapClient = JALBERIOWebServices.SetupConnection(siteDirector, user, pass, null, "GetDeviceList", false);
        devList = JALBERIOWebServices.getDeviceList(soapClient, siteDirector, user, pass, null);
    }
    else
    {
        int refListLength = 0;
        for (refListLength = 0; refListLength < deviceReferenceList.Length; refListLength++)
            if (null == deviceReferenceList[refListLength] || deviceReferenceList[refListLength] == "")
                break;
        JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "DiscoverMetasys", "refListLength=<"+refListLength+">");
        if (refListLength > 0)
        {
            devList = new String[refListLength];
            for (int i = 0; i < devList.Length; i++)
                devList[i] = deviceReferenceList[i] + ",device,from agent config";
        }
    }
    // When there is nothing to query, Environment.Exit(0) ends the whole process rather than
    // returning to the caller.
    if(null == devList || null == devList[0] || devList[0] == "")
    {
        JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "DiscoverMetasys", "The Metasys system <" + JALBERIOUtils.GetsiteDirector() + "> contains no Metasys devices that can be monitored. Please check the Metasys configuration and restart the agent.");
        JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "DiscoverMetasys", "Terminating provider.");
        System.Environment.Exit(0);
    }
    




    for (int q = 0; q < devList.Length; q++)
    {
        JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "DiscoverMetasys", "devList[" + q + "]=<" + devList[q] + ">");
    }


    {
        // Walk through list of device names and read the properties of every object beneath the root folder
        string[] devName  = new string[JALBERIOWebServices.MAX_METASYS_DEVICES];
        string[] devDesc  = new string[JALBERIOWebServices.MAX_METASYS_DEVICES];
        string[] devUnits = new string[JALBERIOWebServices.MAX_METASYS_DEVICES];
        // Set when at least one device entry has the root folder. The method exits the process
        // after the loop if none does.
        bool folderFound = false;
        // Entries are comma-separated. Only those whose second field is "device" are searched,
        // each under reference + "/" + root folder.
        for (int i = 0; i < devList.Length; i++)
        {
            string[] parts = devList[i].Split(',');

            if(parts[1] != "device")
            {
                JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "DiscoverMetasys", "devList[" + i + "]=<" + devList[i] + "> is NOT an NAE, so the agent will not search it for <"+JALBERIOUtils.GetrootFolder()+">");
            }
            else
            {
                parts[0] = parts[0] + "/" + JALBERIOUtils.GetrootFolder();
                JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "DiscoverMetasys", "devList[" + i + "]=<" + parts[0] + ">");
                // Each of the four property reads opens a fresh connection and resets
                // JALBERIOWebServices.deviceIndex to 0 first. All four use the same reference and
                // recursion flag, so their result arrays can be joined by reference below.
                soapClient = JALBERIOWebServices.SetupConnection(siteDirector, user, pass, parts[0], "ReadProperty", false);
                JALBERIOWebServices.deviceIndex = 0;
                JALBERIOWebServices.displayPropertyRecurse(soapClient, siteDirector, user, pass, parts[0], "Object Type", recurse, metasysDevices_fromTxt);

                // exit early if this device does NOT contain our objects
                if (metasysDevices_fromTxt[0].IndexOf("Object does not exist") != -1)
                    continue;
                folderFound = true;   // checking this variable to determine if the folder we needed was found
                soapClient = JALBERIOWebServices.SetupConnection(siteDirector, user, pass, parts[0], "ReadProperty", false);
                JALBERIOWebServices.deviceIndex = 0;
                JALBERIOWebServices.displayPropertyRecurse(soapClient, siteDirector, user, pass, parts[0], "Name", recurse, devName);
                soapClient = JALBERIOWebServices.SetupConnection(siteDirector, user, pass, parts[0], "ReadProperty", false);
                JALBERIOWebServices.deviceIndex = 0;
                JALBERIOWebServices.displayPropertyRecurse(soapClient, siteDirector, user, pass, parts[0], "Description", recurse, devDesc);
                soapClient = JALBERIOWebServices.SetupConnection(siteDirector, user, pass, parts[0], "ReadProperty", false);
                JALBERIOWebServices.deviceIndex = 0;
                JALBERIOWebServices.displayPropertyRecurse(soapClient, siteDirector, user, pass, parts[0], "Units", recurse, devUnits);
            }
        }

        if (false == folderFound)
        {
            JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "DiscoverMetasys", "The agent is configured to discover the Metasys folder <" + JALBERIOUtils.GetrootFolder() + "> and objects beneath it but that folder does not exist on any devices available on <" + JALBERIOUtils.GetsiteDirector() + ">. Correct the the agent configuration or the Metasys configuration, then restart the agent.");
            JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "DiscoverMetasys", "Terminating provider.");
            System.Environment.Exit(0);
        }






        // set up array for file
        int f1 = 0;

        // Joins the four result arrays by reference. A type row is kept when a name row with the
        // same first field is found and the description and units rows at that same index start
        // with it too. The first well-formed match writes one row and stops the inner loop. A row
        // with a missing field is logged, and the search continues.
        for (int i = 0; i < JALBERIOWebServices.MAX_METASYS_DEVICES && null != metasysDevices_fromTxt[i]; i++)
        {
            string[] arr = metasysDevices_fromTxt[i].Split(JALBERIOUtils.GetoutputSeperatorChar());
            string s2 = arr[0];
            for (int j = 0; j < JALBERIOWebServices.MAX_METASYS_DEVICES && null != devName[j]; j++)
            {
                string[] arr2 = devName[j].Split(JALBERIOUtils.GetoutputSeperatorChar());
                string s3 = arr2[0];
                string[] arr3 = devDesc[j].Split(JALBERIOUtils.GetoutputSeperatorChar());
                string[] arr4 = devUnits[j].Split(JALBERIOUtils.GetoutputSeperatorChar());
                // Assuming '|' as the separator, type row "R|AI", name "R|Temp", description "R|"
                // and units "R|degF" produce "R|Temp|AI| |degF". The empty description is replaced
                // by a single space.
                if (s3 == arr[0] && s3 == arr3[0] && s3 == arr4[0])
                {
                    if (arr.Length < 2)
                    {
                        JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "DiscoverMetasys", "<" + s2 + "> has no device type");
                    }
                    else if (arr2.Length < 2)
                    {
                        JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "DiscoverMetasys", "<" + s3 + "> has no device name");
                    }
                    else if (arr3.Length < 2)
                    {
                        JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "DiscoverMetasys", "<" + arr3[0] + "> has no device name");
                    }
                    else if (arr4.Length < 2)
                    {
                        JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "DiscoverMetasys", "<" + arr4[0] + "> has no device name");
                    }
                    else
                    {
                        // Description and Units are allowed to be null because the property might not exist on the object. Discovery must keep going.
                        if (null == arr3[1] || "" == arr3[1])
                            arr3[1] = " ";
                        if (null == arr4[1] || "" == arr4[1])
                            arr4[1] = " ";

                        // The field order here (reference, name, type, description, units) is the
                        // order CreateMasterDeviceReference expects when it splits a row.
                        metasysDevices[f1] = arr[0] + JALBERIOUtils.GetoutputSeperatorChar() + arr2[1] + JALBERIOUtils.GetoutputSeperatorChar() + arr[1] + JALBERIOUtils.GetoutputSeperatorChar() + arr3[1] + JALBERIOUtils.GetoutputSeperatorChar() + arr4[1];
                        JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "DiscoverMetasys", "outList[" + f1 + "]=<" + metasysDevices[f1] + ">");

                        f1++;
                        break;
                    }

                }

            }   //for (int j = 0; j < JALBERIOWebServices.MAX_METASYS_DEVICES && null != devName[j]; j++)

        }   //for (int i = 0; i < JALBERIOWebServices.MAX_METASYS_DEVICES && null != metasysDevices_fromTxt[i]; i++)

        for (int i = 0; i < JALBERIOWebServices.MAX_METASYS_DEVICES && null != metasysDevices[i]; i++)
        {
            JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "DiscoverMetasys", "outList[" + i + "]=<" + metasysDevices[i] + ">");
        }

        // Populate new file with new device list



        string[] filteredList = new string[JALBERIOWebServices.MAX_METASYS_DEVICES];
        int filteredIndex = 0;
        // A row containing either text anywhere in it is dropped from the returned list and the
        // file.
        string[] filteredOut = new string[] { ".BACnet", "Programming" };
        // Each entry starts with ';' and is tested as a substring, so it matches only type text
        // that directly follows a ';' in the row. Folder rows are dropped from the list here, but
        // the code below still records them in metasysFolders.
        string[] filteredOutTypes =  new string[]
        {
            ";Analog Alarm",
            ";BACnet",
            ";BACPE",
            ";Calendar",
            ";Device",
            ";ETH IP",
            ";Field Device",
            ";Field Bus",
            ";Folder",
            ";Binary Alarm",
            ";Global Data",
            ";Graphic",
            ";Group",
            ";Trend Log",
            ";Multistate Alarm",
            ";Trend Study",
            ";System",
        };

        // Folders with these names placed directly under the root folder are left out of
        // metasysFolders.
        string[] typeFolders = new string[]
        {
            "CRAC",
            "Chiller",
            "UPS",
            "PDU",
            "Generator",
            "Sensor",
            "Other",
        };

        bool proceed = true;
        int folderIndex = 0;
        bool folderOut = true;
        // The list filter and the folder recording are independent of each other. A row dropped by
        // the filter can still be recorded as a folder.
        for (int i = 0; i < JALBERIOWebServices.MAX_METASYS_DEVICES && null != metasysDevices[i]; i++)
        {
            proceed = true;
            for (int j = 0; j < filteredOut.Length; j++)
            {
                if(metasysDevices[i].IndexOf(filteredOut[j]) != -1)
                {
                    proceed = false;
                    break;
                }
            }
            if (proceed == true)
            {
                // filter out some folders we don't need to see in Tivoli

                for (int j = 0; j < filteredOutTypes.Length; j++)
                {
                    if (metasysDevices[i].IndexOf(filteredOutTypes[j]) != -1)
                    {
                        proceed = false;
                        break;
                    }
                }
            }
            if (proceed == true)
                filteredList[filteredIndex++] = metasysDevices[i];

            string base_folder = "/" + JALBERIOUtils.GetrootFolder() + JALBERIOUtils.GetoutputSeperatorChar(); // "/MyFolder;"
            string folder = null;
            string name = null;
            string type = null;
            // A row with fewer than three fields has no name or type and is never recorded as a
            // folder.
            string[] metaTempFlds = metasysDevices[i].Split(JALBERIOUtils.GetoutputSeperatorChar());
            folder = metaTempFlds[0];
            if(metaTempFlds.Length >= 3)
            {
                name = metaTempFlds[1];
                type = metaTempFlds[2];
            }
            // With root "Root", the row "NAE1/Root.CRAC|CRAC|Folder|..." matches the pattern
            // "/Root.CRAC|" and is not recorded. "NAE1/Root.CRAC.Unit1|Unit1|Folder|..." does not
            // match and is stored as "NAE1/Root.CRAC.Unit1|Unit1". The root folder itself is
            // excluded by the EndsWith test.
            if (type == "Folder" && folder.EndsWith("/"+JALBERIOUtils.GetrootFolder()) == false) // this folder DOES need to be seen in Tivoli
            {
                folderOut = true;
                for (int j = 0; j < typeFolders.Length; j++)
                {
                    string typeFolderPattern = "/" + JALBERIOUtils.GetrootFolder() + "." + typeFolders[j] + JALBERIOUtils.GetoutputSeperatorChar();
                    if (metasysDevices[i].IndexOf(typeFolderPattern) != -1) // NEGATIVE !
                    {
                        folderOut = false;
                        break;
                    }
                  
                }

                if (folderOut)
                {
                    // folderIndex starts at 0 on each call, so entries are written from the first
                    // slot of the shared array.
                    JALBERIOUtils.metasysFolders[folderIndex++] = folder + JALBERIOUtils.GetoutputSeperatorChar() + name;
                }

            }

        }

        for (int i = 0; i < JALBERIOWebServices.MAX_METASYS_DEVICES && null != filteredList[i]; i++)
        {
            JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "DiscoverMetasys", "outListFiltered[" + i + "]=<" + filteredList[i] + ">");
        }

        for (int i = 0; i < MAX_FOLDERS && null != JALBERIOUtils.metasysFolders[i]; i++)
        {
            JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "DiscoverMetasys", "JALBERIOUtils.metasysFolders[" + i + "]=<" + JALBERIOUtils.metasysFolders[i] + ">");
        }


        // The file is opened with append set to false, so its contents are replaced. The rows
        // written are the ones a later "use existing" call returns.
        System.IO.StreamWriter discoveryTxtFileWriter = new System.IO.StreamWriter(discoveryTxtFile, false);
        int f2 = 0;
        for (int i = 0; i < JALBERIOWebServices.MAX_METASYS_DEVICES && null != filteredList[i]; i++)
        {
            discoveryTxtFileWriter.WriteLine(filteredList[i]);
            f2++;
        }

        discoveryTxtFileWriter.Close();
        JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "DiscoverMetasys", "Exit. Found <" + f2 + "> devices");
        // The returned array has null after its last row.
        return filteredList;

    }

} // DiscoverMetasys



#region object type definitions based on ke6_devices.xml
//                                                            object type definitions from file
public class DeviceMeta
{
    public string deviceName;
    /// <summary>
    /// attrName, dataType, maximumLength and scale are parallel arrays: slot k in each describes
    /// the k-th labelled property. A null attrName marks the end.
    /// </summary>
    public string[] attrName;
    public string[] dataType;
    public string[] maximumLength;
    public string[] scale;
    public DeviceMeta()
    {
        // ReadDeviceXMLFile overwrites this with the device attribute right after construction.
        deviceName = "";
        attrName = new string[MAX_ATTRS_PER_DEVICE];
        dataType = new string[MAX_ATTRS_PER_DEVICE];
        maximumLength = new string[MAX_ATTRS_PER_DEVICE];
        scale = new string[MAX_ATTRS_PER_DEVICE];
    }
}

//                                                            object type definitions from file
public class UnitMeta
{
    /// <summary>
    /// Compared with SubnodeType.type to decide which subnodes get derived entries from this unit.
    /// </summary>
    public string unitName;
    public string pattern;
    /// <summary>
    /// Copied into the attrgrp of every derived Device built from this unit, and used in its
    /// fqattrname.
    /// </summary>
    public string attrgrp;
    public string[] attrName;
    public string[] TypeOfUnits;
    public string[] dataType;
    public string[] maximumLength;
    public string[] scale;
    /// <summary>
    /// Matched against a native device's metasysShortname. A null value ends the property scan for
    /// the unit in CreateMasterDeviceReference.
    /// </summary>
    public string[] deriveFromRef;
    /// <summary>
    /// Becomes the property field of the derived Device.
    /// </summary>
    public string[] deriveFromMetric;
    /// <summary>
    /// Either "AV" or "BV" selects a family of accepted object types; any other value matches no
    /// device.
    /// </summary>
    public string[] deriveFromObjectType;
    /// <summary>
    /// Filled by ReadDeviceXMLFile from the count of non-null attrName slots.
    /// </summary>
    public int totalAttrs;
    public UnitMeta()
    {
        unitName = "";
        pattern = "";
        attrgrp = "";
        attrName = new string[MAX_ATTRS_PER_UNIT];
        TypeOfUnits = new string[MAX_ATTRS_PER_UNIT];
        dataType = new string[MAX_ATTRS_PER_UNIT];
        maximumLength = new string[MAX_ATTRS_PER_UNIT];
        scale = new string[MAX_ATTRS_PER_UNIT];
        deriveFromRef = new string[MAX_ATTRS_PER_UNIT];
        deriveFromMetric = new string[MAX_ATTRS_PER_UNIT];
        deriveFromObjectType = new string[MAX_ATTRS_PER_UNIT];
        totalAttrs = 0;
    }
}

//                                                            object type definitions from file
public class SubnodeMeta
{
    /// <summary>
    /// Becomes SubnodeType.type, which in turn is compared with UnitMeta.unitName.
    /// </summary>
    public string subnodeName;
    /// <summary>
    /// A .NET regular expression tested against the text chosen by compareField in
    /// CreateMasterDeviceReference.
    /// </summary>
    public string pattern;
    /// <summary>
    /// Becomes SubnodeType.code. A two-character code changes how the affinity string is built.
    /// </summary>
    public string subnodeType;
    public SubnodeMeta()
    {
        subnodeName = "";
        pattern = "";
        subnodeType = "";
    }
}

//                                                            object type definitions from file
public class DeviceTypeMeta
{
    /// <summary>
    /// Filled from objtype elements in ReadDeviceXMLFile.
    /// </summary>
    public string name;
    public string objcode;
    public DeviceTypeMeta()
    {
        name = "";
        objcode = "";
    }
}

//                                                         object type definitions from file
public class DeviceType
{
    /// <summary>
    /// The full object name from the row's name field. Derived entries copy it from their native
    /// source.
    /// </summary>
    public string metasysName;
    /// <summary>
    /// Set equal to metasysName for native entries, and matched against UnitMeta.deriveFromRef when
    /// derived entries are built.
    /// </summary>
    public string metasysShortname;
    public string metasysObjectType;
    public string metasysDescription;
    public string metasysUnits;
    public string attrgrp;
    public string attrname;
    public string fqattrname;
    /// <summary>
    /// The cleaned folder name, shared by every object in the same folder. ProcessMappingFile
    /// leaves it unchanged.
    /// </summary>
    public string subnode;
    /// <summary>
    /// ProcessMappingFile matches this against the left side of each mapping line. Derived entries
    /// copy it, so one mapping line can apply to a native entry and all entries derived from it.
    /// </summary>
    public string reference;
    public string property;
    /// <summary>
    /// -1 for native entries. For derived entries it is the property's index in its unit
    /// definition.
    /// </summary>
    public int sequence;
    /// <summary>
    /// "native", "derived", or empty for Folder rows. ProcessMappingFile logs type and units
    /// mismatches only for "native".
    /// </summary>
    public string device_type;
    /// <summary>
    /// Stays null until ProcessMappingFile records the first valid mapping for this reference.
    /// </summary>
    public string mappedReference;
    public bool metasysObjectValid;
    public DeviceType()
    {
        metasysName = "";
        attrgrp = "";
        attrname = "";
        fqattrname = "";
        subnode = "";
        reference = "";
        property = "";
        sequence = -1;
        device_type = "";
        mappedReference = null;
        metasysObjectValid = true;
    }

}

//                                                         object type definitions from file
public class SubnodeType
{
    /// <summary>
    /// Unique within the Subnode array. It is the cleaned folder name shared by the devices in that
    /// folder.
    /// </summary>
    public string name;       
    public string type;
    public string code;
    public string msn;
    public string affinity;
    public string version;
    public string attrgrp;
    public SubnodeType()
    {
        name = "";
        type = "";
        code = "";
        msn = "";
        affinity = "";
        version = "";
        attrgrp = "";
    }
}
#endregion

/// <summary>
/// Returns an exactly sized array with one row per subnode whose attrgrp equals the argument, in
/// Subnode order. Each row is "Reserved", affinity, code, name, version and name, joined by the
/// output separator. For example, name "CRAC_A" with code "AB" gives
/// "Reserved|%IBM.KE6_AB|AB|CRAC_A|&lt;version&gt;|CRAC_A" when the separator is '|'.
/// </summary>
public static string[] CollectDiscoveryAttributeGroup(string attrgrp)
{
    // Sized to MAX_SUBNODES to match the Subnode array, so every subnode fits.
    string[] reservedArr = new string[MAX_SUBNODES]; // has to know about the array size above
    int count = 0;

    JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "CollectDiscoveryAttributeGroup", "Entry w/ attrgrp=<" + attrgrp + ">");

    for (int i = 0; Subnode[i] != null; i++)
    {
        JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "CollectDiscoveryAttributeGroup", "Checking Subnode["+i+"].name = <" + Subnode[i].name + ">  attrgrp=<"+Subnode[i].attrgrp+">");
        if (Subnode[i].attrgrp == attrgrp)
        {
            string reservedStr = "Reserved"  + JALBERIOUtils.GetoutputSeperatorChar() +
                                 Subnode[i].affinity + JALBERIOUtils.GetoutputSeperatorChar() +
                                 Subnode[i].code  + JALBERIOUtils.GetoutputSeperatorChar() +
                                 Subnode[i].name + JALBERIOUtils.GetoutputSeperatorChar() +
                                 Subnode[i].version + JALBERIOUtils.GetoutputSeperatorChar() +
                                 Subnode[i].name;
            JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "CollectDiscoveryAttributeGroup", "output=<"+reservedStr+">");
            reservedArr[count] = reservedStr;
            count++;
        }
    }

    int newCount = 0;
    // Counts the filled slots and copies them into a right-sized array. With no match the result
    // is a zero-length array rather than null.
    for (newCount = 0; reservedArr[newCount] != null; newCount++) { }
    string[] reservedRows = new string[newCount];
    for (int i = 0; i < newCount; i++)
        reservedRows[i] = reservedArr[i];

    JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "CollectDiscoveryAttributeGroup", "Exit w/ attrgrp=<" + attrgrp + ">");
    return reservedRows;

}



/// <summary>
/// Replaces every character in the set below with '_'. For the "Device" table it then appends 1, 2
/// and so on until duplicateDeviceName reports no clash. Any other table name is logged as
/// incorrect input, and the cleaned name is returned without the duplicate check.
/// </summary>
public static string MakeTEPCompatibleName(string array, string origName, string referenceItem)
{
    // '/' and '.' are not in this set and pass through unchanged.
    char[] tepIllegalChar = { '!', '$', '}', '{', ':', ';', ',', '|', '@', '#', '%', '^', '&', '*', '(', ')', '+', '=', '\\', '[', ']', '"', '?', '~', '\'', ' ' };

    JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "MakeTEPCompatibleName", "Entry w/ origName=<" + origName + ">");
    char[] names = origName.ToCharArray();

    for (int i = 0; i < names.Length; i++)
    {
        for (int j = 0; j < tepIllegalChar.Length; j++)
        {
            if (names[i] == tepIllegalChar[j])
                names[i] = '_';
        }
    }
    string newName = new string(names);

    if (array == "Device")
    {
        int dupCount = 1;
        string tmpNewName = newName;
        // The counter is appended to the cleaned base name each time rather than to the previous
        // attempt. "Floor 2#" becomes "Floor_2_", then "Floor_2_1", then "Floor_2_2" if those
        // names are already taken.
        while (duplicateDeviceName(tmpNewName, referenceItem))
            tmpNewName = newName + dupCount++;
        newName = tmpNewName;
    }
    else
    {
        JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "MakeTEPCompatibleName", "Incorrect input, array=<" + array + ">");
    }

    JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "MakeTEPCompatibleName", "Exit w/  newName= <" + newName + ">");            
    return newName;
}

/// <summary>
/// A name counts as a duplicate only if an existing Device uses it as its subnode and that device's
/// reference does not start with this object's folder path. Objects in the same folder can
/// therefore share one name, while a different folder that cleans to the same text gets a suffix.
/// </summary>
private static bool duplicateDeviceName(string name, string referenceItem)
{

    JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "duplicateDeviceName", "Entry w/ name=<" + name + ">");
    bool dupFound = false;

    int index = referenceItem.LastIndexOf(".");
    // The folder path is everything before the last '.'. For example, "NAE1/Root.Floor 2.Temp"
    // gives "NAE1/Root.Floor 2".
    string folderRef = referenceItem.Substring(0, index);  // Site/Device2.Device2_Folder.

    for(int i = 0; i < Device.Length && Device[i] != null; i++)
    {
        if(name == Device[i].subnode && Device[i].reference.StartsWith(folderRef) == false)
        {
            dupFound = true;
            break;
        }
    }

    JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "duplicateDeviceName", "Exit w/ dupFound=<"+dupFound+">" );
    return dupFound;

}




/// <summary>
/// With "use existing" and an existing discovery file, returns that file's rows. Otherwise it reads
/// the instance mapping file from agentBinDir and checks every line's format. Each accepted
/// reference is then queried for type, units and description, and the rows for objects that exist
/// are written to the discovery file and returned. Unlike DiscoverMetasys, it does not end the
/// process when nothing is found.
/// </summary>
public static string[] DiscoverMetasysUsingFile(string discoverytype, string agentBinDir, string siteDirector, string user, string pass)
{
    JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "DiscoverMetasysUsingFile", "Entry w/ agentBinDir=<" + agentBinDir+">");



    String[] tmpReadTxt = new String[JALBERIOWebServices.MAX_METASYS_DEVICES];
    String[] tmpReadMap = new String[JALBERIOWebServices.MAX_METASYS_DEVICES];

    String[] metasysDevices = new String[JALBERIOWebServices.MAX_METASYS_DEVICES];





    // open discovery file if exists and get metasysDevices from that ... "use existing"
    String discoveryTxtFile = null;
    // Same path as in DiscoverMetasys, so the "use existing" path returns rows this method wrote
    // earlier.
    discoveryTxtFile = agentBinDir + "/" + JALBERIOUtils.GetdiscoveryTxtFileBase() + "_" + JALBERIOUtils.GetinstanceName() + ".txt";
    JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "DiscoverMetasysUsingFile", "fqdiscoveryFile=<" + discoveryTxtFile + ">");
    if (discoverytype == "use existing")
    {
        if (System.IO.File.Exists(discoveryTxtFile))
        {
            string discoveryTxtFileLine = null;
            // Read ALL records before closing and save them.
            System.IO.StreamReader discoveryTxtFileReader = System.IO.File.OpenText(discoveryTxtFile);
            int i = 0;
            // Reading stops when the array is full, and the slots after the last line stay null.
            while ((discoveryTxtFileLine = discoveryTxtFileReader.ReadLine()) != null && i < metasysDevices.Length)
                    metasysDevices[i++] = discoveryTxtFileLine;
            discoveryTxtFileReader.Close();
            for (i = 0; i < metasysDevices.Length && metasysDevices[i] != null; i++)
            {
               JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG, filename, "DiscoverMetasysUsingFile", "From file <" + discoveryTxtFile + "> line[" + i + "]=<" + metasysDevices[i] + ">");
            }
            JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "DiscoverMetasysUsingFile", "Exit. used existing discovery file <" + discoveryTxtFile + ">");
            return metasysDevices;
        }
        else
        {
            JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG, filename, "DiscoverMetasysUsingFile", "Discovery file <" + discoveryTxtFile + "> not found.");
        }
    }


    // recreate the discovery file
    if (System.IO.File.Exists(discoveryTxtFile) == true)
    {
        JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG, filename, "DiscoverMetasysUsingFile", "Deleting and recreating discovery file <" + discoveryTxtFile + ">.");
        int deleteAttempts = 0;
        bool deleteSuccess = false;
        while (false == deleteSuccess & deleteAttempts < maxFileDeleteRetries)
        {
            try
            {
                System.IO.File.Delete(discoveryTxtFile);
                deleteSuccess = true;
            }
            catch (Exception e)
            {
                JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "DiscoverMetasysUsingFile", "Failed to delete file <" + discoveryTxtFile + "> on retry <" + deleteAttempts + "> of <" + maxFileDeleteRetries + ">");
                JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "DiscoverMetasysUsingFile", "File.Delete(" + discoveryTxtFile + ") returned exception: " + e);
                deleteSuccess = false;
                deleteAttempts++;
                System.Threading.Thread.Sleep(JALBERIOUtils.Sleep_1sec);
            }
        }
    }
    else
        JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG, filename, "DiscoverMetasysUsingFile", "Creating discovery file <" + discoveryTxtFile + ">.");



    // get the metasysMappingFile
    string metasysMappingFile = null;
    // The path is "<agentBinDir>/<mapping base>_<instance>.<extension>". ProcessMappingFile looks
    // for its file relative to the process working directory instead.
    metasysMappingFile = agentBinDir + "/" + JALBERIOUtils.GetmetasysMappingFileBase() + "_" + JALBERIOUtils.GetinstanceName() + "." + JALBERIOUtils.GetmetasysMappingFileExtension();
    JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "DiscoverMetasysUsingFile", "fqmappingFile=<" + metasysMappingFile + ">");
    if (System.IO.File.Exists(metasysMappingFile) == true)
    {
        string metasysMappingFileLine = null;
        System.IO.StreamReader metasysMappingFileReader = System.IO.File.OpenText(metasysMappingFile);
        int i = 0;
        // lineCount counts physical lines from 1, including skipped ones, so error messages point
        // to the actual line in the file.
        int lineCount= 1;
        while ((metasysMappingFileLine = metasysMappingFileReader.ReadLine()) != null && i < tmpReadMap.Length)
        {
            // Empty lines and lines beginning with '*' are skipped as comments.
            if(metasysMappingFileLine.Length == 0 || metasysMappingFileLine[0] == '*')
            {
                lineCount++;
                continue;
            }

            // arr[0] is the name the object is mapped to, and arr[1] is its reference. Fields
            // after the second are ignored.
            string[] arr = metasysMappingFileLine.Split(JALBERIOUtils.GetmetasysMappingFileDelimiter());
            if(arr.Length > 1)
            {
                bool proceed = true;

                string[] arr0 = arr[0].Split('.');
                // All three checks run, so one line can log several errors. "CRAC.CRAC_A.PF_TOTAL"
                // passes all of them. "Fan.F1.X" fails the type check, "CRAC.A" fails the segment
                // count, and any name containing '/' is rejected.
                if (arr0[0] != "Chiller" && arr0[0] != "CRAC" && arr0[0] != "PDU" && arr0[0] != "Generator" && arr0[0] != "UPS" && arr0[0] != "Sensor" && arr0[0] != "Other")
                {
                    JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "DiscoverMetasysUsingFile", "Mapping file <" + metasysMappingFile + "> line[" + lineCount + "]: <" + arr[0] + "> is malformed. The expected format is <device_type>.<device_name>.<object_name>, where device_type is Chiller, CRAC, PDU, Generator, Sensor, UPS, or Other. <" + arr0[0] + "> is not a valid type. Ignoring this line in the mapping file.");
                    proceed = false;
                }
                if(arr0.Length != 3)
                {
                    JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "DiscoverMetasysUsingFile", "Mapping file <" + metasysMappingFile + "> line[" + lineCount + "]: <" + arr[0] + "> is malformed. The expected format is <device_type>.<device_name>.<object_name>, for example CRAC.CRAC_A.PF_TOTAL. Ignoring this object.");
                    proceed = false;
                }
                if (arr[0].IndexOf("/") != -1)
                {
                    JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "DiscoverMetasysUsingFile", "Mapping file <" + metasysMappingFile + "> line[" + lineCount + "]: <" + arr[0] + "> contains an invalid forward slash. The expected format is <device_type>.<device_name>.<object_name>, for example CRAC.CRAC_A.PF_TOTAL. <device_type> must be a specific string, and <device_name> and <object_name> are user-defined, but some characters, like forward slash, are not allowed. Ignoring this object.");
                    proceed = false;
                }


                // The duplicate check compares only against lines already accepted. It logs a
                // warning but does not reject the line.
                for(int j = 0; j < tmpReadTxt.Length && tmpReadTxt[j] != null; j++)
                {
                    if(tmpReadTxt[j] == arr[1])
                    {
                        JALBERIOLogger.LogEntry(Global.LOW_ERROR, filename, "DiscoverMetasysUsingFile", "Mapping file <" + metasysMappingFile + "> line[" + lineCount + "]: the same Metasys object, <" + tmpReadTxt[j] + "> has been mapped to 2 Tivoli objects, <" + tmpReadMap[j] + "> and <" + arr[0] + ">. This may cause the Name field in the Detailed Device attribute group to be incorrect for one or both of these objects. Please correct this and restart the agent.");
                        break;
                    }
                }

                if(proceed)
                {
                    // Accepted lines go into the same index of two parallel arrays, so
                    // tmpReadTxt[i] is the reference for the name in tmpReadMap[i].
                    tmpReadTxt[i] = arr[1];
                    tmpReadMap[i] = arr[0];
                    i++;
                }


            }
            else
            {
                JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "DiscoverMetasysUsingFile", "fqmappingFile=<" + metasysMappingFile + "> line[" + lineCount + "] is not formated correctly. No delimiter of <" + JALBERIOUtils.GetmetasysMappingFileDelimiter() + "> was found. Line=<" + metasysMappingFileLine + ">");
            }
            lineCount++;

        }   //while ((metasysMappingFileLine = metasysMappingFileReader.ReadLine()) != null && i < tmpReadMap.Length)
        metasysMappingFileReader.Close();

        for (i = 0; i < tmpReadMap.Length && tmpReadMap[i] != null; i++)
        {
           JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG, filename, "DiscoverMetasysUsingFile", "From file <" + metasysMappingFile + "> tivoliDeviceName[" + i + "]=<" + tmpReadMap[i] + ">  metasysDeviceName[" + i + "]=<" + tmpReadTxt[i] + ">");
        }

    }
    else
    {
        JALBERIOLogger.LogEntry(Global.LOW_LOW_DEBUG, filename, "DiscoverMetasysUsingFile", "Mapping file <" + metasysMappingFile + "> not found.");
    }



    // Validate the existence of the Metasys object described in the mapping file
    String[] outList = new String[JALBERIOWebServices.MAX_METASYS_DEVICES];
    int outCount = 0;
    // Each accepted name is checked on the device. Its last dot segment becomes the object name
    // field; "CRAC.CRAC_A.PF_TOTAL" gives "PF_TOTAL".
    for (int i = 0; i < tmpReadMap.Length && tmpReadMap[i] != null; i++)
    {
        string[] arr = tmpReadMap[i].Split('.');
        string metasysObjName = arr[(arr.Length - 1)];

        // Now validate and obtain the Metasys Object Type.
        string[] arr2 = tmpReadTxt[i].Split('/');
        string metasysDeviceReference;
        string metasysReference;
        // The reference must contain exactly one '/', as in "NAE1/Root.Obj". The part before it is
        // the device to connect to. Any other shape is logged and skipped.
        if(arr2.Length == 2)
        {
            metasysDeviceReference = arr2[0];
            metasysReference = tmpReadTxt[i];
        }
        else
        {
            JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "DiscoverMetasysUsingFile", "metasysDeviceName[" + i + "]=<" + tmpReadTxt[i] + "> is malformed. The expected format is device_reference/reference. Ignoring this object.");
            continue;
        }

        // Call WebServices to verify the existence of the object, and also learn its Metasys Object Type
        soapClient = JALBERIOWebServices.SetupConnection(JALBERIOUtils.GetsiteDirector(), JALBERIOUtils.Getuser(), JALBERIOUtils.Getpass(), metasysDeviceReference, "ReadPropertyMultiple", false);

        string[] propList = new string[] { "Object Type", "Units", "Description" };
        string metasysObjectType = null;
        string metasysObjectUnits = null;
        string metasysObjectDesc = null;
        string[] retArr = JALBERIOWebServices.ReadPropertyMultiple(soapClient, JALBERIOUtils.GetsiteDirector(), JALBERIOUtils.Getuser(), JALBERIOUtils.Getpass(), metasysDeviceReference, metasysReference, propList);

        // A null result or "Object does not exist" drops the line, so only objects that exist
        // appear in the output.
        if (null == retArr)
        {
            JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "DiscoverMetasysUsingFile", "metasysDeviceName[" + i + "]=<" + tmpReadTxt[i] + "> does not exist. Ignoring this object.");
        }
        else
        {
            for (int i2 = 0; i2 < retArr.Length; i2++)
            {
                JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "DiscoverMetasysUsingFile", "retArr[" + i2 + "] = <" + retArr[i2] + ">");
            }
            JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "DiscoverMetasysUsingFile", "Validation of <" + metasysReference + ">  returned retArr.Length=<" + retArr.Length + ">");
            for (int i2 = 0; i2 < retArr.Length; i2++)
                JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "DiscoverMetasysUsingFile", "Validation of <" + metasysReference + ">  returned <" + retArr[i2] + ">");
            if (retArr[0] == "Object does not exist")
            {
                JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "DiscoverMetasysUsingFile", "The Metasys mapping file specifies the reference name of <"+metasysReference+"> however no Metasys object matches that name. Please confirm that the agent is configured to communicate with the same Metasys device as the mapping file is associated with.");
            }
            else
            {
                // The service returns the properties in propList order: type, units, description.
                // The row below puts description before units to match the five-field layout
                // CreateMasterDeviceReference splits.
                metasysObjectType  = retArr[0];
                metasysObjectUnits = retArr[1];
                metasysObjectDesc  = retArr[2];
                outList[outCount] = tmpReadMap[i] + JALBERIOUtils.GetoutputSeperatorChar() + metasysObjName + JALBERIOUtils.GetoutputSeperatorChar() + metasysObjectType + JALBERIOUtils.GetoutputSeperatorChar() + metasysObjectDesc + JALBERIOUtils.GetoutputSeperatorChar() + metasysObjectUnits;
                JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "DiscoverMetasysUsingFile", "outList[" + outCount + "]=<" + outList[outCount] + ">");
                outCount++;
            }
        }   //if [retArr == null]      
      

    }   //for (int i = 0; i < tmpReadMap.Length && tmpReadMap[i] != null; i++)



    // The mapped objects were found, so store their info in discoveryTxtFile
    System.IO.StreamWriter discoveryTxtFileWriter = new System.IO.StreamWriter(discoveryTxtFile, false);
    int outListCount = 0;
    for (int i = 0; i < outList.Length && null != outList[i]; i++)
    {
        discoveryTxtFileWriter.WriteLine(outList[i]);
        outListCount++;
    }
    discoveryTxtFileWriter.Close();
    JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "DiscoverMetasysUsingFile", "Exit. Found <" + outListCount + "> devices");
    return outList;

} //DiscoverMetasysUsingFile(string discoverytype, string agentBinDir, string siteDirector, string user, string pass)



/// <summary>
/// Looks first for "&lt;base&gt;_&lt;instance&gt;.&lt;ext&gt;", then for
/// "&lt;base&gt;.&lt;ext&gt;", relative to the working directory, and returns quietly when neither
/// exists. On each mapping line, every Device whose reference equals the left side gets the right
/// side as its mappedReference, provided validation passes or is turned off. Only the first valid
/// mapping for a reference is kept.
/// </summary>
private static void ProcessMappingFile()
{
    JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ProcessMappingFile", "Entry");

    string metasysMappingFile = null;
    metasysMappingFile = JALBERIOUtils.GetmetasysMappingFileBase() + "_" + JALBERIOUtils.GetinstanceName() + "." + JALBERIOUtils.GetmetasysMappingFileExtension();
    if (false == System.IO.File.Exists(metasysMappingFile))
    {
        metasysMappingFile = JALBERIOUtils.GetmetasysMappingFileBase() + "." + JALBERIOUtils.GetmetasysMappingFileExtension();
        if (false == System.IO.File.Exists(metasysMappingFile))
        {
            JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ProcessMappingFile", "Exit");
            return;
        }
    }
    JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "ProcessMappingFile", "Using Metasys mapping file <" + metasysMappingFile + ">");

    string metasysMappingFileLine = null;
    System.IO.StreamReader metasysMappingFileReader    = null;
    try
    {
        // The file can disappear between the Exists check and this open. That case is logged and
        // the method returns.
        metasysMappingFileReader = new System.IO.StreamReader(metasysMappingFile);
    }
    catch (System.IO.FileNotFoundException e)
    {
        JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "ProcessMappingFile", "Mapping file <" + metasysMappingFile + "> cannot be opened for reading.");
        JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ProcessMappingFile", "exception: " + e);
        JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ProcessMappingFile", "Exit");
        return;
    }
    catch (Exception e)
    {
        JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "ProcessMappingFile", "StreamReader(" + metasysMappingFile + ") failed with " + e);
        JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ProcessMappingFile", "Exit");
        return;
    }


    char delim = JALBERIOUtils.GetmetasysMappingFileDelimiter();
    try
    {
    while ((metasysMappingFileLine = metasysMappingFileReader.ReadLine()) != null)
    {
        JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "ProcessMappingFile", "file <"+metasysMappingFile+"> line = <"+metasysMappingFileLine+">");
        if(metasysMappingFileLine.Length == 0 || metasysMappingFileLine[0] == '*')
        {
            JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "ProcessMappingFile", "skipping comment line");
            continue;
        }

        string[] arr = metasysMappingFileLine.Split(delim);
        if (arr.Length < 2)
        {
            JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "ProcessMappingFile", "file <" + metasysMappingFile + "> line = <" + metasysMappingFileLine + "> is not formated correctly. No delimiter of <" + delim + "> was found. Ignoring this line.");
            continue;
        }

        // Spaces are trimmed from both ends of each side. Outside file-based mode, a name without
        // '/' is prefixed with JALBERIOWebServices.metasysDevice + "/" so that it can equal a
        // discovered reference. File-based references contain no '/', so they are left as written.
        string tivName = arr[0].TrimEnd(' ').TrimStart(' ');
        if (tivName.IndexOf("/") == -1 && false == JALBERIOUtils.GetuseFileBasedDiscovery())
            tivName = JALBERIOWebServices.metasysDevice + "/" + tivName;

        // The reference side always gets the device prefix when it lacks '/'. "Root.Floor2.Temp"
        // becomes "<metasysDevice>/Root.Floor2.Temp".
        string metasysName = arr[1].TrimEnd(' ').TrimStart(' ');
        if (metasysName.IndexOf("/") == -1)
            metasysName = JALBERIOWebServices.metasysDevice + "/" + metasysName;

        bool deviceFound = false;
        bool objectExists = false;
        string objectType = null;
        string objectUnits = null;
        // The server is queried once per line, before the Device scan, and the result applies to
        // every entry that matches.
        if (JALBERIOUtils.GetmetasysMappingFileValidation())
            ValidateReference(metasysName, ref objectExists, ref objectType, ref objectUnits);

        // The scan does not stop at the first match, so native and derived entries sharing this
        // reference are all handled.
        for (int iDev = 0; iDev < Device.Length && Device[iDev] != null; iDev++)
            if (Device[iDev].reference == tivName)
            {
                deviceFound = true;

                bool validMapping = true;
                if (JALBERIOUtils.GetmetasysMappingFileValidation())
                {
                    // If validation found no object, objectType stays null. ObjectTypeCompatible
                    // then returns false, and the mapping is rejected for every matching entry.
                    if (false == ObjectTypeCompatible(Device[iDev].metasysObjectType, objectType))
                    {
                        if (Device[iDev].device_type == "native") // no point to log this for derived attributes, the user can't act on it
                            JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "ProcessMappingFile", "The Metasys mapping file specifies the Tivoli reference name of <" + tivName + "> be mapped to the real reference <" + metasysName + "> however the Tivoli object has a type of <" + Device[iDev].metasysObjectType + ">  and the real object has a type of <" + objectType + ">. This is an incompatible mapping, and will be ignored. Please map the Tivoli object to a compatible object type");
                        validMapping = false;
                    }
                    // Units must be exactly the same string.
                    if (false == UnitsCompatible(Device[iDev].metasysUnits, objectUnits))
                    {
                        if (Device[iDev].device_type == "native") // no point to log this for derived attributes, the user can't act on it
                             JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "ProcessMappingFile", "The Metasys mapping file specifies the Tivoli reference name of <" + tivName + "> be mapped to the real reference <" + metasysName + "> however the Tivoli object has units of <" + Device[iDev].metasysUnits + ">  and the real object has units of <" + objectUnits + ">. This is an incompatible mapping, and will be ignored. Please map the Tivoli object to an object of like units");                          
                        validMapping = false;
                    }
                }

                if (validMapping)
                {
                    // The first valid mapping for an entry wins. Later valid lines for the same
                    // reference are logged and ignored.
                    if (null == Device[iDev].mappedReference)
                        Device[iDev].mappedReference = metasysName;
                    else
                        JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "ProcessMappingFile", "The Metasys mapping file specifies the Tivoli reference name of <" + tivName + "> be mapped to the real reference <" + metasysName + "> however the Tivoli object has already been mapped to <" + Device[iDev].mappedReference + ">, so this mapping entry will be ignored.");
                }

            }

        if(false == deviceFound)
            JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "ProcessMappingFile", "The Metasys mapping file specifies the Tivoli reference name of <" + tivName + "> however no object that was discovered matches that name. Please confirm that the agent is configured to communicate with the same Metasys device as the mapping file is associated with.");

    }   //while ((metasysMappingFileLine = metasysMappingFileReader.ReadLine()) != null)
    }
    finally
    {
        // The reader is closed even when a validation call or log write throws.
        metasysMappingFileReader.Close();
    }

    for (int i = 0; i < Device.Length && Device[i] != null; i++)
    {
        JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "ProcessMappingFile", "Device[" + i + "] attrgrp=<" + Device[i].attrgrp + "> attrname=<" + Device[i].attrname + "> device_type=<" + Device[i].device_type + "> fqattrname=<" + Device[i].fqattrname + "> mappedReference=<" + Device[i].mappedReference + "> metasysDescription=<" + Device[i].metasysDescription + "> metasysName=<" + Device[i].metasysName + "> metasysObjectType=<" + Device[i].metasysObjectType + "> metasysObjectValid=<" + Device[i].metasysObjectValid + "> metasysShortname=<" + Device[i].metasysShortname + "> metasysUnits=<" + Device[i].metasysUnits + "> property=<" + Device[i].property + "> reference=<" + Device[i].reference + "> sequence=<" + Device[i].sequence + "> subnode=<" + Device[i].subnode + ">");
    }

    JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ProcessMappingFile", "Exit");
    return;

}   //ProcessMappingFile();





/// <summary>
/// All three outputs are reset first, so a null reply or a missing object leaves objectExists false
/// and type and units null. The part before the first '/' names the device to connect to, and
/// Object Type and Units are read for the full reference.
/// </summary>
private static void ValidateReference(string reference, ref bool objectExists, ref string objectType, ref string objectUnits)
{
    JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ValidateReference", "Entry w/ reference=<" + reference + ">");
    objectExists = false;
    objectType  = null;
    objectUnits = null;


    // assumes "Site|Host|Dev:Subnode:Folder.ObjName"

    string[] arr = reference.Split('/');
    string Dev = arr[0];


    // Call WebServices to verify the existence of the object, and also learn its Metasys Object Type
    soapClient = JALBERIOWebServices.SetupConnection(JALBERIOUtils.GetsiteDirector(), JALBERIOUtils.Getuser(), JALBERIOUtils.Getpass(), Dev, "ReadPropertyMultiple", false);

    string[] propList = new string[] { "Object Type", "Units" };
    string[] retArr = JALBERIOWebServices.ReadPropertyMultiple(soapClient, JALBERIOUtils.GetsiteDirector(), JALBERIOUtils.Getuser(), JALBERIOUtils.Getpass(), Dev, reference, propList);

    if (null != retArr)
    {
        for (int i = 0; i < retArr.Length; i++)
        {
            JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "ValidateReference", "retArr[" + i + "] = <" + retArr[i] + ">");
        }
        JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "ValidateReference", "Validation of <" + reference + ">  returned retArr.Length=<" + retArr.Length + ">");
        for (int i = 0; i < retArr.Length; i++)
            JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "ValidateReference", "Validation of <" + reference + ">  returned <" + retArr[i] + ">");
        // The service signals a missing object by returning this text in the first slot rather
        // than by returning null.
        if (retArr[0] == "Object does not exist")
        {
            JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "ValidateReference", "The Metasys mapping file specifies the reference name of <" + reference + "> however no Metasys object matches that name. Please confirm that the agent is configured to communicate with the same Metasys device as the mapping file is associated with.");
        }
        else
        {
            objectExists = true;
            // The reply follows propList order, so slot 0 is the type and slot 1 is the units.
            objectType  = retArr[0];
            objectUnits = retArr[1];
        }
    }

    JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ValidateReference", "Exit  w/ reference=<" + reference + ">  objectExists=<"+objectExists+">  objectType=<"+objectType+">  objectUnits=<"+objectUnits+">");
}   //ValidateReference




/// <summary>
/// Two types are compatible only when both belong to the same family: analog (AV, AI, AO) or
/// binary/multistate/schedule (BV, BI, BO, MV, MI, MO, Schedule). "AI" against "AO" is true, "AI"
/// against "BI" is false, and a null type is never compatible. Schedule counts here but is not
/// accepted by the derived-entry rule in CreateMasterDeviceReference.
/// </summary>
private static bool ObjectTypeCompatible(string objTypeTivoli, string objTypeReal)
{
    bool compatible = false;
    JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ObjectTypeCompatible", "Entry");
    JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ObjectTypeCompatible", "Comparing <" + objTypeTivoli + "> to <" + objTypeReal + ">");
    if (objTypeTivoli == "AV" || objTypeTivoli == "AI" || objTypeTivoli == "AO")
        if (objTypeReal == "AV" || objTypeReal == "AI" || objTypeReal == "AO")
            compatible = true;
    if (objTypeTivoli == "BV" || objTypeTivoli == "BI" || objTypeTivoli == "BO" || objTypeTivoli == "MV" || objTypeTivoli == "MI" || objTypeTivoli == "MO" || objTypeTivoli == "Schedule")
        if (objTypeReal == "BV" || objTypeReal == "BI" || objTypeReal == "BO" || objTypeReal == "MV" || objTypeReal == "MI" || objTypeReal == "MO" || objTypeReal == "Schedule")
            compatible = true;
    JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ObjectTypeCompatible", "Returning <" + compatible + ">");
    JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "ObjectTypeCompatible", "Exit");
    return compatible;
}


/// <summary>
/// Exact string equality, case-sensitive, so "degF" and "DEGF" differ. Two null values count as
/// equal.
/// </summary>
private static bool UnitsCompatible(string unitsTivoli, string unitsReal)
{
    bool compatible = false;
    JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "UnitsCompatible", "Entry");
    JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "UnitsCompatible", "Comparing <" + unitsTivoli + "> to <" + unitsReal + ">");
    if(unitsTivoli == unitsReal)
       compatible = true;
    JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "UnitsCompatible", "Returning <" + compatible + ">");
    JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "UnitsCompatible", "Exit");
    return compatible;
}







/// <summary>
/// Writes "&lt;agentBinDir&gt;/&lt;device XML base&gt;_&lt;instance&gt;.xml" with one self-closing
/// device element per Device entry, up to the first null slot. The index attribute holds the array
/// position. The old file is deleted first with the same retry loop used for the discovery file.
/// </summary>
static void CreateDeviceXML()
{
    JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "CreateDeviceXML", "Entry");

    // create device.xml - delete first
    string deviceXMLFile = null;
    deviceXMLFile = JALBERIOUtils.GetagentBinDir() + "/" + JALBERIOUtils.GetdeviceXMLFileBase() + "_" + JALBERIOUtils.GetinstanceName() + ".xml";
    if (System.IO.File.Exists(deviceXMLFile))
    {
        JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "CreateDeviceXML", "Deleting an existing deviceXML file =<" + deviceXMLFile + ">");
        int deleteAttempts = 0;
        bool deleteSuccess = false;
        while (false == deleteSuccess & deleteAttempts < maxFileDeleteRetries)
        {
            try
            {
                System.IO.File.Delete(deviceXMLFile);
                JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "CreateDeviceXML", "Deleted <" + deviceXMLFile + ">");
                deleteSuccess = true;
            }
            catch (Exception e)
            {
                JALBERIOLogger.LogEntry(Global.NORMAL_ERROR, filename, "CreateDeviceXML", "Failed to delete file <" + deviceXMLFile + "> on retry <" + deleteAttempts + "> of <" + maxFileDeleteRetries + ">");
                JALBERIOLogger.LogEntry(Global.LOW_DEBUG, filename, "CreateDeviceXML", "File.Delete(" + deviceXMLFile + ") returned exception: " + e);
                deleteSuccess = false;
                deleteAttempts++;
                System.Threading.Thread.Sleep(JALBERIOUtils.Sleep_1sec);
            }
        }
    }
    // File.CreateText creates the file, or overwrites it if the deletes above did not succeed.
    System.IO.StreamWriter deviceXMLFileWriter = System.IO.File.CreateText(deviceXMLFile);
    for (int index = 0; Device[index] != null; index++)
    {
        string devPrint = "<device device_type=\"" + Device[index].device_type + "\"";
        devPrint += " index=\"" + index + "\"";
        // SecurityElement.Escape encodes the XML special characters in free-text values such as
        // names, descriptions, units and references. device_type, object type, attrgrp, attrname,
        // fqattrname and property are written as stored.
        devPrint += " metasysName=\"" + System.Security.SecurityElement.Escape(Device[index].metasysName) + "\"";
        devPrint += " metasysDescription=\"" + System.Security.SecurityElement.Escape(Device[index].metasysDescription) + "\"";
        devPrint += " metasysUnits=\"" + System.Security.SecurityElement.Escape(Device[index].metasysUnits) + "\"";
        devPrint += " subnode=\"" + System.Security.SecurityElement.Escape(Device[index].subnode) + "\"";
        devPrint += " metasysShortname=\"" + System.Security.SecurityElement.Escape(Device[index].metasysShortname) + "\"";
        devPrint += " metasysObjectType=\"" + Device[index].metasysObjectType + "\"";
        devPrint += " attrgrp=\"" + Device[index].attrgrp + "\"";
        devPrint += " attrname=\"" + Device[index].attrname + "\"";
        devPrint += " fqattrname=\"" + Device[index].fqattrname + "\"";
        devPrint += " reference=\"" + System.Security.SecurityElement.Escape(Device[index].reference) + "\"";
        devPrint += " mappedReference=\"" + System.Security.SecurityElement.Escape(Device[index].mappedReference) + "\"";
        devPrint += " property=\"" + Device[index].property + "\"";
        devPrint += " sequence=\"" + Device[index].sequence + "\"";
        devPrint += " />";
        deviceXMLFileWriter.WriteLine(devPrint);
    }
    deviceXMLFileWriter.Close();

    JALBERIOLogger.LogEntry(Global.XTREMELY_LOW_DEBUG, filename, "CreateDeviceXML", "Exit");

    return;
}


} // JALBERIODiscovery

} // namespace TaldeLio
