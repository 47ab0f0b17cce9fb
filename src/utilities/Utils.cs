using System;
using System.Diagnostics;
using System.Net;

namespace utilities
{
    public class Utils
    {
        /// <summary>
        /// Dash form of the 48-bit MAC number, e.g. 0x001122334455 gives "00-11-22-33-44-55".
        /// </summary>
        public static string ConvertUInt64ToMacString(ulong mac)
        {
            byte[] bytes = BitConverter.GetBytes(mac);
            Array.Reverse(bytes);
            return BitConverter.ToString(bytes, 2, 6);
        }

        /// <summary>
        /// Inverse of ConvertUInt64ToMacString; an empty MAC gives 0.
        /// </summary>
        public static ulong ConvertMacStringToUInt64(string mac)
        {
            if (string.IsNullOrEmpty(mac))
            {
                return 0;
            }
            return Convert.ToUInt64(mac.Replace("-", string.Empty), 16);
        }

        /// <summary>
        /// Dotted text of an address whose bytes are held in memory order.
        /// </summary>
        public static string ConvertUInt32ToIPv4String(uint ip)
        {
            return new IPAddress(BitConverter.GetBytes(ip)).ToString();
        }

        public static class Log
        {
            public static void Debug(string message) { Write("DEBUG", message); }
            public static void Info(string message) { Write("INFO", message); }
            public static void Warning(string message) { Write("WARNING", message); }
            public static void Error(string message) { Write("ERROR", message); }
            public static void Fatal(string message) { Write("FATAL", message); }

            /// <summary>
            /// Keeps the first and last character of a network name and masks the rest.
            /// </summary>
            public static string ObfuscateAPname(string name)
            {
                if (name == null || name.Length <= 2)
                {
                    return name == null ? null : new string('*', name.Length);
                }
                return name[0] + new string('*', name.Length - 2) + name[name.Length - 1];
            }

            /// <summary>
            /// Keeps the first part of an address and masks the others, e.g. "10.*.*.*".
            /// </summary>
            public static string ObfuscateIPAddress(string ip)
            {
                if (ip == null)
                {
                    return null;
                }
                string[] parts = ip.Split('.');
                for (int i = 1; i < parts.Length; i++)
                {
                    parts[i] = "*";
                }
                return string.Join(".", parts);
            }

            private static void Write(string level, string message)
            {
                Trace.WriteLine($"{DateTime.Now:O} {level} {message}");
            }
        }
    }
}
