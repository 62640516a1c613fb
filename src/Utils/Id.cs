/*
 * Produces two identifiers for this machine. DeviceId comes from the Exchange ActiveSync client
 * device information and is cached after the first read. HardwareId is built from the
 * package-specific hardware token. That token is read as 4-byte records, each a 2-byte component
 * type followed by a 2-byte value, and the processor, disk and BIOS values are joined into one
 * string.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Security.ExchangeActiveSyncProvisioning;
using Windows.System.Profile;

namespace MeltaRa.Utils
{
	public sealed class Id
	{
		private const int ProcessorComponent = 1;
		private const int DiskComponent = 3;
		private const int BiosComponent = 9;

		private Guid deviceId = Guid.Empty;

		public string DeviceId
		{
			get
			{
				if (deviceId == Guid.Empty)
				{
					var info = new EasClientDeviceInformation();
					deviceId = info.Id;
				}
				return deviceId.ToString();
			}
		}

		public string HardwareId
		{
			get
			{
				byte[] result = HardwareIdentification.GetPackageSpecificToken(null).Id.ToArray();
				// Only whole 4-byte records are read. Trailing bytes are ignored.
				int itemCount = result.Length / 4;
				string[] hardwareIds = new string[10];
				Array.Clear(hardwareIds, 0, hardwareIds.Length);

				for (int i = 0; i < itemCount; ++i)
				{
					int componentType = BitConverter.ToUInt16(result, i * 4);
					// Types of 10 or above are skipped. Several records of one type are joined
					// with dashes; for example, two disk records give "AB12-CD34".
					if (componentType < hardwareIds.Length)
					{
						if (!string.IsNullOrEmpty(hardwareIds[componentType]))
						{
							hardwareIds[componentType] += "-";
						}

						hardwareIds[componentType] += BitConverter.ToString(result, i * 4 + 2, 2).Replace("-", "");
					}
				}

				// A missing component becomes 0000, so the result always has the
				// processor-disk-BIOS shape, for example 0000-AB12-0000.
				string processorId = (string.IsNullOrEmpty(hardwareIds[ProcessorComponent]) ? "0000" : hardwareIds[ProcessorComponent]);
				string diskId = (string.IsNullOrEmpty(hardwareIds[DiskComponent]) ? "0000" : hardwareIds[DiskComponent]);
				string biosId = (string.IsNullOrEmpty(hardwareIds[BiosComponent]) ? "0000" : hardwareIds[BiosComponent]);

				return processorId + "-" + diskId + "-" + biosId;
			}
		}
	}
}
