/*
 * Tests Api against a local HttpListener that echoes each request's method, body, protocol header
 * and Authorization header back as a JSON object, so each test can read what the client actually
 * sent. The paths /denied and /broken instead answer with error statuses, which shows how failed
 * replies turn into exceptions. Each test class instance gets its own listener on a free loopback
 * port, and Dispose closes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using RalroVex;
using Xunit;

public class ApiTests : IDisposable {
	readonly HttpListener listener = new HttpListener();
	readonly Api api;

	// Answers every request with what it received, but /denied and /broken with a 403 and a 500.
	public ApiTests() {
		// Binding to port 0 makes the system pick a free port, which is read back and released so
		// that HttpListener can take it.
		TcpListener free = new TcpListener(IPAddress.Loopback, 0); free.Start(); int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
		listener.Prefixes.Add("http://127.0.0.1:" + port + "/"); listener.Start();
		api = new Api("http://127.0.0.1:" + port);
		Task.Run(() => {
			while (listener.IsListening) {
				HttpListenerContext context;
				// GetContext throws once Dispose has closed the listener, and that ends the
				// background loop.
				try { context = listener.GetContext(); } catch (Exception) { return; }
				string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd(), path = context.Request.Url.AbsolutePath, reply;
				if (path == "/denied") { context.Response.StatusCode = 403; reply = Json.Write(Json.Obj("error", "Нет доступа")); }
				else if (path == "/broken") { context.Response.StatusCode = 500; reply = "<html>"; }
				else reply = Json.Write(Json.Obj("method", context.Request.HttpMethod, "body", body, "protocol", context.Request.Headers["X-BelvaRia-Protocol"], "authorization", context.Request.Headers["Authorization"]));
				// Close sends the reply, so the awaiting Call returns.
				byte[] bytes = Encoding.UTF8.GetBytes(reply); context.Response.OutputStream.Write(bytes, 0, bytes.Length); context.Response.Close();
			}
		});
	}
	public void Dispose() { listener.Close(); }

	[Fact]
	public async Task CallReturnsTheParsedReply() {
		// The token is expected to arrive as a Bearer Authorization header, and every call is
		// expected to carry protocol header value "3".
		api.Token = "secret";
		var reply = (Dictionary<string,object>)await api.Call("/health");
		Assert.Equal("GET", reply["method"]);
		Assert.Equal("3", reply["protocol"]);
		Assert.Equal("Bearer secret", reply["authorization"]);
	}

	[Fact]
	public async Task CurrencyIsAddedToNewOrdersOnly() {
		api.Settings = Json.Obj("currency", "UAH");
		var order = Json.Obj("total", 5);
		// The echoed body comes back as a string, so it is parsed again to see which fields the
		// client posted.
		var posted = Json.Read(Json.GetString((Dictionary<string,object>)await api.Call("/api/orders", "POST", order), "body"));
		Assert.Equal("UAH", Json.GetString(posted, "currency"));
		// The caller's dictionary is left without a currency key, so the currency is added to what
		// is sent and not to the caller's object.
		Assert.False(order.ContainsKey("currency"));
		var patched = Json.Read(Json.GetString((Dictionary<string,object>)await api.Call("/api/orders", "PATCH", order), "body"));
		Assert.False(patched.ContainsKey("currency"));
		// A call without a method is expected to be a GET with an empty body.
		Assert.Equal("", Json.GetString((Dictionary<string,object>)await api.Call("/api/orders"), "body"));
	}

	[Fact]
	public async Task ServerErrorsBecomeExceptions() {
		// A 403 with a JSON error gives an InvalidOperationException that carries the server's own
		// error text.
		var error = await Assert.ThrowsAsync<InvalidOperationException>(() => api.Call("/denied"));
		Assert.Equal("Нет доступа", error.Message);
		// A 500 with a non-JSON body gives a plain Exception whose message starts with the
		// client's connection-failure text.
		var failure = await Assert.ThrowsAsync<Exception>(() => api.Call("/broken"));
		Assert.StartsWith("Не удалось связаться с сервером.", failure.Message);
	}
}
