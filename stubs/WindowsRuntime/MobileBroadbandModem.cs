// Stand-in for the modem device, Windows.Networking.NetworkOperators.MobileBroadbandModem.
// Env MODEM_SIM_ICCID: unset, no modem; empty, a modem with no SIM; otherwise the SIM's ICCID.
using System;
using System.Threading.Tasks;

namespace Windows.Networking.NetworkOperators
{
    public sealed class MobileBroadbandModem
    {
        readonly string simIccId;

        MobileBroadbandModem(string simIccId)
        {
            this.simIccId = simIccId;
        }

        public static MobileBroadbandModem GetDefault()
        {
            string iccid = Environment.GetEnvironmentVariable("MODEM_SIM_ICCID");
            return iccid == null ? null : new MobileBroadbandModem(iccid);
        }

        /// <summary>
        /// Returns a Task, where Windows returns an IAsyncOperation; awaiting works the same for
        /// both.
        /// </summary>
        public Task<MobileBroadbandModemConfiguration> GetCurrentConfigurationAsync()
        {
            MobileBroadbandUicc uicc = simIccId.Length == 0 ? null : new MobileBroadbandUicc { SimIccId = simIccId };
            return Task.FromResult(new MobileBroadbandModemConfiguration { Uicc = uicc });
        }
    }

    public sealed class MobileBroadbandModemConfiguration
    {
        public MobileBroadbandUicc Uicc { get; internal set; }
    }

    public sealed class MobileBroadbandUicc
    {
        public string SimIccId { get; internal set; }
    }
}
