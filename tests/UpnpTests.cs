/*
 * Runs UPnP discovery and port-mapping calls from SharpUpnp against a local UpnpRouter. The
 * constructor starts the router and redirects Upnp's static discovery address and port to it, so
 * every test discovers that router over loopback. Because this redirection is static and shared,
 * the assembly attribute below disables parallel tests. One test replaces the router with a raw
 * TCP listener that sends its reply in two parts with a pause between them.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SharpUpnp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Norrefen.Tests
{
	public class UpnpTests : IDisposable
	{
		/// <summary>
		/// Both ports are 0, and the test reads SsdpPort and HttpPort from the router after it
		/// starts; the last argument is the external address that GetPublicIPAddress must return.
		/// </summary>
		private readonly UpnpRouter.UpnpRouter router = new UpnpRouter.UpnpRouter(0, 0, "203.0.113.7");

		public UpnpTests()
		{
			router.Start();
			// Static fields, set again for each test because xUnit creates a new instance per
			// test; this also undoes the port change made by the no-router test.
			Upnp.BROADCAST_ADDRESS = "127.0.0.1";
			Upnp.BROADCAST_ADDRESS_PORT = router.SsdpPort;
		}

		public void Dispose()
		{
			router.Stop();
		}

		private static UpnpNatDevice Discover()
		{
			UpnpNatDevice[] devices = Upnp.GetNatDevices();
			// Fails the test unless exactly one device answered.
			Assert.Single(devices);
			return devices[0];
		}

		[Fact]
		public void DiscoveryFindsTheWanIpConnectionDevice()
		{
			UpnpNatDevice device = Discover();
			Assert.Equal("Norrefen test router", device.Name);
			Assert.Equal("urn:schemas-upnp-org:service:WANIPConnection:1", device.ServiceType);
			Assert.Equal("/ctl/IPConn", device.ControlUrl);
			Assert.Equal(new IPEndPoint(IPAddress.Loopback, router.HttpPort), device.EndPoint);
		}

		[Fact]
		public void PublicAddressIsTheRoutersExternalAddress()
		{
			UpnpResponse response;
			Assert.Equal(IPAddress.Parse("203.0.113.7"), Discover().GetPublicIPAddress(out response));
			Assert.Equal(0, response.ErrorCode);
		}

		[Fact]
		public void MappedPortCanBeDeletedOnceThenTheRouterAnswers714()
		{
			UpnpNatDevice device = Discover();
			UpnpResponse response;
			Assert.True(device.AddPortMapping(device.LocalAddress.ToString(), 8900, Protocol.TCP, out response));
			Assert.True(device.DeletePortMapping(8900, Protocol.TCP, out response));

			// Deleting a mapping that no longer exists returns false and carries the router's UPnP
			// error 714, its description and no value.
			Assert.False(device.DeletePortMapping(8900, Protocol.TCP, out response));
			Assert.Equal(714, response.ErrorCode);
			Assert.Equal("NoSuchEntryInArray", response.ErrorDescription);
			Assert.Null(response.Value);
		}

		[Fact]
		public void AnswerLongerThanOneReadAndSentInPartsIsReadWhole()
		{
			UpnpNatDevice device = Discover();
			// The router is stopped so its HTTP endpoint can be taken over; ReuseAddress lets the
			// listener bind that same endpoint at once.
			router.Stop();
			TcpListener slow = new TcpListener(device.EndPoint);
			slow.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			slow.Start();
			Task peer = Task.Run(() =>
			{
				using (TcpClient client = slow.AcceptTcpClient())
				using (NetworkStream stream = client.GetStream())
				{
					byte[] buffer = new byte[4096];
					string request = string.Empty;
					// Reads until the whole SOAP request has arrived before replying.
					while (!request.EndsWith("</s:Envelope>"))
					{
						request += Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length));
					}
					// The 1500 spaces of padding make the reply longer than one read.
					string body = "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><u:GetExternalIPAddressResponse xmlns:u=\"" + device.ServiceType + "\"><NewExternalIPAddress>203.0.113.9</NewExternalIPAddress></u:GetExternalIPAddressResponse></s:Body>" + new string(' ', 1500) + "</s:Envelope>";
					byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/xml\r\nContent-Length: " + body.Length + "\r\n\r\n" + body);
					// The first 1200 bytes are sent, then the rest after a one-second pause, so
					// the client must keep reading to Content-Length.
					stream.Write(answer, 0, 1200);
					Thread.Sleep(1000);
					stream.Write(answer, 1200, answer.Length - 1200);
				}
			});
			UpnpResponse response;
			Assert.Equal(IPAddress.Parse("203.0.113.9"), device.GetPublicIPAddress(out response));
			// Waiting on the task brings any exception raised inside the listener task into the
			// test.
			peer.Wait();
			slow.Stop();
		}

		[Fact]
		public void InvalidArgumentsThrow()
		{
			UpnpResponse response;
			// An argument of 0 to GetNatDevices and a port of 0 to AddPortMapping both throw
			// ArgumentException.
			Assert.Throws<ArgumentException>(() => Upnp.GetNatDevices(0));
			Assert.Throws<ArgumentException>(() => Discover().AddPortMapping(0, Protocol.TCP, out response));
		}

		[Fact]
		public void DiscoveryWithNoRouterAnsweringIsEmpty()
		{
			// A bound UDP socket that never replies, so discovery gets no answer and, with an
			// argument of 1, returns an empty array.
			using (UdpClient silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
			{
				Upnp.BROADCAST_ADDRESS_PORT = ((IPEndPoint)silent.Client.LocalEndPoint).Port;
				Assert.Empty(Upnp.GetNatDevices(1));
			}
		}
	}
}
