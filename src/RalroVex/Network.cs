/*
 * Sets up the HTTPS side of the server: it turns a typed address into an HTTPS endpoint, creates
 * or imports a PFX certificate, and stores that certificate's password encrypted for the local
 * machine. It also lists the addresses clients may use and checks a presented certificate against
 * a pinned SHA-256 fingerprint. Configure is the entry point: it copies the settings, settles the
 * port and endpoint, writes or imports the PFX, and reloads it through Certificate to confirm it
 * opens. Profile and Addresses later read those same keys ("pfxPath", "pfxPasswordProtected",
 * "host", "port", "internetAddress", "publicAddress"). WriteConfig persists the result.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;

namespace RalroVex
{
    public static class Network
    {
        public const int DefaultPort = 9443;
        public const string FirewallRule = "BelvaRia CRM WIN Commercial HTTPS";

        /// <summary>
        /// LocalMachine scope lets any process on this machine decrypt the value, but the Base64
        /// output cannot be decrypted on another machine.
        /// </summary>
        public static string Protect(string text)
        {
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.LocalMachine));
        }

        public static string Unprotect(string text)
        {
            // An empty or null value returns an empty password instead of calling the API.
            return String.IsNullOrEmpty(text) ? "" : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(text), null, DataProtectionScope.LocalMachine));
        }

        public static string Pin(string value)
        {
            // Strips colons and spaces and lowercases, so a pasted colon-separated fingerprint of
            // 95 characters becomes 64 characters that match Fingerprint's output.
            string pin = (value ?? "").Replace(":", "").Replace(" ", "").Trim().ToLowerInvariant();
            // An empty result is allowed and returned as-is; anything else must be exactly 64 hex
            // characters.
            if (pin.Length != 0 && (pin.Length != 64 || pin.Any(c => !Uri.IsHexDigit(c)))) throw new Exception("Отпечаток SHA-256 должен содержать 64 шестнадцатеричных символа.");
            return pin;
        }

        public static string Fingerprint(X509Certificate cert)
        {
            // Hashes the DER bytes of the certificate, giving 32 bytes, or 64 lowercase hex
            // characters with no separators.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(cert.GetRawCertData())).Replace("-", "").ToLowerInvariant();
        }

        public static bool AcceptCertificate(X509Certificate cert, string expected)
        {
            // A missing pin rejects every certificate rather than accepting any of them.
            if (cert == null || String.IsNullOrEmpty(expected)) return false;
            using (X509Certificate2 current = new X509Certificate2(cert))
                if (DateTime.UtcNow < current.NotBefore.ToUniversalTime() || DateTime.UtcNow > current.NotAfter.ToUniversalTime()) return false;
            string fingerprint = Fingerprint(cert);
            // The comparison is ordinal and case-sensitive, so the expected value must already be
            // in Pin's form. Differing lengths, such as 64 against 63, leave diff nonzero even if
            // every shared character matches.
            int diff = fingerprint.Length ^ expected.Length;
            // Every character pair is XORed into diff, so the loop runs over the whole shorter
            // string instead of stopping at the first mismatch.
            for (int i = 0; i < fingerprint.Length && i < expected.Length; i++) diff |= fingerprint[i] ^ expected[i];
            return diff == 0;
        }

        public static string[] LocalIPs()
        {
            return NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a) && !a.ToString().StartsWith("169.254.")).Select(a => a.ToString()).Distinct().OrderBy(a => a).ToArray();
        }

        public static string Endpoint(string host, int port)
        {
            // Uri leaves out the default port, so port 443 yields no ":443" suffix.
            return new UriBuilder("https", host, port).Uri.GetLeftPart(UriPartial.Authority);
        }

        public static string PublicAddress(string input, int port)
        {
            input = (input ?? "").Trim();
            if (input.Length == 0) return "";
            if (input.IndexOf("://", StringComparison.Ordinal) < 0)
            {
                // A colon means the user typed a port, which is kept; otherwise the configured
                // port is applied to the parsed host.
                bool hasPort = input.Contains(":");
                Uri parsed = new Uri(new Api("https://" + input, "").Address);
                input = hasPort ? parsed.GetLeftPart(UriPartial.Authority) : Endpoint(parsed.Host, port);
            }
            Api api = new Api(input, "");
            if (!api.Address.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) throw new Exception("Для подключения по сети требуется HTTPS.");
            Uri uri = new Uri(api.Address);
            IPAddress ip;
            // Host names pass; only literal addresses that are not IPv4 are rejected.
            if (IPAddress.TryParse(uri.Host, out ip) && ip.AddressFamily != AddressFamily.InterNetwork) throw new Exception("Укажите IPv4-адрес сервера.");
            return api.Address;
        }

        public static string[] Addresses(Dictionary<string, object> cfg)
        {
            int port = (int)Json.GetLong(cfg, "port"); if (port < 1) port = DefaultPort;
            bool secure = Json.GetString(cfg, "pfxPath").Length > 0;
            string host = Json.GetString(cfg, "host");
            // Without a PFX the server is treated as plain HTTP, and only the stored public
            // address or an http loopback address is returned.
            if (!secure) return new[] { Json.GetString(cfg, "publicAddress").Length > 0 ? Json.GetString(cfg, "publicAddress") : "http://127.0.0.1:" + port };
            // When the "internetAddress" key exists, even with an empty value, "publicAddress" is
            // not consulted; the empty value is then filtered out.
            string[] preferred = { cfg.ContainsKey("internetAddress") ? Json.GetString(cfg, "internetAddress") : Json.GetString(cfg, "publicAddress") };
            return preferred.Where(a => a.Length > 0)
                .Concat(host == "0.0.0.0" || host == "::" ? LocalIPs().Select(ip => Endpoint(ip, port)) : new string[0])
                .Concat(new[] { Endpoint("127.0.0.1", port) }).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        public static X509Certificate2 Certificate(Dictionary<string, object> cfg)
        {
            return new X509Certificate2(Json.GetString(cfg, "pfxPath"), Unprotect(Json.GetString(cfg, "pfxPasswordProtected")), X509KeyStorageFlags.EphemeralKeySet);
        }

        public static ConnectionProfile Profile(Dictionary<string, object> cfg)
        {
            using (X509Certificate2 cert = Certificate(cfg))
            {
                string[] addresses = Addresses(cfg);
                // The first address becomes the main address, and the fingerprint lets clients pin
                // this exact certificate.
                return new ConnectionProfile(addresses[0], Fingerprint(cert), addresses);
            }
        }

        public static byte[] CreateCertificate(string password, IEnumerable<string> hosts)
        {
            using (RSACng key = new RSACng(3072))
            {
                CertificateRequest request = new CertificateRequest("CN=BelvaRia CRM WIN", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                SubjectAlternativeNameBuilder san = new SubjectAlternativeNameBuilder();
                // localhost and IPv4 loopback are always present, so the loop skips loopback IPs
                // and the name "localhost" to avoid duplicates.
                san.AddDnsName("localhost"); san.AddIpAddress(IPAddress.Loopback);
                foreach (string host in hosts.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    IPAddress ip;
                    if (IPAddress.TryParse(host, out ip)) { if (!IPAddress.IsLoopback(ip)) san.AddIpAddress(ip); }
                    else if (!String.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)) san.AddDnsName(host);
                }
                request.CertificateExtensions.Add(san.Build());
                // Marks the certificate as a non-CA leaf and makes that constraint critical.
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                // Backdating the start by ten minutes lets a client whose clock runs slightly
                // behind still accept a new certificate. It expires after two years.
                using (X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-10), DateTimeOffset.UtcNow.AddYears(2)))
                    return cert.Export(X509ContentType.Pfx, password);
            }
        }

        public static Dictionary<string, object> Configure(Dictionary<string, object> existing, string dataRoot, string publicAddress, string certificateFile, string certificatePassword, bool renew = false)
        {
            Dictionary<string, object> cfg = new Dictionary<string, object>(existing);
            // A configuration without a PFX yet starts on DefaultPort; once a PFX exists, the
            // stored port is kept, and it must lie within 1–65535.
            int port = Json.GetString(cfg, "pfxPath").Length == 0 ? DefaultPort : (int)Json.GetLong(cfg, "port");
            if (port < 1 || port > 65535) throw new Exception("Некорректный порт сервера.");
            string endpoint = PublicAddress(publicAddress, port);
            string pfx = Json.GetString(cfg, "pfxPath");
            if (!String.IsNullOrEmpty(certificateFile))
            {
                // The imported file is opened and checked before it is copied, so a file without a
                // private key, or outside its validity dates, is never stored.
                using (X509Certificate2 imported = new X509Certificate2(certificateFile, certificatePassword, X509KeyStorageFlags.EphemeralKeySet)) ValidateCertificate(imported);
                // A fresh GUID name means an existing PFX is never overwritten, and the copy also
                // refuses to overwrite.
                pfx = Path.Combine(dataRoot, "server-" + Guid.NewGuid().ToString("N") + ".pfx");
                File.Copy(certificateFile, pfx, false);
                cfg["pfxPasswordProtected"] = Protect(certificatePassword);
            }
            else if (pfx.Length == 0 || renew)
            {
                string password;
                // 32 random bytes encode to a 44-character Base64 password that exists only in
                // protected form in the settings.
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) { byte[] raw = new byte[32]; rng.GetBytes(raw); password = Convert.ToBase64String(raw); }
                pfx = Path.Combine(dataRoot, "server-" + Guid.NewGuid().ToString("N") + ".pfx");
                var hosts = LocalIPs().ToList();
                // The user-supplied host goes into the SAN alongside the local IPs, so clients
                // connecting by that name match the certificate.
                if (endpoint.Length > 0) hosts.Add(new Uri(endpoint).Host);
                File.WriteAllBytes(pfx, CreateCertificate(password, hosts));
                cfg["pfxPasswordProtected"] = Protect(password);
            }
            cfg["pfxPath"] = pfx;
            // Reloading through Certificate proves that the stored path and the protected password
            // open the PFX together.
            using (X509Certificate2 cert = Certificate(cfg)) ValidateCertificate(cert);
            // A wildcard host makes Addresses list every local IPv4 endpoint.
            cfg["host"] = "0.0.0.0";
            cfg["port"] = port;
            cfg["internetAddress"] = endpoint;
            // With no endpoint given, the first sorted local IP, or loopback, becomes the public
            // address.
            cfg["publicAddress"] = endpoint.Length > 0 ? endpoint : Endpoint(LocalIPs().FirstOrDefault() ?? "127.0.0.1", port);
            return cfg;
        }

        private static void ValidateCertificate(X509Certificate2 cert)
        {
            if (!cert.HasPrivateKey || cert.NotBefore > DateTime.Now || cert.NotAfter <= DateTime.Now) throw new Exception("Сертификат должен содержать закрытый ключ и быть действительным.");
        }

        public static object CreateFirewallRule(string executable, int port)
        {
            // Rejects relative paths and embedded quotes in the executable, and ports outside
            // 1–65535, before any COM object is created.
            if (!Path.IsPathRooted(executable) || executable.IndexOf('"') >= 0 || port < 1 || port > 65535) throw new ArgumentException("Invalid firewall rule.");
            dynamic rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));
            rule.Name = FirewallRule; rule.Description = "BelvaRia CRM WIN HTTPS server"; rule.ApplicationName = executable; rule.Protocol = 6;
            rule.LocalPorts = port.ToString(System.Globalization.CultureInfo.InvariantCulture); rule.Direction = 1; rule.Action = 1; rule.Profiles = 7; rule.Enabled = true; rule.InterfaceTypes = "All";
            return rule;
        }

        public static void AllowFirewall(string executable, int port)
        {
            dynamic policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
            // The rule takes effect only once it is added to the policy's rule collection here;
            // CreateFirewallRule alone registers nothing.
            policy.Rules.Add(CreateFirewallRule(executable, port));
        }

        public static void RemoveFirewall()
        {
            dynamic policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
            // Removes the rule by the shared FirewallRule name, the same name CreateFirewallRule
            // assigns.
            policy.Rules.Remove(FirewallRule);
        }

        public static void WriteConfig(string path, Dictionary<string, object> cfg)
        {
            string tmp = path + ".tmp"; File.WriteAllText(tmp, Json.Write(cfg));
            // Writing to a temporary file first means an interrupted write leaves the old settings
            // in place. File.Replace then swaps the new file in, with no backup kept. The first
            // save has nothing to replace, so it moves the file instead.
            if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
        }
    }
}
