/*
 * Event argument types for the view model: ICCID read results with activation state, general
 * results with an optional server error, and authentication results. Each one carries an
 * AppResult.Code that only this assembly can set.
 */
using System;
using MeltaRa.Utils;

using MeltaRa.Model;
namespace MeltaRa.ViewModel
{
	public sealed class EngineReadIccidEventArgs : EventArgs
	{
		public AppResult.Code Result { get; internal set; }
		public string Iccid { get; internal set; }
		public bool IsAlreadyActivated { get; internal set; }
	}

	public sealed class EngineResultEventArgs : EventArgs
	{
		public AppResult.Code Result { get; internal set; }
		public ApiError ServerError { get; internal set; }
	}

	public sealed class EngineAuthResponseEventArgs : EventArgs
	{
		public AppResult.Code Result { get; internal set; }
	}
}
