/*
 * Sends UPnP SOAP control requests to one discovered gateway to add or delete a port mapping or to
 * read its public IP address. Each public method builds a SOAP body and a POST header from the
 * device's service type, control URL and endpoint. It then passes both to SendRequest, which opens
 * a new TCP connection, reads the HTTP reply and parses either the action's response element or a
 * UPnPError into an UpnpResponse. The static constructor finds the default local IPv4 address
 * once, and every instance shares it.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;

namespace SharpUpnp
{
	public class UpnpNatDevice : UpnpDevice
	{
		#region Constants

		/// <summary>
		/// The placeholders are {0} control URL, {1} service type, {2} action name, {3} and {4}
		/// device host and port, and {5} body length in bytes.
		/// </summary>
		private const string POST_HEADER = "POST {0} HTTP/1.1\r\nSOAPAction: \"{1}#{2}\"\r\nContent-Type: text/xml; charset=\"utf-8\"\r\nUser-Agent: SharpUPnP (UPnP/1.0)\r\nHost: {3}:{4}\r\nAccept: text/html, image/gif, image/jpeg, *; q=.2, */*; q=.2\r\nConnection: keep-alive\r\nContent-Length: {5}\r\n\r\n";

		private const string M_POST_HEADER = "M-POST {0} HTTP/1.1\r\nContent-Type: text/xml; charset=\"utf-8\"\r\nMAN: \"http://schemas.xmlsoap.org/soap/envelope/\"; ns=01\r\n01-SOAPAction: \"{1}#{2}\"\r\nUser-Agent: SharpUPnP (UPnP/1.0)\r\nHost: {3}:{4}\r\nAccept: text/html, image/gif, image/jpeg, *; q=.2, */*; q=.2\r\nConnection: keep-alive\r\nContent-Length: {5}\r\n\r\n";

		/// <summary>
		/// Placeholder {2} fills both the external and the internal port, so a mapping always
		/// forwards a port to the same port number. The body also sends an empty remote host and a
		/// lease duration of 0.
		/// </summary>
		private const string ADD_PORT_MAPPING_SOAP_MESSAGE = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body><u:AddPortMapping xmlns:u=\"{0}\"><NewRemoteHost></NewRemoteHost><NewExternalPort>{2}</NewExternalPort><NewProtocol>{3}</NewProtocol><NewInternalPort>{2}</NewInternalPort><NewInternalClient>{1}</NewInternalClient><NewEnabled>1</NewEnabled><NewPortMappingDescription>{4}</NewPortMappingDescription><NewLeaseDuration>0</NewLeaseDuration></u:AddPortMapping></s:Body></s:Envelope>";

		private const string GET_EXTERNAL_IP_ADDRESS_SOAP_MESSAGE = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body><u:GetExternalIPAddress xmlns:u=\"{0}\"></u:GetExternalIPAddress></s:Body></s:Envelope>";

		private const string REMOVE_PORT_MAPPING_SOAP_MESSAGE = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body><u:DeletePortMapping xmlns:u=\"{0}\"><NewRemoteHost></NewRemoteHost><NewExternalPort>{1}</NewExternalPort><NewProtocol>{2}</NewProtocol></u:DeletePortMapping></s:Body></s:Envelope>";

		private const string ERROR_NAMESPACE = "urn:schemas-upnp-org:control-1-0";

		#endregion

		#region Private enums

		private enum Operation
		{
			AddPortMapping,

			DeletePortMapping,

			GetExternalIPAddress
		}

		#endregion

		#region Private fields

		/// <summary>
		/// This field is static, so all devices share one value. It stays null when the host has no
		/// IPv4 address, and the overloads that default to it then fail in CheckArguments.
		/// </summary>
		private static IPAddress localAddress;

		#endregion

		#region Public properties

		public IPAddress LocalAddress
		{
			get
			{
				return localAddress;
			}
		}

		#endregion

		#region Initialization

		static UpnpNatDevice()
		{
			// Takes the first IPv4 address, in resolution order, that the local host name resolves
			// to.
			IPAddress[] list = Dns.GetHostAddresses(Dns.GetHostName());

			foreach (IPAddress item in list)
			{
				if (item.AddressFamily == AddressFamily.InterNetwork)
				{
					localAddress = item;
					break;
				}
			}
		}

		internal UpnpNatDevice(IPEndPoint endPoint)
			: base(endPoint)
		{
		}

		#endregion

		#region Public methods

		public bool AddPortMapping(int port, Protocol protocol, out UpnpResponse response)
		{
			return AddPortMapping(localAddress, port, protocol, out response);
		}

		public bool AddPortMapping(string address, int port, Protocol protocol, out UpnpResponse response)
		{
			return AddPortMapping(IPAddress.Parse(address), port, protocol, out response);
		}

		public bool AddPortMapping(IPAddress address, int port, Protocol protocol, out UpnpResponse response)
		{
			CheckArguments(address, port);

			// For port 8080 over TCP, the description is "UPnP 8080 TCP".
			string description = "UPnP " + port + " " + protocol.ToString();

			string message = string.Format
				(
					UpnpNatDevice.ADD_PORT_MAPPING_SOAP_MESSAGE,
					this.ServiceType,
					address,
					port,
					protocol.ToString(),
					description
				);
			// Content-Length counts the ASCII bytes of the body, which matches the encoding
			// SendRequest uses to send the header and body.
			string header = string.Format
				(
					UpnpNatDevice.POST_HEADER,
					this.ControlUrl,
					this.ServiceType,
					Operation.AddPortMapping.ToString(),
					this.EndPoint.Address,
					this.EndPoint.Port,
					Encoding.ASCII.GetBytes(message).Length
				);

			return SendRequest(Operation.AddPortMapping.ToString(), header, message, out response);
		}

		public IPAddress GetPublicIPAddress(out UpnpResponse response)
		{
			IPAddress result = null;

			string message = string.Format
			(
				UpnpNatDevice.GET_EXTERNAL_IP_ADDRESS_SOAP_MESSAGE,
				this.ServiceType
			);
			string header = string.Format
			(
				UpnpNatDevice.POST_HEADER,
				this.ControlUrl,
				this.ServiceType,
				Operation.GetExternalIPAddress.ToString(),
				this.EndPoint.Address,
				this.EndPoint.Port,
				Encoding.ASCII.GetBytes(message).Length
			);

			bool success = SendRequest(Operation.GetExternalIPAddress.ToString(), header, message, out response);

			if (success)
			{
				// Value is the inner text of the GetExternalIPAddressResponse element, and text
				// that is not an IP address makes Parse throw.
				result = IPAddress.Parse(response.Value);
			}
			// Returns null when the device answered with a UPnPError.
			return result;
		}

		public bool DeletePortMapping(int port, Protocol protocol, out UpnpResponse response)
		{
			// The local address is only checked and is not sent, so this call throws
			// ArgumentException when no local IPv4 address was found.
			CheckArguments(localAddress, port);

			string message = string.Format
			(
				UpnpNatDevice.REMOVE_PORT_MAPPING_SOAP_MESSAGE,
				this.ServiceType,
				port,
				protocol.ToString()
			);
			string header = string.Format
			(
				UpnpNatDevice.POST_HEADER,
				this.ControlUrl,
				this.ServiceType,
				Operation.DeletePortMapping.ToString(),
				this.EndPoint.Address,
				this.EndPoint.Port,
				Encoding.ASCII.GetBytes(message).Length
			);

			return SendRequest(Operation.DeletePortMapping.ToString(), header, message, out response);
		}

		#endregion

		#region Private methods

		/// <summary>
		/// Throws ArgumentException for a null, unspecified, loopback or broadcast address in IPv4
		/// or IPv6, and for any port below 1.
		/// </summary>
		private void CheckArguments(IPAddress address, int port)
		{
			if (address == null ||
				address.Equals(IPAddress.None) ||
				address.Equals(IPAddress.Loopback) ||
				address.Equals(IPAddress.Any) ||
				address.Equals(IPAddress.Broadcast) ||
				address.Equals(IPAddress.IPv6Any) ||
				address.Equals(IPAddress.IPv6Loopback) ||
				address.Equals(IPAddress.IPv6None))
			{
				throw new ArgumentException("The IP Address isn't valid");
			}

			if (port <= 0)
			{
				throw new ArgumentException("The port number must be grater than 0");
			}
		}

		private bool SendRequest(string method, string header, string message, out UpnpResponse response)
		{
			bool result = false;
			response = new UpnpResponse();

			using (TcpClient client = new TcpClient())
			{
				byte[] data = Encoding.ASCII.GetBytes(header + message);

				// Each request uses its own connection to the endpoint taken from the description
				// URL, and the using blocks close it.
				client.Connect(this.EndPoint);

				using (NetworkStream stream = client.GetStream())
				{
					stream.Write(data, 0, data.Length);

					StringBuilder builder = new StringBuilder();
					int read, length = 0;
					byte[] bytes = new byte[1024];

					// Only this first read is scanned for headers, so Content-Length must arrive
					// within the first 1024 bytes.
					read = stream.Read(bytes, 0, bytes.Length);

					if (read > 0)
					{
						builder.Append(Encoding.ASCII.GetString(bytes, 0, read));

						string[] headers = builder.ToString().Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

						foreach (string item in headers)
						{
							if (item.ToLower().StartsWith("content-length"))
							{
								length = int.Parse(item.Substring(item.IndexOf(':') + 1));
								break;
							}
						}

						int end = builder.ToString().IndexOf("\r\n\r\n");
						if (end >= 0)
						{
							// Subtracts the body bytes already read. With 600 bytes read and the
							// blank line at index 196, 600 - 200 = 400 body bytes are already in
							// hand, so a Content-Length of 900 leaves 500 to read.
							length -= read - (end + 4);
						}
					}

					System.Threading.Thread.Sleep(500);

					// Reads until the remaining count is zero or below or the stream ends. Without
					// a Content-Length header, length is zero or negative, so nothing more is
					// read.
					while (length > 0 && read > 0)
					{
						Array.Clear(bytes, 0, bytes.Length);
						read = stream.Read(bytes, 0, bytes.Length);
						if (read > 0)
						{
							builder.Append(Encoding.ASCII.GetString(bytes, 0, read));
							length -= read;
						}
					}

					XmlDocument doc = new XmlDocument();
					doc.XmlResolver = null;
					string xml = builder.ToString();
					// Skips the HTTP headers by starting the document at the XML declaration, or
					// at the envelope when there is no declaration.
					int start = xml.IndexOf("<?xml");
					if (start < 0)
					{
						start = xml.IndexOf("<s:Envelope");
						if (start < 0)
						{
							throw new InvalidOperationException("The format of the response message is incorrect");
						}
					}

					string body = xml.Substring(start);
					doc.LoadXml(body);

					XmlNamespaceManager manager = new XmlNamespaceManager(doc.NameTable);
					manager.AddNamespace("u", this.ServiceType);
					// The success element is the action name plus "Response", for example
					// AddPortMappingResponse, in the service type's namespace.
					XmlNode node = doc.SelectSingleNode("descendant::u:" + method + "Response", manager);
					if (node != null)
					{
						response.Value = node.InnerText;
						response.ErrorCode = 0;
						response.ErrorDescription = null;
						result = true;
					}
					else
					{
						// Points the u prefix at the UPnP control namespace to find the fault
						// detail. A reply with neither element throws out of this method.
						manager.AddNamespace("u", ERROR_NAMESPACE);
						node = doc.SelectSingleNode("descendant::u:UPnPError", manager);
						response.ErrorCode = int.Parse(node.SelectSingleNode("u:errorCode", manager).InnerText);
						response.ErrorDescription = node.SelectSingleNode("u:errorDescription", manager).InnerText;
						response.Value = null;
					}
				}
			}
			return result;
		}

		#endregion
	}
}
