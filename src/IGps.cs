/*
 * Contract for listing GPS device configurations and starting or stopping.
 */
using System.Collections.Generic;

namespace GpsPlugin
{
	public interface IGps
	{
		IEnumerable<DevConfig> GetGpsDevices();

		void Start();

		void Stop();
	}
}
