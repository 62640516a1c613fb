// Stand-in for Windows.System.Profile.HardwareIdentification and
// Windows.Security.ExchangeActiveSyncProvisioning.EasClientDeviceInformation: ids made from a hash of
// this machine's /etc/machine-id (or its name where that file is missing).
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Windows.Storage.Streams;

namespace Windows.System.Profile
{
    public static class HardwareIdentification
    {
        internal static byte[] MachineHash()
        {
            string machine = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
            return SHA256.HashData(Encoding.UTF8.GetBytes(machine));
        }

        /// <summary>
        /// 4-byte records (2-byte component type, 2-byte value) for the processor (1), disk (3)
        /// and BIOS (9).
        /// </summary>
        public static HardwareToken GetPackageSpecificToken(IBuffer nonce)
        {
            byte[] hash = MachineHash();
            ushort[] components = { 1, 3, 9 };
            byte[] records = new byte[components.Length * 4];
            for (int i = 0; i < components.Length; ++i)
            {
                BitConverter.GetBytes(components[i]).CopyTo(records, i * 4);
                Array.Copy(hash, i * 2, records, i * 4 + 2, 2);
            }
            return new HardwareToken { Id = new Storage.Streams.Buffer(records) };
        }
    }

    public sealed class HardwareToken
    {
        public IBuffer Id { get; internal set; }
    }
}

namespace Windows.Security.ExchangeActiveSyncProvisioning
{
    public sealed class EasClientDeviceInformation
    {
        public Guid Id { get; } = new Guid(Windows.System.Profile.HardwareIdentification.MachineHash().AsSpan(0, 16));
    }
}
