using System;
using System.Collections.Generic;

namespace cymeRo.Base.GyroSource
{
	public interface IGyroSourceProvider : IDisposable
	{
		/// <summary>
		/// Enumerates the sources of the single model given by SupportedDevice.
		/// </summary>
		IEnumerable<IGyroSource> Enumerate();

		/// <summary>
		///  Whether or not the gyrosource has a 'Pair' function
		/// </summary>
		bool SupportsPairing { get; }

		/// <summary>
		/// Runs the pairing procedure using the provided progress view.
		/// </summary>
		/// <remarks>
		/// The procedure requires radio frequency pairing to succeed with an attempt for a number of seconds
		/// Meant to be run as a stand alone operation that ensures safe pairing and switching to usb communications mode
		/// afterwards
		/// </remarks>
		/// <param name="progressView">The progress view to display progress on.</param>
		/// <param name="tryRerunPairingWithAdminRightsFunc">A callback function to be called when the inner process fails because of limited rights to update drivers</param>
		/// <param name="resultDescription">A user friendly string to present in the GUI</param>
		/// <returns><c>true</c> if pairing was successful; <c>false</c> otherwise.</returns>
		bool RunPairing(IProgressView progressView, Func<bool> tryRerunPairingWithAdminRightsFunc,
			out string resultDescription);

		/// <summary>
		/// The USB vendorId and productId as found in the info descriptor of <see cref="IEnumerable[IGyroSource]"/> plus
		/// the full model-name including possibly SKU after a blank
		/// </summary>
		DeviceModelInfo SupportedDevice { get; }
	}
}
