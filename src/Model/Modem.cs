/*
 * Reads the SIM's ICCID from the default mobile broadband modem and reports the outcome through
 * the ModemResponseHandler event instead of a return value. Callers subscribe before awaiting
 * ReadIccidAsync. Each path raises the event with either Ok and the ICCID, or an error code and an
 * empty ICCID.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Windows.Networking.NetworkOperators;
using MeltaRa.Utils;

namespace MeltaRa.Model
{
	public sealed class ModemResponseEventArgs : EventArgs
	{
		public AppResult.Code Result { get; internal set; }
		public string Iccid { get; internal set; }
	}

	public sealed class Modem
	{
		string iccid = "";

		public event EventHandler<ModemResponseEventArgs> ModemResponseHandler;

		public Modem()
		{
		}

		/// <summary>
		/// Checks the modem, then the SIM, then the ICCID text, and each missing step has its own
		/// code. Thrown errors are also reported as IccidReadFailure.
		/// </summary>
		public async Task ReadIccidAsync()
		{
			try
			{
				MobileBroadbandModem mbm = MobileBroadbandModem.GetDefault();

				if (mbm != null)
				{
					MobileBroadbandUicc sim = (await mbm.GetCurrentConfigurationAsync()).Uicc;
					if (sim != null)
					{
						iccid = sim.SimIccId;
						if (!string.IsNullOrEmpty(iccid))
						{
							ModemResponseNotification(AppResult.Code.Ok, iccid);
						}
						else
						{
							Trace.TraceError("Modem: ICCID empty");
							ModemResponseNotification(AppResult.Code.IccidReadFailure, "");
						}
					}
					else
					{
						Trace.TraceError("Modem: No SIM detected");
						ModemResponseNotification(AppResult.Code.NoSim, "");
					}
				}
				else
				{
					Trace.TraceError("Modem: No modem detected");
					ModemResponseNotification(AppResult.Code.NoModem, "");
				}
			}
			catch (Exception e)
			{
				Trace.TraceError("Modem: Failed to read ICCID: {0}", e.Message);
				ModemResponseNotification(AppResult.Code.IccidReadFailure, "");
			}
		}

		private void ModemResponseNotification(AppResult.Code res, string iccid)
		{
			// With no subscribers, the result is dropped.
			ModemResponseHandler?.Invoke(this, new ModemResponseEventArgs { Result = res, Iccid = iccid });
		}
	}
}
