using NationalInstruments.VeriStand.Contracts;
using System;

namespace NationalInstruments.VeriStand.ClientAPI
{
    /// <summary>
    /// Contains event data for a channel value change
    /// </summary>
	public class ChannelValueChangeEventArgs : EventArgs
	{
		/// <summary>
		/// Holds the value reported when a channel changes.
		/// </summary>
		private readonly DataArray _newValue;

		/// <summary>
		/// An event when a channel's value changes.
		/// </summary>
		/// <param name="value">Value of the new channel value returned by <see cref="INationalInstrumentsVeriStandClient.Read"/></param>
		public ChannelValueChangeEventArgs(DataArray value)
		{
			// Stores a new DataArray built from the argument instead of keeping the caller's
			// instance.
			_newValue = new DataArray(value);
		}
		
		/// <summary>
		/// Value of the new channel value returned by <see cref="INationalInstrumentsVeriStandClient.Read"/>
		/// </summary>
		public DataArray NewValue
		{
			get{ return _newValue; }
		}
	}
}
