/*
 * Lists the transport protocols a port mapping can use, which are sent by name in the SOAP
 * request.
 */
namespace SharpUpnp
{
	public enum Protocol
	{
		UDP,

		TCP
	}
}
