/*
 * Holds what discovery learns about a UPnP device: its endpoint, service type, name and control
 * URL, which only this library can set.
 */
using System.Net;

namespace SharpUpnp
{
	public abstract class UpnpDevice
	{
		public IPEndPoint EndPoint { get; internal set; }

		public string ServiceType { get; internal set; }

		public string Name { get; internal set; }

		public string ControlUrl { get; internal set; }

		public UpnpDevice(IPEndPoint endPoint)
		{
			EndPoint = endPoint;
		}
	}
}
