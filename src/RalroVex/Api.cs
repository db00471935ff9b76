/*
 * Wraps every request the client sends to the shop server. The constructor checks the address and
 * reduces it to scheme, host and port, and it normalizes the optional certificate pin through
 * Network.Pin. Call then builds one HTTP request: it adds the shop currency from Settings to
 * certain money payloads, sends Token as a bearer header, writes the body with Json.Write and
 * parses the reply with Json.Serializer. A server error that carries an "error" text is raised as
 * InvalidOperationException; any other failure becomes a general connection error. Settings and
 * Token must be set before the calls that depend on them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RalroVex {
	public sealed class Api {
		public readonly string Address;
		public readonly string Fingerprint;
		public string Token;
		public Dictionary<string,object> User;
		public Dictionary<string,object> Settings;
		public Api(string address, string fingerprint = "") {
			Uri uri;
			if (!Uri.TryCreate(address, UriKind.Absolute, out uri) || (uri.Scheme != "https" && !(uri.Scheme == "http" && uri.IsLoopback) || uri.AbsolutePath != "/" || uri.Query != "" || uri.Fragment != "" || uri.UserInfo != "")) throw new Exception("Введите адрес HTTPS-сервера, например https://crm.example.ru:9443. HTTP разрешён только для localhost.");
			Address = uri.GetLeftPart(UriPartial.Authority);
			Fingerprint = Network.Pin(fingerprint);
			if (Fingerprint.Length > 0 && uri.Scheme != "https") throw new Exception("Для подключения по сети требуется HTTPS.");
			// This setting is process-wide, so it applies to every request in the application.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
		}
		public async Task<object> Call(string route, string method = "GET", object data = null) {
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Address + route);
			request.Method = method; request.Timeout = 20000; request.ReadWriteTimeout = 20000; request.AllowAutoRedirect = false;
			request.Headers["X-BelvaRia-Protocol"] = "3";
			if (data is Dictionary<string,object> && Settings != null) {
				// Because && binds tighter than ||, this reads (orders and POST) or (listed prefix
				// and POST or PATCH). POST "/api/products/5" matches, PATCH "/api/orders" does
				// not, and GET never does.
				bool saleDerivedMoney = route == "/api/orders" && method == "POST" || (route.StartsWith("/api/products", StringComparison.Ordinal) || route.StartsWith("/api/purchases", StringComparison.Ordinal) || route.StartsWith("/api/returns", StringComparison.Ordinal) || route.StartsWith("/api/catalog/", StringComparison.Ordinal)) && (method == "POST" || method == "PATCH");
				if (saleDerivedMoney) {
					// The copy keeps the caller's dictionary unchanged when "currency" is added.
					var payload = new Dictionary<string,object>((Dictionary<string,object>) data);
					payload["currency"] = Json.GetString(Settings,"currency");
					data = payload;
				}
			}
			// Keeps connections opened under different pins in separate pools.
			request.ConnectionGroupName = "BelvaRia-" + Fingerprint;
			// Accepting the certificate depends only on Network.AcceptCertificate.
			if (Fingerprint.Length > 0) request.ServerCertificateValidationCallback = delegate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors) { return Network.AcceptCertificate(cert, Fingerprint); };
			if (Token != null) request.Headers["Authorization"] = "Bearer " + Token;
			// Timeout holds only for the synchronous calls, so the awaited request is aborted when it runs out.
			using (var timeout = new CancellationTokenSource(request.Timeout)) using (timeout.Token.Register(request.Abort)) try {
				if (data != null) {
					byte[] bytes = Encoding.UTF8.GetBytes(Json.Write(data));
					request.ContentType = "application/json; charset=utf-8"; request.ContentLength = bytes.Length;
					using (Stream s = await request.GetRequestStreamAsync()) await s.WriteAsync(bytes, 0, bytes.Length);
				}
				using (WebResponse response = await request.GetResponseAsync()) using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
					return Json.Serializer.DeserializeObject(await reader.ReadToEndAsync());
				}
			} catch (WebException ex) {
				// Handles replies that carry a body, such as 4xx and 5xx statuses.
				if (ex.Response != null) using (WebResponse errorResponse = ex.Response) using (StreamReader reader = new StreamReader(errorResponse.GetResponseStream(), Encoding.UTF8)) {
					string responseText = await reader.ReadToEndAsync(), message = "";
					// A body that is not readable JSON leaves the message empty, so the code falls
					// through to the general error.
					try { message = Json.GetString(Json.Read(responseText),"error"); } catch (ArgumentException) {}
					if (message.Length > 0) throw new InvalidOperationException(message);
				}
				throw new Exception("Не удалось связаться с сервером. Проверьте адрес, подключение и доверие к HTTPS-сертификату.\n" + ex.Message, ex);
			}
		}
	}
}
