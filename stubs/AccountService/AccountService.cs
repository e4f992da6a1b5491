// Stand-in for the Norrefen account service (the sign-in service at butler.net.example that the
// tray and the client ask about accounts). It answers the HTTP calls InviteInquiry, UserExists,
// CreateUser and ValidateUser under /SIE/rstm/ with 200 or 421, keeps the accounts in memory (ids
// compared without regard to case) and logs each request and its answer on stdout. Started with an
// invite code, it asks for one and CreateUser must carry it. It binds only to 127.0.0.1.
// Usage: AccountService <port> [invite code]
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Web;
using System.Xml;

namespace AccountService
{
	public class AccountService
	{
		private const int OK = 200;

		private const int REFUSED = 421;

		private readonly HttpListener listener = new HttpListener();

		private readonly Dictionary<string, string> accounts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		private readonly string inviteCode;

		public AccountService(int port, string inviteCode)
		{
			this.inviteCode = inviteCode;
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
		}

		public static void Main(string[] args)
		{
			if (args.Length != 1 && args.Length != 2)
			{
				Console.WriteLine("Usage: AccountService <port> [invite code]");
				Environment.Exit(1);
			}
			AccountService service = new AccountService(int.Parse(args[0]), args.Length == 2 ? args[1] : null);
			service.listener.Start();
			Console.WriteLine("Account service on http://127.0.0.1:{0}/SIE/rstm/, invite code {1}", args[0], args.Length == 2 ? "required" : "not required");
			service.Serve();
		}

		private void Serve()
		{
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				HttpListenerRequest request = context.Request;
				string id = request.QueryString["norrefenId"] ?? string.Empty;
				string created = string.Empty;
				int status;
				switch (request.HttpMethod + " " + request.Url.AbsolutePath)
				{
					case "GET /SIE/rstm/InviteInquiry":
						status = inviteCode == null ? OK : REFUSED;
						break;
					case "GET /SIE/rstm/UserExists":
						status = accounts.ContainsKey(id) ? REFUSED : OK;
						break;
					case "POST /SIE/rstm/CreateUser":
						status = CreateUser(request.InputStream, out id);
						created = " norrefenId=" + id;
						break;
					case "POST /SIE/rstm/ValidateUser":
						NameValueCollection form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
						string password;
						status = accounts.TryGetValue(form["norrefenId"] ?? string.Empty, out password) && password == form["password"] ? OK : REFUSED;
						break;
					default:
						status = 404;
						break;
				}
				Console.WriteLine("{0} {1}{2} -> {3}", request.HttpMethod, request.RawUrl, created, status);
				context.Response.StatusCode = status;
				context.Response.Close();
			}
		}

		private int CreateUser(Stream body, out string id)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(body);
			id = (string)doc.CreateNavigator().Evaluate("string(/UserCreateParams/norrefenId/@id)");
			string password = (string)doc.CreateNavigator().Evaluate("string(/UserCreateParams/norrefenId)");
			string code = (string)doc.CreateNavigator().Evaluate("string(/UserCreateParams/userInfo/code)");
			if (accounts.ContainsKey(id) || (inviteCode != null && code != inviteCode))
			{
				return REFUSED;
			}
			accounts[id] = password;
			return OK;
		}
	}
}
