/*
 * Reads the installer's record from JSON with DataContractJsonSerializer, which matches the
 * DataMember names to keys, then checks the fields. A caller therefore gets either a complete
 * record or a FormatException with a short reason. Placeholder builds a record directly, without
 * those checks.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;

namespace Syrero.Setup.Logic
{
    /// <summary>The record of the embedded installer, payload.json.</summary>
    [DataContract]
    public sealed class PayloadInfo
    {
        [DataMember(Name = "name")] public string Name = "";
        [DataMember(Name = "version")] public string Version = "";
        [DataMember(Name = "file")] public string File = "";
        [DataMember(Name = "bytes")] public long Bytes;
        [DataMember(Name = "sha256")] public string Sha256 = "";
        /// <summary>
        /// 0 means not recorded.
        /// </summary>
        [DataMember(Name = "installedBytes")] public long InstalledBytes;
        [DataMember(Name = "exe")] public string Exe = "";
        [DataMember(Name = "folderName")] public string FolderName = "";
        [DataMember(Name = "registryKey")] public string RegistryKey = "";
        [DataMember(Name = "built")] public string Built = "";

        /// <summary>Throws FormatException with a short reason when the text is not a valid
        /// record.</summary>
        public static PayloadInfo Parse(string json)
        {
            PayloadInfo p;
            try
            {
                using (MemoryStream s = new MemoryStream(Encoding.UTF8.GetBytes(json ?? "")))
                {
                    // Malformed text makes the serializer throw SerializationException, which is
                    // rewrapped below. The literal null reads as a null object instead and fails
                    // the next check.
                    p = (PayloadInfo)new DataContractJsonSerializer(typeof(PayloadInfo)).ReadObject(s);
                }
            }
            catch (SerializationException)
            {
                throw new FormatException("it is not a JSON object with the expected fields");
            }
            if (p == null)
            {
                throw new FormatException("it is not a JSON object");
            }
            // The serializer leaves absent keys null, whatever the initializers say.
            p.Name = p.Name ?? "";
            p.Version = p.Version ?? "";
            p.File = p.File ?? "";
            p.Sha256 = p.Sha256 ?? "";
            p.Exe = p.Exe ?? "";
            p.FolderName = p.FolderName ?? "";
            p.RegistryKey = p.RegistryKey ?? "";
            p.Built = p.Built ?? "";
            // Each pair is a key name and its value, so the message names the JSON key, and
            // whitespace alone counts as empty. Sha256 is checked by pattern below, while Built
            // and InstalledBytes may be absent.
            foreach (string[] field in new[] { new[] { "name", p.Name }, new[] { "version", p.Version }, new[] { "file", p.File }, new[] { "exe", p.Exe }, new[] { "folderName", p.FolderName }, new[] { "registryKey", p.RegistryKey } })
            {
                if (field[1].Trim().Length == 0)
                {
                    throw new FormatException(field[0] + " is empty");
                }
            }
            if (p.Bytes <= 0)
            {
                throw new FormatException("bytes is not above 0");
            }
            // Requires exactly 64 hexadecimal digits in either case. An absent key has become ""
            // above and fails here.
            if (!Regex.IsMatch(p.Sha256, "^[0-9a-fA-F]{64}$"))
            {
                throw new FormatException("sha256 is not 64 hex digits");
            }
            return p;
        }

        /// <summary>What a build with no installer shows and uses.</summary>
        public static PayloadInfo Placeholder()
        {
            // Version, File and Sha256 stay empty and Bytes stays 0, so this record would not pass
            // Parse.
            return new PayloadInfo { Name = "Syrero Cowork", Exe = "Syrero Cowork.exe", FolderName = "Syrero Cowork" };
        }
    }
}
