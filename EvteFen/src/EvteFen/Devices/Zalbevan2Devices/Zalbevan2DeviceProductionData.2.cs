/*
 * Holds a device's production record as a set of string fields, each tagged with a short code, and
 * converts it to and from a fixed 256-byte block. Both Create overloads go through Parse. For
 * device bytes, Parse pads the block, checks its MD5 hash and header, and then reads the serial
 * number followed by code[value@ entries. For a config file, Parse reads the text as entries only,
 * with no header. SetPropertyValue matches each entry to a property by name or code, and GetBytes
 * writes the fields back in the layout Parse expects; the Fill methods set groups of fields from
 * other data beforehand.
 */
using System;
using System.Reflection;

namespace EvteFen.Devices.Zalbevan2Devices
{
    public class Zalbevan2DeviceProductionData
    {
        /// <summary>
        /// Tags a property with the short code used as its key in the serialized text; the
        /// constructor requires these codes to be unique ignoring case.
        /// </summary>
        private class ProductionFieldAttribute : Attribute
        {
            public string Name { get; }

            public ProductionFieldAttribute(String name)
            {
                this.Name = name;
            }
        }

        /// <summary>
        /// Every field starts as an empty string and has a private setter, so only Parse,
        /// SetPropertyValue and the Fill methods change it; GetBytes writes DeviceSerialNumber
        /// first on its own and the rest as code entries.
        /// </summary>
        [ProductionField("SN")] public String      DeviceSerialNumber { get; private set; } = "";
        [ProductionField("DM")] public String      DeviceModel { get; private set; } = "";
        [ProductionField("DT")] public String      DeviceType { get; private set; } = "";
        [ProductionField("DV")] public String      DeviceVersionNumber { get; private set; } = "";
        [ProductionField("VT")] public String      VersionText { get; private set; } = "";
        [ProductionField("MY")] public String      ManufacturingYear { get; private set; } = "";
        [ProductionField("MW")] public String      ManufacturingWeek { get; private set; } = "";
        [ProductionField("CI")] public String      ComputerId { get; private set; } = "";
        [ProductionField("SQ")] public String      SequenceNumber { get; private set; } = "";
        [ProductionField("PB")] public String      ProductionBatch { get; private set; } = "";
        [ProductionField("HV")] public String      CoreHardwareVersion { get; private set; } = "";
        [ProductionField("IV")] public String      IoHardwareVersion { get; private set; } = "";
        [ProductionField("RV")] public String      RfHardwareVersion { get; private set; } = "";
        [ProductionField("RT")] public String      RfHardwareType { get; private set; } = "";
        [ProductionField("SC")] public String      CoreSoftwareVersion { get; private set; } = "";
        [ProductionField("SI")] public String      IoSoftwareVersion { get; private set; } = "";
        [ProductionField("SR")] public String      RfSoftwareVersion { get; private set; } = "";
        [ProductionField("T1")] public String      Lcd1Type { get; private set; } = "";
        [ProductionField("XL")] public String      Lcd1LeftXOffset { get; private set; } = "";
        [ProductionField("YL")] public String      Lcd1LeftYOffset { get; private set; } = "";
        [ProductionField("XM")] public String      Lcd1MiddleXOffset { get; private set; } = "";
        [ProductionField("YM")] public String      Lcd1MiddleYOffset { get; private set; } = "";
        [ProductionField("XR")] public String      Lcd1RightXOffset { get; private set; } = "";
        [ProductionField("YR")] public String      Lcd1RightYOffset { get; private set; } = "";
        [ProductionField("T2")] public String      Lcd2Type { get; private set; } = "";
        [ProductionField("X2")] public String      Lcd2XOffset { get; private set; } = "";
        [ProductionField("Y2")] public String      Lcd2YOffset { get; private set; } = "";
        [ProductionField("WT")] public String      WheelType { get; private set; } = "";
        [ProductionField("ET")] public String      EncoderType { get; private set; } = "";
        [ProductionField("KL")] public String      KeyboardLayout { get; private set; } = "";
        [ProductionField("ST")] public String      SelfTestMask { get; private set; } = "";
        [ProductionField("BT")] public String      BluetoothEnabled { get; private set; } = "";
        [ProductionField("MS")] public String      MassStorageEnabled { get; private set; } = "";
        [ProductionField("RE")] public String      IxtelinEditionId { get; private set; } = "";
        [ProductionField("RH")] public String      IxtelinHardwareId { get; private set; } = "";

        /// <summary>
        /// Checks the codes on every construction, including each Parse; two properties whose codes
        /// match after ToUpper throw before any data is read.
        /// </summary>
        public Zalbevan2DeviceProductionData()
        {
            var names = new System.Collections.Generic.List<string>();

            foreach (var prop in GetType().GetProperties(System.Reflection.BindingFlags.Default | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
            {
                var attr = prop.GetCustomAttribute<ProductionFieldAttribute>();
                if (attr == null)
                {
                    continue;
                }

                var name = attr.Name.ToUpper();
                if (names.Contains(name))
                {
                    throw new Exception("Duplicate production data field name '" + name + "'");
                }

                names.Add(name);
            }
        }

        /// <summary>
        /// Reads a raw block from the device, which must carry the hash and header that GetBytes
        /// writes; returns null when either check fails.
        /// </summary>
        public static Zalbevan2DeviceProductionData Create(byte[] data)
        {
            return Parse(data, true);
        }

        /// <summary>
        /// Reads a whole text file as entries only; no hash or header is checked, so the serial
        /// number has to be given as an SN or DeviceSerialNumber entry.
        /// </summary>
        public static Zalbevan2DeviceProductionData Create(String configFileName)
        {
            return Parse(System.IO.File.ReadAllBytes(configFileName), false);
        }

        /// <summary>
        /// Returns null for a null array; when b is false the device-only steps (padding, hash,
        /// header, leading serial number) are skipped.
        /// </summary>
        private static Zalbevan2DeviceProductionData Parse(byte[] a, Boolean b)
        {
            String[] array;

            if (a == null)
            {
                return null;
            }

            var data = "";
            var result = new Zalbevan2DeviceProductionData();

            // Add serial number when reading from device
            if (b)
            {
                // A short block is padded to 0x100 bytes with 0xFF, the same fill GetBytes leaves
                // in unused space, so the hash is taken over the same span it was written for.
                if (a.Length < 0x100)
                {
                    var len = a.Length;
                    Array.Resize(ref a, 0x100);
                    for (var i = len; i < 0x100; i++)
                    {
                        a[i] = 0xFF;
                    }
                }

                // The first 16 bytes hold the MD5 hash of everything from offset 0x10 onward; a
                // mismatch logs a warning and returns null.
                using (var md5 = System.Security.Cryptography.MD5.Create())
                {
                    var crc = md5.ComputeHash(a, 0x10, a.Length - 0x10);
                    if (!crc.IsEqualTo(a, 0, crc.Length))
                    {
                        Tracer.Warning("Device production data structure CRC mismatch");
                        return null;
                    }
                }

                // Check protocol type
                if (a[0x10] != 0x00 || a[0x11] != 0x01 || a[0x12] != 0x00 || a[0x13] != 0x00)
                {
                    // Reached when bytes 0x10-0x13 are not 00 01 00 00, the 0x100 block length
                    // GetBytes stores low byte first.
                    Tracer.Warning("Unknown device production data structure");
                    return null;
                }

                // Check for serial number FF terminator
                if (a[0x14] == 0x00 || a[0x14] == 0xFF)
                {
                    // Reached when the serial number is empty, that is, its first byte is already
                    // a terminator.
                    Tracer.Warning("Malformed device production data structure");
                    return null;
                }

                // Find device serial number FF terminator
                var end = 0x14;
                // The scan stops at the first 0xFF; if none is found, end reaches a.Length and the
                // rest of the block is taken.
                for (; end < a.Length; end++)
                {
                    if (0xFF == a[end])
                    {
                        break;
                    }
                }

                // This text holds the serial number, a NUL, then the code[value@ entries.
                data = System.Text.Encoding.ASCII.GetString(a, 0x14, end - 0x14);

                var index = 0x00;
                // The serial number ends at the first NUL and is capped at 0x3D (61) characters.
                for (; index < data.Length && data[index] != '\0' && index < 0x3D; index++)
                {
                    result.DeviceSerialNumber += data[index];
                }

                // Skips the NUL and keeps the entries; Math.Min keeps Substring in range when
                // nothing follows, leaving an empty string.
                data = data.Substring(Math.Min(index + 0x01, data.Length));
            }
            else
            {
                data = System.Text.Encoding.ASCII.GetString(a);
            }

            // Entries end with a newline (0x0A) or '@' (0x40), so file lines and device entries
            // split the same way; empty pieces are dropped.
            var lines = data.Split(new char[] { (Char)0x0A, (Char)0x40 },
                                   StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }

                // Lines starting with '#' (0x23) are comments.
                if ((Char)0x23 == line.Trim()[0x00])
                {
                    continue;
                }

                // Key and value are separated by the first '[' (0x5B), as GetBytes writes them;
                // pieces that do not give exactly two parts are skipped.
                array = line.SplitByFirst((Char)0x5B);

                if (array.Length != 0x02)
                {
                    continue;
                }

                var key = array[0x00].Trim();
                var value = array[0x01].Trim();

                // Unknown keys change nothing; a repeated key leaves the last value.
                result.SetPropertyValue(key, value);
            }

            return result;
        }

        /// <summary>
        /// Builds the block Parse reads back when b is true: hash at 0x00, length at 0x10, serial
        /// number and entries from 0x14, and 0xFF filling the rest. Parse matches entries by key,
        /// so their order here does not matter to it.
        /// </summary>
        public byte[] GetBytes()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(DeviceSerialNumber);
            sb.Append('\0');

            foreach (var prop in GetType().GetProperties(System.Reflection.BindingFlags.Default | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
            {
                var attr = prop.GetCustomAttribute<ProductionFieldAttribute>();
                if (attr != null)
                {
                    var name = attr.Name;

                    // SN is skipped because the serial number was already written ahead of the
                    // NUL.
                    if (!name.EqualsNoCase("SN"))
                    {
                        // A field set to null fails this pattern and is left out.
                        if (prop.GetValue(this) is String val)
                        {
                            sb.Append($"{name}[{val}@");
                        }
                    }
                }
            }

            var src = System.Text.Encoding.ASCII.GetBytes(sb.ToString());

            var dst = new Byte[0x100];
            dst.Fill(0xFF);

            // 0xEC is the room between offset 0x14 and the end of the 0x100-byte block.
            if (src.Length > 0xEC)
            {
                throw new Exception("String too long");
            }

            // Stores 0x100 low byte first, giving 00 01 00 00 at 0x10-0x13, the header Parse
            // requires.
            dst[0x13] = (Byte)(dst.Length >> 24 & 0xFF);
            dst[0x12] = (Byte)(dst.Length >> 16 & 0xFF);
            dst[0x11] = (Byte)(dst.Length >> 8 & 0xFF);
            dst[0x10] = (Byte)(dst.Length & 0xFF);

            Buffer.BlockCopy(src, 0x00, dst, 0x14, src.Length);

            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                // Hashed after the text is copied in, so the hash covers the final bytes
                // 0x10-0xFF.
                var crc = md5.ComputeHash(dst, 0x10, dst.Length - 0x10);
                Buffer.BlockCopy(crc, 0x00, dst, 0x00, crc.Length);
            }

            return dst;
        }

        /// <summary>
        /// Returns C# property names, not the short codes; Parse also accepts each of these names
        /// as a key.
        /// </summary>
        public string[] GetPropertyNames()
        {
            var result = new System.Collections.Generic.List<string>();

            foreach (var prop in GetType().GetProperties(System.Reflection.BindingFlags.Default | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
            {
                var attr = prop.GetCustomAttribute<ProductionFieldAttribute>();
                if (attr != null)
                {
                    result.Add(prop.Name);
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Compares the key with the property name or its code through EqualsNoCase; the first
        /// match is set and the loop stops.
        /// </summary>
        private void SetPropertyValue(String key, String value)
        {
            foreach (var prop in this.GetType().GetProperties(System.Reflection.BindingFlags.Default | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
            {
                var attr = prop.GetCustomAttribute<ProductionFieldAttribute>();
                if (attr == null)
                {
                    continue;
                }

                if (!prop.Name.EqualsNoCase(key) && !attr.Name.EqualsNoCase(key))
                {
                    continue;
                }

                prop.SetValue(this, value);
                return;
            }
        }

        /// <summary>
        /// Looks up by property name only, not by code; returns null when no tagged property has
        /// that name.
        /// </summary>
        public String GetPropertyValue(String propertyName)
        {
            foreach (var prop in this.GetType().GetProperties(System.Reflection.BindingFlags.Default | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
            {
                if (prop.Name.EqualsNoCase(propertyName))
                {
                    var attr = prop.GetCustomAttribute<ProductionFieldAttribute>();
                    if (attr != null)
                    {
                        return prop.GetValue(this) as String;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// ComputerId and SequenceNumber are set before the checks, so they stay changed even when
        /// false is returned. DeviceVersionNumber must be two byte values, for example "3,7" gives
        /// type 3 and id 7, and ProductionBatch must parse as UInt16.
        /// </summary>
        public Boolean FillGenericData(Byte computerId, Byte year, Byte weekNumber, UInt16 sequenceNumber)
        {
            this.ComputerId = computerId.ToString();
            this.SequenceNumber = sequenceNumber.ToString();

            var versionParts = this.DeviceVersionNumber.SplitCsv(',');
            if (versionParts.Length != 0x02)
            {
                return false;
            }

            if (!Byte.TryParse(versionParts[0x00], out var deviceTypeId))
            {
                return false;
            }

            if (!Byte.TryParse(versionParts[0x01], out var deviceId))
            {
                return false;
            }

            if (!UInt16.TryParse(this.ProductionBatch, out var productionBatchId))
            {
                return false;
            }

            // Year and week are written only after every check has passed.
            this.ManufacturingYear = year.ToString();
            this.ManufacturingWeek = weekNumber.ToString();

            var serial = new Zalbevan1Devices.SerialNumber16(deviceTypeId, deviceId, year, weekNumber, computerId, sequenceNumber, productionBatchId, Zalbevan1Devices.Zalbevan1DeviceSubType.Config);
            // A DeviceType of "LC_ABC" gives "ABC", which replaces each occurrence of the serial's
            // sub type text in the serial string.
            var parsedName = this.DeviceType.Replace("LC_", "");

            this.DeviceSerialNumber = serial.ToString().Replace(serial.DeviceSubTypeString, parsedName);

            return true;
        }

        /// <summary>
        /// Sets only the left, middle and right Lcd1 offsets on each axis; the Lcd2 fields keep
        /// their values. Always returns true.
        /// </summary>
        public Boolean FillDisplayCalibrationData(Zalbevan2DeviceDisplayCalibration calibrationData)
        {
            var x = calibrationData.GetDx(Zalbevan2DeviceDisplayType.Left);
            this.Lcd1LeftXOffset = x.ToString();

            x = calibrationData.GetDx(Zalbevan2DeviceDisplayType.Right);
            this.Lcd1RightXOffset = x.ToString();

            x = calibrationData.GetDx(Zalbevan2DeviceDisplayType.Middle);
            this.Lcd1MiddleXOffset = x.ToString();

            var y = calibrationData.GetDy(Zalbevan2DeviceDisplayType.Left);
            this.Lcd1LeftYOffset = y.ToString();

            y = calibrationData.GetDy(Zalbevan2DeviceDisplayType.Right);
            this.Lcd1RightYOffset = y.ToString();

            y = calibrationData.GetDy(Zalbevan2DeviceDisplayType.Middle);
            this.Lcd1MiddleYOffset = y.ToString();

            return true;
        }

        /// <summary>
        /// A null passed here is stored, and GetBytes then leaves that field out.
        /// </summary>
        public Boolean FillSoftwareVersionData(String coreSoftwareVersion, String ioSoftwareVersion, String rfSoftwareVersion)
        {
            this.CoreSoftwareVersion = coreSoftwareVersion;
            this.IoSoftwareVersion = ioSoftwareVersion;
            this.RfSoftwareVersion = rfSoftwareVersion;
            return true;
        }

        /// <summary>
        /// The ids are stored as decimal text, like every other field.
        /// </summary>
        public Boolean FillIxtelinData(Int32 ixtelinEditionId, Int32 ixtelinHardwareId)
        {
            this.IxtelinEditionId = ixtelinEditionId.ToString();
            this.IxtelinHardwareId = ixtelinHardwareId.ToString();
            return true;
        }
    }
}
