/*
 * Finds UPnP internet gateways on the local network and returns them as UpnpNatDevice objects.
 * GetNatDevices multicasts an SSDP M-SEARCH over UDP, collects the distinct replies, reads each
 * reply's LOCATION header and downloads that device description over HTTP. It keeps only devices
 * whose description offers a WANIPConnection or WANPPPConnection service. For each kept device it
 * fills the endpoint, service type, friendly name and control URL that UpnpNatDevice later needs
 * to send SOAP requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;

namespace SharpUpnp
{
	public static class Upnp
	{
		#region Constants

		public static string BROADCAST_ADDRESS = "239.255.255.250";

		public static int BROADCAST_ADDRESS_PORT = 1900;

		/// <summary>
		/// Placeholders {0} and {1} take the multicast address and port, and the search target asks
		/// only root devices to answer.
		/// </summary>
		private const string BROADCAST_MESSAGE = "M-SEARCH * HTTP/1.1\r\nHOST: {0}:{1}\r\nST: upnp:rootdevice\r\nMAN: \"ssdp:discover\"\r\nMX: 3\r\n\r\n\r\n";

		internal const string WAN_IP_CONNECTION = "urn:schemas-upnp-org:service:WANIPConnection:1";

		internal const string WAN_PPP_CONNECTION = "urn:schemas-upnp-org:service:WANPPPConnection:1";

		internal const string WAN_DEVICE_TYPE = "urn:schemas-upnp-org:device:WANConnectionDevice:1";

		internal const string DEFAULT_NAMESPACE = "urn:schemas-upnp-org:device-1-0";

		#endregion

		#region Public methods

		public static UpnpNatDevice[] GetNatDevices()
		{
			return GetNatDevices(2);
		}

		public static UpnpNatDevice[] GetNatDevices(int attempts)
		{
			if (attempts <= 0)
			{
				throw new ArgumentException("The attempts number must be grater than 0");
			}

			string message = string.Format(BROADCAST_MESSAGE, BROADCAST_ADDRESS, BROADCAST_ADDRESS_PORT);

			Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			// With these timeouts, a ReceiveFrom that gets no reply within 3 seconds throws, and
			// the catch below turns that into the next attempt.
			socket.SendTimeout = 3000;
			socket.ReceiveTimeout = 3000;

			IPEndPoint endPoint = new IPEndPoint(IPAddress.Parse(BROADCAST_ADDRESS), BROADCAST_ADDRESS_PORT);
			EndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);

			// The HashSet drops byte-identical replies, such as the same device answering on more
			// than one attempt.
			HashSet<string> responses = new HashSet<string>();

			byte[] data = Encoding.ASCII.GetBytes(message);
			for (int i = 0; i < attempts; i++)
			{
				try
				{
					socket.SendTo(data, data.Length, SocketFlags.None, endPoint);

					byte[] buffer = new byte[1024];

					int read = socket.ReceiveFrom(buffer, ref remoteEndPoint);

					if (read > 0)
					{
						responses.Add(Encoding.ASCII.GetString(buffer, 0, read));
					}

					// Drains the datagrams already queued after the first reply, so several
					// devices answering the same search are all collected.
					while (socket.Available > 0)
					{
						Array.Clear(buffer, 0, buffer.Length);
						read = socket.ReceiveFrom(buffer, ref remoteEndPoint);
						if (read > 0)
						{
							responses.Add(Encoding.ASCII.GetString(buffer, 0, read));
						}
					}
				}
				catch (Exception)
				{
					//No device found, try again
				}
			}
			socket.Close();

			List<UpnpNatDevice> devices = new List<UpnpNatDevice>();

			if (responses.Count == 0)
			{
				return devices.ToArray();
			}

			using (WebClient client = new WebClient())
			{
				foreach (string item in responses)
				{
					string location = string.Empty;
					string[] headers = item.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

					foreach (string header in headers)
					{
						if (header.ToLower().StartsWith("location"))
						{
							location = header.Substring(header.IndexOf(':') + 1);
							break;
						}
					}

					if (location.Length != 0)
					{
						Uri uri;
						if (!Uri.TryCreate(location.Trim(), UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttp)
						{
							continue;
						}

						try
						{
							string response = client.DownloadString(uri);

							if (response.Contains(WAN_IP_CONNECTION) || response.Contains(WAN_PPP_CONNECTION))
							{
								// IPAddress.Parse needs a literal IP host. A host name throws, and
								// the empty catch below then skips this device, as it does for any
								// download, parse or lookup failure.
								UpnpNatDevice device = new UpnpNatDevice(new IPEndPoint(IPAddress.Parse(uri.Host), uri.Port));

								// When a description lists both services, WANIPConnection is
								// chosen.
								if (response.Contains(WAN_IP_CONNECTION))
								{
									device.ServiceType = WAN_IP_CONNECTION;
								}
								else
								{
									device.ServiceType = WAN_PPP_CONNECTION;
								}

								XmlDocument doc = new XmlDocument();
								doc.XmlResolver = null;
								doc.LoadXml(response);

								XmlNamespaceManager manager = new XmlNamespaceManager(doc.NameTable);
								manager.AddNamespace("u", Upnp.DEFAULT_NAMESPACE);

								string query = string.Format("descendant::u:device[u:deviceType='{0}']", WAN_DEVICE_TYPE);
								XmlNode node = doc.SelectSingleNode(query, manager);

								// Takes the first friendlyName found under the parent of the
								// WANConnectionDevice element, which can be the enclosing device's
								// name.
								device.Name = node.ParentNode.SelectSingleNode("descendant::u:friendlyName", manager).InnerText;

								query = string.Format("descendant::u:service[u:serviceType='{0}']", device.ServiceType);
								node = doc.SelectSingleNode(query, manager);

								// The control URL is stored as written in the description and
								// later becomes the target path of each SOAP POST.
								device.ControlUrl = node.SelectSingleNode("descendant::u:controlURL", manager).InnerText;

								devices.Add(device);
							}
						}
						catch (Exception)
						{
						}

					}
				}
			}

			return devices.ToArray();
		}

		#endregion
	}
}
