using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace RKSVComComplete
{
    /// <summary>
    /// Machine code from the processor's identity as the system reports it, without WMI.
    /// </summary>
    public static class CpuID
    {
        /// <summary>
        /// Base64 of the SHA-256 over the processor's identity: 32 bytes, the same on every call on
        /// one machine.
        /// </summary>
        public static string GetMachineCode()
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                return Convert.ToBase64String(sha256.ComputeHash(Encoding.UTF8.GetBytes(GetProcessorIdentity())));
            }
        }

        private static string GetProcessorIdentity()
        {
            if (File.Exists("/proc/cpuinfo"))
            {
                // The first processor's vendor, family, model and stepping (x86), or implementer,
                // architecture, variant, part and revision (ARM).
                string[] keys = { "vendor_id", "cpu family", "model", "model name", "stepping",
                                  "CPU implementer", "CPU architecture", "CPU variant", "CPU part", "CPU revision" };
                var firstProcessor = File.ReadLines("/proc/cpuinfo").TakeWhile(line => line.Trim().Length > 0);
                return string.Join(";", firstProcessor.Where(line => keys.Contains(line.Split(':')[0].Trim())));
            }
            return Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") + ";" + Environment.GetEnvironmentVariable("PROCESSOR_REVISION");
        }
    }
}
