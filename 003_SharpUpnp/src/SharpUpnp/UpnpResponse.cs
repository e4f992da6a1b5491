/*
 * Holds the outcome of one SOAP request: the returned value on success, or a UPnP error code and
 * description.
 */
namespace SharpUpnp
{
	public class UpnpResponse
	{
		public string Value { get; internal set; }

		public int ErrorCode { get; internal set; }

		public string ErrorDescription { get; internal set; }

		internal UpnpResponse()
		{
		}

		public override string ToString()
		{
			// A nonzero code, for example 501 with description X, prints as "501: X".
			if (ErrorCode != 0)
			{
				return string.Format("{0}: {1}", ErrorCode, ErrorDescription);
			}
			return Value;
		}
	}
}
