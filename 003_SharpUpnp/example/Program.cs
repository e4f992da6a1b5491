using System;
using System.Net;
using SharpUpnp;

namespace SharpUpnpExample
{
	// Discovers the router, prints its name and public IP, maps a TCP port and removes the mapping.
	// Usage: Example [SSDP address] [SSDP port] [port to map]
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length > 0)
			{
				Upnp.BROADCAST_ADDRESS = args[0];
			}
			if (args.Length > 1)
			{
				Upnp.BROADCAST_ADDRESS_PORT = int.Parse(args[1]);
			}
			int port = args.Length > 2 ? int.Parse(args[2]) : 8900;

			UpnpNatDevice[] devices = Upnp.GetNatDevices();
			if (devices.Length == 0)
			{
				Console.WriteLine("No UPnP NAT device found");
				return 1;
			}
			UpnpNatDevice device = devices[0];
			Console.WriteLine("Device: {0} at {1} ({2}, control {3})", device.Name, device.EndPoint, device.ServiceType, device.ControlUrl);

			UpnpResponse response;
			IPAddress publicIP = device.GetPublicIPAddress(out response);
			Console.WriteLine("Public IP: {0} (response: {1})", publicIP, response);

			bool added = device.AddPortMapping(port, Protocol.TCP, out response);
			Console.WriteLine("AddPortMapping {0} TCP for {1}: {2} (response: {3})", port, device.LocalAddress, added, response);

			bool deleted = device.DeletePortMapping(port, Protocol.TCP, out response);
			Console.WriteLine("DeletePortMapping {0} TCP: {1} (response: {2})", port, deleted, response);
			return added && deleted ? 0 : 1;
		}
	}
}
