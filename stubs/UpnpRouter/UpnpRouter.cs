// Stand-in for a UPnP Internet Gateway Device (the NAT router SharpUpnp talks to).
// It answers SSDP M-SEARCH on a 127.0.0.1 UDP port, serves its device description over HTTP
// and handles the WANIPConnection SOAP actions AddPortMapping, DeletePortMapping and
// GetExternalIPAddress with a real mapping table. It binds only to 127.0.0.1.
// Usage: UpnpRouter <ssdp port> <http port> <external address>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;

namespace UpnpRouter
{
	public class UpnpRouter
	{
		private const string SERVICE_TYPE = "urn:schemas-upnp-org:service:WANIPConnection:1";

		private const string CONTROL_URL = "/ctl/IPConn";

		private const string DESCRIPTION = "<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><device><deviceType>urn:schemas-upnp-org:device:InternetGatewayDevice:1</deviceType><deviceList><device><deviceType>urn:schemas-upnp-org:device:WANConnectionDevice:1</deviceType><friendlyName>{0}</friendlyName><serviceList><service><serviceType>" + SERVICE_TYPE + "</serviceType><controlURL>" + CONTROL_URL + "</controlURL></service></serviceList></device></deviceList></device></root>";

		private const string ENVELOPE = "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>{0}</s:Body></s:Envelope>";

		private const string FAULT = "<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail><UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\"><errorCode>{0}</errorCode><errorDescription>{1}</errorDescription></UPnPError></detail></s:Fault>";

		private readonly UdpClient ssdp;

		private readonly TcpListener http;

		private readonly Dictionary<string, string> mappings = new Dictionary<string, string>();

		private readonly Guid uuid = Guid.NewGuid();

		private volatile bool running;

		public string ExternalAddress { get; private set; }

		public string FriendlyName { get; set; }

		public int SsdpPort { get { return ((IPEndPoint)ssdp.Client.LocalEndPoint).Port; } }

		public int HttpPort { get { return ((IPEndPoint)http.LocalEndpoint).Port; } }

		public UpnpRouter(int ssdpPort, int httpPort, string externalAddress)
		{
			ExternalAddress = IPAddress.Parse(externalAddress).ToString();
			FriendlyName = "Norrefen test router";
			ssdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, ssdpPort));
			http = new TcpListener(IPAddress.Loopback, httpPort);
		}

		public static void Main(string[] args)
		{
			if (args.Length != 3)
			{
				Console.WriteLine("Usage: UpnpRouter <ssdp port> <http port> <external address>");
				Environment.Exit(1);
			}
			UpnpRouter router = new UpnpRouter(int.Parse(args[0]), int.Parse(args[1]), args[2]);
			router.Start();
			Console.WriteLine("SSDP on 127.0.0.1:{0}, description http://127.0.0.1:{1}/rootDesc.xml, external address {2}", router.SsdpPort, router.HttpPort, router.ExternalAddress);
			Thread.Sleep(Timeout.Infinite);
		}

		public void Start()
		{
			running = true;
			http.Start();
			new Thread(SsdpLoop) { IsBackground = true }.Start();
			new Thread(HttpLoop) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			running = false;
			ssdp.Close();
			http.Stop();
		}

		private void SsdpLoop()
		{
			while (running)
			{
				try
				{
					IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
					string request = Encoding.ASCII.GetString(ssdp.Receive(ref from));
					if (!request.StartsWith("M-SEARCH") || !request.Contains("ssdp:discover"))
					{
						continue;
					}
					// Every reply carries ST: upnp:rootdevice whatever search target was asked
					// for, whereas a real device echoes the requested ST in its response.
					string reply = "HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=120\r\nST: upnp:rootdevice\r\nUSN: uuid:" + uuid + "::upnp:rootdevice\r\nEXT:\r\nLOCATION: http://127.0.0.1:" + HttpPort + "/rootDesc.xml\r\n\r\n";
					byte[] data = Encoding.ASCII.GetBytes(reply);
					ssdp.Send(data, data.Length, from);
				}
				catch (Exception)
				{
					//socket closed or a peer went away
				}
			}
		}

		private void HttpLoop()
		{
			while (running)
			{
				try
				{
					TcpClient client = http.AcceptTcpClient();
					new Thread(() => Serve(client)) { IsBackground = true }.Start();
				}
				catch (Exception)
				{
					//listener stopped
				}
			}
		}

		private void Serve(TcpClient client)
		{
			using (client)
			using (NetworkStream stream = client.GetStream())
			{
				string head = ReadHead(stream);
				string[] lines = head.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
				if (lines.Length == 0)
				{
					return;
				}
				int length = 0;
				string action = string.Empty;
				foreach (string line in lines)
				{
					int colon = line.IndexOf(':');
					if (colon < 0)
					{
						continue;
					}
					string name = line.Substring(0, colon).Trim().ToLower();
					string value = line.Substring(colon + 1).Trim();
					if (name == "content-length")
					{
						length = int.Parse(value);
					}
					else if (name.EndsWith("soapaction"))
					{
						action = value.Trim('"');
						action = action.Substring(action.IndexOf('#') + 1);
					}
				}
				byte[] body = new byte[length];
				for (int read = 0; read < length; )
				{
					int n = stream.Read(body, read, length - read);
					if (n <= 0)
					{
						return;
					}
					read += n;
				}

				string[] requestLine = lines[0].Split(' ');
				string answer;
				// Any GET path returns the device description here, while a real gateway serves it
				// only at its description URL.
				if (requestLine[0] == "GET")
				{
					answer = Reply("200 OK", string.Format(DESCRIPTION, FriendlyName));
				}
				else if (requestLine.Length > 1 && requestLine[1] == CONTROL_URL)
				{
					answer = Control(action, Encoding.UTF8.GetString(body));
				}
				else
				{
					answer = Reply("404 Not Found", string.Empty);
				}
				byte[] data = Encoding.UTF8.GetBytes(answer);
				stream.Write(data, 0, data.Length);
			}
		}

		private static string ReadHead(Stream stream)
		{
			StringBuilder head = new StringBuilder();
			int b;
			while ((b = stream.ReadByte()) >= 0)
			{
				head.Append((char)b);
				if (head.Length >= 4 && head.ToString(head.Length - 4, 4) == "\r\n\r\n")
				{
					break;
				}
			}
			return head.ToString();
		}

		private static string Reply(string status, string body)
		{
			return "HTTP/1.1 " + status + "\r\nContent-Type: text/xml; charset=\"utf-8\"\r\nConnection: close\r\nContent-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\n\r\n" + body;
		}

		private string Control(string action, string request)
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.LoadXml(request);
			XmlNamespaceManager manager = new XmlNamespaceManager(doc.NameTable);
			manager.AddNamespace("u", SERVICE_TYPE);
			XmlNode call = doc.SelectSingleNode("descendant::u:" + action, manager);
			if (call == null)
			{
				return Fault("401", "Invalid Action");
			}
			string result = string.Empty;
			lock (mappings)
			{
				if (action == "GetExternalIPAddress")
				{
					result = "<NewExternalIPAddress>" + ExternalAddress + "</NewExternalIPAddress>";
				}
				else if (action == "AddPortMapping" || action == "DeletePortMapping")
				{
					string key = Arg(call, "NewExternalPort") + "/" + Arg(call, "NewProtocol");
					int port;
					if (!int.TryParse(Arg(call, "NewExternalPort"), out port) || port <= 0 || port > 65535)
					{
						return Fault("716", "WildCardNotPermittedInExtPort");
					}
					if (action == "AddPortMapping")
					{
						// Remote host, lease duration, enabled flag and description are ignored,
						// and an existing entry is overwritten whichever client owns it, where a
						// real gateway may refuse a conflicting mapping with error 718.
						mappings[key] = Arg(call, "NewInternalClient") + ":" + Arg(call, "NewInternalPort");
					}
					else if (!mappings.Remove(key))
					{
						return Fault("714", "NoSuchEntryInArray");
					}
				}
				else
				{
					return Fault("401", "Invalid Action");
				}
			}
			return Reply("200 OK", string.Format(ENVELOPE, "<u:" + action + "Response xmlns:u=\"" + SERVICE_TYPE + "\">" + result + "</u:" + action + "Response>"));
		}

		private static string Arg(XmlNode call, string name)
		{
			foreach (XmlNode child in call.ChildNodes)
			{
				if (child.LocalName == name)
				{
					return child.InnerText.Trim();
				}
			}
			return string.Empty;
		}

		private static string Fault(string code, string description)
		{
			return Reply("500 Internal Server Error", string.Format(ENVELOPE, string.Format(FAULT, code, description)));
		}
	}
}
