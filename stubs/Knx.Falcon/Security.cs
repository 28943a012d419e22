// Replacement for the Falcon SDK: the KNX Secure keys. KNX Data Secure encryption is NOT done by the
// replacement: the keys are loaded and the callers choose their path by them, but telegrams go out plain
// and received telegrams are never secure (GroupEventArgs.IsSecure is false).
//
// The keyring is the replacement's own plain text file, one entry a line (blank lines and lines starting
// with # are skipped):
//   password <SHA-256 of the keyring password (UTF-8), hex>
//   group <main/middle/sub> <group key, hex>
//   device <area.line.device> <tool key, hex>
// Loading checks the password against the password line and throws when it does not match or is missing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Knx.Falcon.DataSecurity
{
    internal static class Keyring
    {
        /// <summary>The keyring's entries as (kind, address, key) after the password check.</summary>
        internal static List<(string Kind, string Address, byte[] Key)> Read(string path, SecureString password)
        {
            var entries = new List<(string, string, byte[])>();
            string passwordHash = null;
            foreach (string line in File.ReadAllLines(path))
            {
                string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0 || parts[0].StartsWith('#')) continue;
                if (parts[0] == "password" && parts.Length == 2) passwordHash = parts[1];
                else if ((parts[0] == "group" || parts[0] == "device") && parts.Length == 3) entries.Add((parts[0], parts[1], Convert.FromHexString(parts[2])));
                else throw new InvalidDataException("Bad keyring line: " + line);
            }
            string given = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(new NetworkCredential("", password).Password ?? "")));
            if (passwordHash == null || !string.Equals(passwordHash, given, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("Wrong keyring password");
            return entries;
        }
    }

    public class GroupCommunicationSecurity
    {
        private readonly Dictionary<GroupAddress, byte[]> keys = new();

        public static GroupCommunicationSecurity Load(string path, SecureString password)
        {
            var security = new GroupCommunicationSecurity();
            foreach (var entry in Keyring.Read(path, password))
                if (entry.Kind == "group") security.keys[GroupAddress.Parse(entry.Address)] = entry.Key;
            return security;
        }

        /// <summary>The group key of the address, null when the address has no key.</summary>
        public byte[] this[GroupAddress address] => keys.TryGetValue(address, out byte[] key) ? key : null;
    }

    public class DeviceCommunicationSecurity
    {
        internal readonly Dictionary<IndividualAddress, byte[]> ToolKeys = new();

        public static DeviceCommunicationSecurity LoadToolKeys(string path, SecureString password)
        {
            var security = new DeviceCommunicationSecurity();
            foreach (var entry in Keyring.Read(path, password))
                if (entry.Kind == "device") security.ToolKeys[new IndividualAddress(entry.Address)] = entry.Key;
            return security;
        }
    }
}
