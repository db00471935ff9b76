/*
 * Tests Network and ConnectionProfile with the server.pfx copied next to the test binaries, its
 * password and its expected SHA-256 fingerprint. Each instance works in a fresh temporary data
 * folder. The tests cover importing the PFX into the config, exporting and reading back connection
 * files, refusing bad connection files, normalizing pins and matching them against the
 * certificate, building public addresses, and listing listen addresses from a config. The last
 * test checks the firewall-rule arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using RalroVex;
using Xunit;

public class NetworkTests {
	const string Password = "test-pfx-password", Sha256 = "32940de6e16206785081b72392a194240376d1ebaefc274f73655ab2de5691cf";
	static readonly string Pfx = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.pfx");
	readonly string data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

	public NetworkTests() { Directory.CreateDirectory(data); }

	/// <summary>
	/// Configures a host name with the test PFX. The saved config is expected to use port 9443 and
	/// HTTPS addresses built from that name.
	/// </summary>
	Dictionary<string,object> Configured() { return Network.Configure(Json.Obj("dataDir", data), data, "crm.example.test", Pfx, Password); }

	[Fact]
	public void ConfigureImportsThePfxAndWriteConfigSavesIt() {
		string file = Path.Combine(data, "config.json");
		Network.WriteConfig(file, Configured());
		// Writing a second time over an existing config must also succeed.
		Network.WriteConfig(file, Configured());
		var saved = Json.Read(File.ReadAllText(file));
		string copy = Json.GetString(saved, "pfxPath");
		// The PFX is copied into the data folder rather than referenced where it lies.
		Assert.Equal(data, Path.GetDirectoryName(copy));
		// The saved password field must not hold the plain password.
		Assert.NotEqual(Password, Json.GetString(saved, "pfxPasswordProtected"));
		// Certificate opens the copied PFX with the saved password, and the fingerprint proves the
		// right certificate was kept.
		using (X509Certificate2 certificate = Network.Certificate(saved)) Assert.Equal(Sha256, Network.Fingerprint(certificate));
		Assert.Equal(9443L, Json.GetLong(saved, "port"));
		Assert.Equal("https://crm.example.test:9443", Json.GetString(saved, "internetAddress"));
		Assert.Equal("https://crm.example.test:9443", Json.GetString(saved, "publicAddress"));
	}

	[Fact]
	public void ExportedConnectionFileReadsBackWithTheChosenAddressFirst() {
		var profile = Network.Profile(Configured());
		string file = Path.Combine(data, "BelvaRia-connection.belvaria");
		// The address chosen for export is expected first on reading, and the configured addresses
		// are still kept in the list.
		new ConnectionProfile("https://127.0.0.1:9443", profile.Fingerprint, profile.Addresses).Save(file);
		var read = ConnectionProfile.Read(file);
		Assert.Equal("https://127.0.0.1:9443", read.Addresses[0]);
		Assert.Contains("https://crm.example.test:9443", read.Addresses);
		Assert.Equal(Sha256, read.Fingerprint);
	}

	[Fact]
	public void ReadRefusesForeignOrUnsafeConnectionFiles() {
		string file = Path.Combine(data, "c.belvaria");
		// Writes either a raw string or the JSON of an object to the file, then returns the
		// message of the exception that Read throws.
		Func<object, string> refusal = value => { File.WriteAllText(file, value as string ?? Json.Write(value)); return Assert.ThrowsAny<Exception>(() => ConnectionProfile.Read(file)).Message; };
		// Builds a connection file with the given format, version, address and address list,
		// always with the valid fingerprint, so each case changes one field.
		Func<string, long, string, object[], object> content = (format, version, address, addresses) => Json.Obj("format", format, "version", version, "address", address, "addresses", addresses, "certificateSha256", Sha256);
		// A foreign format name is refused.
		Assert.Equal("Неизвестный формат файла подключения.", refusal(content("other", 1, "https://127.0.0.1:9443", new object[0])));
		// The right format name with version 2 gets the same message as a foreign format.
		Assert.Equal("Неизвестный формат файла подключения.", refusal(content("BelvaRia CRM WIN connection", 2, "https://127.0.0.1:9443", new object[0])));
		// A plain http address is refused even with a valid fingerprint.
		Assert.Equal("Файл подключения должен содержать HTTPS-адрес и отпечаток сервера.", refusal(content("BelvaRia CRM WIN connection", 1, "http://127.0.0.1:9443", new object[0])));
		// A list of 33 addresses is refused.
		Assert.Equal("Некорректные адреса в файле подключения.", refusal(content("BelvaRia CRM WIN connection", 1, "https://127.0.0.1:9443", Enumerable.Range(1, 33).Select(i => (object)("https://10.0.0." + i)).ToArray())));
		// A file of 16385 spaces gets the size message rather than a parse error.
		Assert.Equal("Файл подключения слишком большой.", refusal(new string(' ', 16385)));
	}

	[Fact]
	public void PinsAreNormalizedAndCheckedAgainstTheCertificate() {
		// Rewrites the fingerprint as upper-case byte pairs joined by colons.
		string colons = string.Join(":", Enumerable.Range(0, 32).Select(i => Sha256.Substring(i * 2, 2).ToUpperInvariant()));
		// Replace adds a space before each pair that starts with 0. With a leading space as well,
		// Pin still returns the plain lower-case fingerprint.
		Assert.Equal(Sha256, Network.Pin(" " + colons.Replace(":0", ": 0")));
		// Dropping the first character leaves 63 hex characters, which is refused.
		Assert.Equal("Отпечаток SHA-256 должен содержать 64 шестнадцатеричных символа.", Assert.ThrowsAny<Exception>(() => Network.Pin(Sha256.Substring(1))).Message);
		using (X509Certificate2 certificate = new X509Certificate2(Pfx, Password)) {
			Assert.True(Network.AcceptCertificate(certificate, Sha256));
			// A well-formed pin that differs from the certificate is rejected.
			Assert.False(Network.AcceptCertificate(certificate, new string('0', 64)));
			// An empty pin rejects the certificate.
			Assert.False(Network.AcceptCertificate(certificate, ""));
		}
	}

	[Fact]
	public void PublicAddressTakesHttpsIPv4OrNames() {
		// A bare host name gets https and the default port passed in, while a host with its own
		// port keeps that port.
		Assert.Equal("https://crm.example.test:9443", Network.PublicAddress("crm.example.test", 9443));
		Assert.Equal("https://203.0.113.5:8443", Network.PublicAddress("203.0.113.5:8443", 9443));
		// An IPv6 literal is refused with the IPv4 message, and an http address is refused
		// outright.
		Assert.Equal("Укажите IPv4-адрес сервера.", Assert.ThrowsAny<Exception>(() => Network.PublicAddress("https://[2001:db8::1]:9443", 9443)).Message);
		Assert.Equal("Для подключения по сети требуется HTTPS.", Assert.ThrowsAny<Exception>(() => Network.PublicAddress("http://127.0.0.1:9443", 9443)).Message);
	}

	[Fact]
	public void AddressesFollowTheConfiguration() {
		// Without pfxPath only plain http on loopback at the configured port is listed.
		Assert.Equal(new[] { "http://127.0.0.1:9000" }, Network.Addresses(Json.Obj("port", 9000)));
		// With a loopback host only the loopback HTTPS address is listed, and the public address
		// is left out.
		Assert.Equal(new[] { "https://127.0.0.1:9443" }, Network.Addresses(Json.Obj("pfxPath", Pfx, "host", "127.0.0.1", "internetAddress", "", "publicAddress", "https://crm.example.test:9443")));
		// An internet address equal to the loopback one is not listed twice.
		Assert.Equal(new[] { "https://127.0.0.1:9443" }, Network.Addresses(Json.Obj("pfxPath", Pfx, "host", "127.0.0.1", "internetAddress", "https://127.0.0.1:9443")));
		var wildcard = Network.Addresses(Json.Obj("pfxPath", Pfx, "host", "0.0.0.0", "publicAddress", "https://crm.example.test:9443"));
		// For a wildcard host the order is the public address, then one endpoint per local IP,
		// then loopback last.
		Assert.Equal(new[] { "https://crm.example.test:9443" }.Concat(Network.LocalIPs().Select(ip => Network.Endpoint(ip, 9443))).Concat(new[] { "https://127.0.0.1:9443" }), wildcard);
	}

	[Fact]
	public void FirewallRuleArgumentsAreCheckedFirst() {
		string executable = Path.Combine(data, "RalroVex.exe");
		// A relative name, a path ending in a quote, and ports 0 and 65536 each throw
		// ArgumentException.
		Assert.Throws<ArgumentException>(() => Network.CreateFirewallRule("RalroVex.exe", 9443));
		Assert.Throws<ArgumentException>(() => Network.CreateFirewallRule(executable + "\"", 9443));
		Assert.Throws<ArgumentException>(() => Network.CreateFirewallRule(executable, 0));
		Assert.Throws<ArgumentException>(() => Network.CreateFirewallRule(executable, 65536));
	}
}
