/*
 * Holds a device's production record as string fields, each tagged with a short key, and converts
 * it to and from either a 512-byte checksummed block or a plain key=value text file. Parsing
 * builds a new instance, reads the serial number separately in the binary case, then passes each
 * "key=value" entry to SetPropertyValue, which finds the matching field by reflection. GetBytes
 * writes the layout that Create(Byte[]) reads: 16 MD5 bytes, a little-endian length of 512 at
 * offsets 16 to 19, then ASCII text from offset 20, padded with 0xFF. The Fill methods set groups
 * of fields from production-line values before a block is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

using EvteFen.Devices.Zalbevan1Devices;

namespace EvteFen.Devices.Zalbevan2Devices
{
    public class Zalbevan2DeviceProductionData
    {
        /// <summary>
        /// Gives a property its short text key. Properties without this attribute are ignored by
        /// parsing, writing and both name lookups.
        /// </summary>
        private class ProductionFieldAttribute : Attribute
        {
            public string Name { get; }

            public ProductionFieldAttribute(string name)
            {
                this.Name = name;
            }
        }

        /// <summary>
        /// The serial number is written as a zero-terminated prefix rather than as an entry, but an
        /// "SN=" entry in the text still sets it when parsing.
        /// </summary>
        [ProductionField("SN")]
        public String DeviceSerialNumber { get; private set; } = "";

        [ProductionField("DM")]
        public String DeviceModel { get; private set; } = "";

        [ProductionField("DT")]
        public String DeviceType { get; private set; } = "";

        [ProductionField("DV")]
        public String DeviceVersionNumber { get; private set; } = "";

        [ProductionField("VT")]
        public String VersionText { get; private set; } = "";

        [ProductionField("MY")]
        public String ManufacturingYear { get; private set; } = "";

        [ProductionField("MW")]
        public String ManufacturingWeek { get; private set; } = "";

        [ProductionField("CI")]
        public String ComputerId { get; private set; } = "";

        [ProductionField("SQ")]
        public String SequenceNumber { get; private set; } = "";

        [ProductionField("PB")]
        public String ProductionBatch { get; private set; } = "";

        [ProductionField("HV")]
        public String CoreHardwareVersion { get; private set; } = "";

        [ProductionField("IV")]
        public String IoHardwareVersion { get; private set; } = "";

        [ProductionField("RV")]
        public String RfHardwareVersion { get; private set; } = "";

        [ProductionField("RT")]
        public String RfHardwareType { get; private set; } = "";

        [ProductionField("SC")]
        public String CoreSoftwareVersion { get; private set; } = "";

        [ProductionField("SI")]
        public String IoSoftwareVersion { get; private set; } = "";

        [ProductionField("SR")]
        public String RfSoftwareVersion { get; private set; } = "";

        [ProductionField("T1")]
        public String Lcd1Type { get; private set; } = "";

        [ProductionField("XL")]
        public String Lcd1LeftXOffset { get; private set; } = "";

        [ProductionField("YL")]
        public String Lcd1LeftYOffset { get; private set; } = "";

        [ProductionField("XM")]
        public String Lcd1MiddleXOffset { get; private set; } = "";

        [ProductionField("YM")]
        public String Lcd1MiddleYOffset { get; private set; } = "";

        [ProductionField("XR")]
        public String Lcd1RightXOffset { get; private set; } = "";

        [ProductionField("YR")]
        public String Lcd1RightYOffset { get; private set; } = "";

        [ProductionField("T2")]
        public String Lcd2Type { get; private set; } = "";

        [ProductionField("X2")]
        public String Lcd2XOffset { get; private set; } = "";

        [ProductionField("Y2")]
        public String Lcd2YOffset { get; private set; } = "";

        [ProductionField("WT")]
        public String WheelType { get; private set; } = "";

        [ProductionField("ET")]
        public String EncoderType { get; private set; } = "";

        [ProductionField("KL")]
        public String KeyboardLayout { get; private set; } = "";

        [ProductionField("ST")]
        public String SelfTestMask { get; private set; } = "";

        [ProductionField("BT")]
        public String BluetoothEnabled { get; private set; } = "";

        [ProductionField("MS")]
        public String MassStorageEnabled { get; private set; } = "";

        [ProductionField("RE")]
        public String IxtelinEditionId { get; private set; } = "";

        [ProductionField("RH")]
        public String IxtelinHardwareId { get; private set; } = "";

        /// <summary>
        /// Checks the key table by reflection on every construction, including each Parse. Keys are
        /// compared after upper-casing, so "sn" and "SN" would count as duplicates and throw.
        /// </summary>
        public Zalbevan2DeviceProductionData()
        {
            var names = new List<String>();
            var properties = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            for (var i = 0; i < properties.Length; i++)
            {
                var attribute = properties[i].GetCustomAttribute<ProductionFieldAttribute>();
                if (attribute == null)
                {
                    continue;
                }
                var name = attribute.Name.ToUpper();
                if (names.Contains(name))
                {
                    throw new Exception("Duplicate production data field '" + name + "'");
                }
                names.Add(name);
            }
        }

        /// <summary>
        /// Binary block with checksum and serial prefix. Returns null for null input or when any
        /// header check fails.
        /// </summary>
        public static Zalbevan2DeviceProductionData Create(Byte[] data) => Parse(data, true);

        /// <summary>
        /// Reads the file as plain entries with no checksum or serial prefix, so the serial can
        /// only come from an "SN=" entry. File read errors propagate.
        /// </summary>
        public static Zalbevan2DeviceProductionData Create(String configFileName) => Parse(File.ReadAllBytes(configFileName), false);

        private static Zalbevan2DeviceProductionData Parse(Byte[] data, Boolean hasMd5Checksum)
        {
            if (data == null)
            {
                return null;
            }

            var text = "";
            var deviceProduction = new Zalbevan2DeviceProductionData();

            if (hasMd5Checksum)
            {
                // A short block is padded with 0xFF to 512 bytes, the same fill GetBytes uses, so
                // a block missing its trailing fill hashes like the full one. Longer input is kept
                // as it is.
                if (data.Length < 512)
                {
                    var oldLength = data.Length;
                    Array.Resize(ref data, 512);
                    for (var i = oldLength; i < 512; i++)
                    {
                        data[i] = 0xFF;
                    }
                }
                Byte[] md5Hash;
                using (var md5 = MD5.Create())
                {
                    md5Hash = md5.ComputeHash(data, 16, data.Length - 16);    // hash on the data following the checksum
                }
                // Compares the computed hash with the first 16 bytes of the block, where GetBytes
                // stores it.
                if (!md5Hash.IsEqualTo(data, 0, md5Hash.Length))                // check MD5
                {
                    Tracer.Warning("Production block is corrupted");
                    return null;
                }
                // 0x00,0x02,0x00,0x00 read little endian is 0x200 = 512, the only length accepted
                // and the value GetBytes writes.
                if ((data[16] != 0x00)                                          // total length, little endian
                    || (data[17] != 0x02)
                    || (data[18] != 0x00)
                    || (data[19] != 0x00))
                {
                    Tracer.Warning("Found unknown device self test result");
                    return null;
                }

                // Offset 20 holds the first serial character. Zero means an empty serial and 0xFF
                // means no text was written.
                if (data[20] == 0x00 || data[20] == 0xFF)                       // invalid SN
                {
                    Tracer.Warning("Device SN is invalid");
                    return null;
                }

                // Counts bytes from offset 20 up to the first 0xFF. For example, 30 text bytes
                // followed by fill give 30.
                var endOfTextIndex = 0;
                for (var i = 20; i < data.Length; i++)
                {
                    if (data[i] == 0xFF)
                    {
                        break;
                    }
                    endOfTextIndex++;
                }
                text = Encoding.ASCII.GetString(data, 20, endOfTextIndex);      // text ends at the first fill byte
                // read zero terminated serial number
                var cursor = 0;
                // Copies at most 61 serial characters, stopping at the zero byte. With
                // "AB12\0DM=x," the serial becomes "AB12", cursor ends at 4, and Substring(5)
                // leaves "DM=x,".
                while (text[cursor] != '\0' && cursor < 61)
                {
                    deviceProduction.DeviceSerialNumber += text[cursor];
                    cursor++;
                }
                text = text.Substring(cursor + 1);                              // skip terminating zero
            }
            else
            {
                text = Encoding.ASCII.GetString(data);
            }

            // configuration
            var entries = text.Split(new[] { ',', '^', }, StringSplitOptions.RemoveEmptyEntries);
            // Entries are split on ',' or '^' and empty pieces are dropped, so the trailing comma
            // GetBytes writes adds nothing. A value containing either character is cut at that
            // point.
            for (var i = 0; i < entries.Length; i++)
            {
                var line = entries[i];
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                // Entries whose first non-blank character is '#' are treated as comments.
                if (line.Trim()[0] == '#')
                {
                    continue;
                }
                // Splitting only at the first '=' lets a value contain further '=' characters.
                // Entries without '=' are skipped.
                var keyValue = line.SplitByFirst('=');
                if (keyValue.Length != 2)
                {
                    continue;
                }
                var key = keyValue[0].Trim();
                var value = keyValue[1].Trim();
                // Unknown keys change nothing. A key that appears twice keeps the later value.
                deviceProduction.SetPropertyValue(key, value);
            }
            return deviceProduction;
        }

        /// <summary>
        /// Builds the block that Create(Byte[]) parses. Throws when the text exceeds the space
        /// after the header.
        /// </summary>
        public Byte[] GetBytes()
        {
            Byte[] data;
            var sb = new StringBuilder();

            // SN, zero terminated
            sb.Append(this.DeviceSerialNumber);
            sb.Append('\0');

            // save properties
            var properties = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            for (var i = 0; i < properties.Length; i++)
            {
                var property = properties[i];
                var attribute = property.GetCustomAttribute<ProductionFieldAttribute>();
                if (attribute != null)
                {
                    var name = attribute.Name;
                    // SN is already written above as the zero-terminated prefix.
                    if (name.EqualsNoCase("SN"))
                    {
                        continue;
                    }
                    if (property.GetValue(this) is String value)
                    {
                        // Each field is written as "KEY=value," using the declared key. Empty
                        // values are kept, so an empty model gives "DM=,".
                        sb.Append($"{name}={value},");
                    }
                }
            }

            var configData = Encoding.ASCII.GetBytes(sb.ToString());

            data = new Byte[512];
            // Bytes left unused stay 0xFF, which Parse reads as the end of the text.
            data.Fill((Byte)0xFF);
            // 512 bytes minus the 20-byte header leaves 492 bytes for the text.
            if (configData.Length > 512 - 20)
            {
                throw new Exception("Production data too long");
            }
            // header: total length, little endian
            data[19] = (Byte)((data.Length >> 24) & 0xFF);
            data[16] = (Byte)((data.Length >> 0) & 0xFF);
            data[18] = (Byte)((data.Length >> 16) & 0xFF);
            Buffer.BlockCopy(configData, 0, data, 20, configData.Length);       // SN and properties
            data[17] = (Byte)((data.Length >> 8) & 0xFF);
            // MD5 hash
            using (var md5 = MD5.Create())
            {
                // The hash covers bytes 16 to 511 (header, text and fill) and is stored in bytes 0
                // to 15, where Parse recomputes and compares it.
                var hash = md5.ComputeHash(data, 16, data.Length - 16);         // start: after the checksum
                Buffer.BlockCopy(hash, 0, data, 0, hash.Length);
            }

            return data;
        }

        /// <summary>
        /// Returns property names such as DeviceModel, not short keys. These names are what
        /// GetPropertyValue accepts.
        /// </summary>
        public String[] GetPropertyNames()
        {
            var properties = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            var keys = new List<String>();
            for (var i = 0; i < properties.Length; i++)
            {
                var property = properties[i];
                var attribute = property.GetCustomAttribute<ProductionFieldAttribute>();
                if (attribute != null)
                {
                    keys.Add(property.Name);
                }
            }
            return keys.ToArray();
        }

        /// <summary>
        /// Matches either the short key or the property name, ignoring case, and sets the first
        /// matching property. No match leaves the object unchanged.
        /// </summary>
        private void SetPropertyValue(String key, String value)
        {
            var properties = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            for (var i = 0; i < properties.Length; i++)
            {
                var property = properties[i];
                var attribute = property.GetCustomAttribute<ProductionFieldAttribute>();
                if (attribute != null)
                {
                    if (attribute.Name.EqualsNoCase(key))
                    {
                        property.SetValue(this, value);
                        return;
                    }
                    if (property.Name.EqualsNoCase(key))
                    {
                        property.SetValue(this, value);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Matches by property name only, ignoring case. A short key such as "DM", or an unknown
        /// name, returns null.
        /// </summary>
        public String GetPropertyValue(String propertyName)
        {
            var properties = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            for (var i = 0; i < properties.Length; i++)
            {
                var property = properties[i];
                var attribute = property.GetCustomAttribute<ProductionFieldAttribute>();
                if (attribute != null)
                {
                    if (property.Name.EqualsNoCase(propertyName))
                    {
                        return property.GetValue(this) as String;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// ComputerId and SequenceNumber are set before validation, so a false return leaves those
        /// two changed while year, week and serial stay as they were. DeviceVersionNumber must have
        /// two dot-separated parts that each fit a byte; for example, "3.1" gives subtype 3 and
        /// revision 1. ProductionBatch must parse as a UInt16 (0 to 65535).
        /// </summary>
        public Boolean FillGenericData(Byte computerId, Byte year, Byte weekNumber, UInt16 sequenceNumber)
        {
            this.ComputerId = computerId.ToString();
            this.SequenceNumber = sequenceNumber.ToString();
            var splitDeviceVersion = this.DeviceVersionNumber.SplitCsv('.');
            if (splitDeviceVersion.Length != 2)
            {
                return false;
            }
            if (!Byte.TryParse(splitDeviceVersion[0], out var deviceSubtypeByte))
            {
                return false;
            }
            if (!Byte.TryParse(splitDeviceVersion[1], out var hardwareRevisionByte))
            {
                return false;
            }
            if (!UInt16.TryParse(this.ProductionBatch, out var productionBatch))
            {
                return false;
            }
            this.ManufacturingYear = year.ToString();
            this.ManufacturingWeek = weekNumber.ToString();
            var deviceSubtypeString = this.DeviceType.Replace("Zalbevan", "");
            var sn = new SerialNumber16(deviceSubtypeByte, hardwareRevisionByte, year, weekNumber, computerId, sequenceNumber, productionBatch, Zalbevan1DeviceSubType.Unknown);
            // The subtype text produced by SerialNumber16 is replaced by DeviceType with "Zalbevan"
            // removed.
            this.DeviceSerialNumber = sn.ToString().Replace(sn.DeviceSubTypeString, deviceSubtypeString);
            return true;
        }

        /// <summary>
        /// Copies the left, middle and right offsets of the first display as decimal text and
        /// always returns true. The second display fields and both type fields are left untouched.
        /// </summary>
        public Boolean FillDisplayCalibrationData(Zalbevan2DeviceDisplayCalibration calibrationData)
        {
            this.Lcd1LeftXOffset = calibrationData.GetDx(Zalbevan2DeviceDisplayType.Left).ToString();
            this.Lcd1LeftYOffset = calibrationData.GetDy(Zalbevan2DeviceDisplayType.Left).ToString();
            this.Lcd1MiddleXOffset = calibrationData.GetDx(Zalbevan2DeviceDisplayType.Middle).ToString();
            this.Lcd1MiddleYOffset = calibrationData.GetDy(Zalbevan2DeviceDisplayType.Middle).ToString();
            this.Lcd1RightXOffset = calibrationData.GetDx(Zalbevan2DeviceDisplayType.Right).ToString();
            this.Lcd1RightYOffset = calibrationData.GetDy(Zalbevan2DeviceDisplayType.Right).ToString();
            return true;
        }

        /// <summary>
        /// Values are stored as given and true is always returned. A null value makes GetBytes
        /// leave that field out, because the "is String" match fails on null.
        /// </summary>
        public Boolean FillSoftwareVersionData(String coreSoftwareVersion, String ioSoftwareVersion, String rfSoftwareVersion)
        {
            this.CoreSoftwareVersion = coreSoftwareVersion;
            this.IoSoftwareVersion = ioSoftwareVersion;
            this.RfSoftwareVersion = rfSoftwareVersion;
            return true;
        }

        /// <summary>
        /// Stores both numbers as decimal text, keeping a minus sign for negative values, and
        /// always returns true.
        /// </summary>
        public Boolean FillIxtelinData(Int32 ixtelinEditionId, Int32 ixtelinHardwareId)
        {
            this.IxtelinEditionId = ixtelinEditionId.ToString();
            this.IxtelinHardwareId = ixtelinHardwareId.ToString();
            return true;
        }
    }
}
