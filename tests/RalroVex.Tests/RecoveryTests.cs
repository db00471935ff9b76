/*
 * Runs the recovery tool from the test output folder through RecoveryTools.Run against small
 * SQLite shops built in a fresh temporary folder. Shop creates the five tables the tool requires,
 * together with one order, one session, the given number of products, a currency and an admin user
 * whose hash matches the tool's. The tests check that verify counts a copy, that a restore over a
 * sound shop keeps a safety copy and the current admin login, and that a rollback from that safety
 * copy works. They also check that a wrong password is refused, and that a damaged shop needs
 * allow_backup_auth.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Mono.Data.Sqlite;
using RalroVex;
using Xunit;

public class RecoveryTests {
	readonly string data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
	string Current { get { return Path.Combine(data, "shop.sqlite"); } }

	public RecoveryTests() { Directory.CreateDirectory(data); }

	/// <summary>
	/// Returns the path so it can be passed straight to a run.
	/// </summary>
	static string Shop(string path, int products, string currency, string password) {
		using (SqliteConnection db = new SqliteConnection("Data Source=" + path)) {
			db.Open();
			// The single session row lets a test see that a restore empties sessions, and the
			// single order gives a known orders count of 1.
			Execute(db, "CREATE TABLE products (id INTEGER PRIMARY KEY, name TEXT); CREATE TABLE orders (id INTEGER PRIMARY KEY); CREATE TABLE settings (key TEXT PRIMARY KEY, value TEXT); CREATE TABLE users (username TEXT PRIMARY KEY, password_hash TEXT, role TEXT); CREATE TABLE sessions (token TEXT, username TEXT); INSERT INTO orders DEFAULT VALUES; INSERT INTO sessions VALUES ('token', 'admin')");
			for (int i = 0; i < products; i++) Execute(db, "INSERT INTO products (name) VALUES ('item')");
			Execute(db, "INSERT INTO settings VALUES ('currency', @value)", "@value", currency);
			Execute(db, "INSERT INTO users VALUES ('admin', @hash, 'admin')", "@hash", Hash(password));
		}
		return path;
	}
	/// <summary>
	/// The same lower-case hex SHA-256 of the UTF-8 password that the tool compares against.
	/// </summary>
	static string Hash(string password) { using (SHA256 sha = SHA256.Create()) return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(password)).Select(b => b.ToString("x2"))); }
	static object Execute(SqliteConnection db, string sql, params object[] parameters) {
		using (SqliteCommand command = new SqliteCommand(sql, db)) {
			for (int i = 0; i + 1 < parameters.Length; i += 2) command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1]);
			return command.ExecuteScalar();
		}
	}
	static object Query(string path, string sql) { using (SqliteConnection db = new SqliteConnection("Data Source=" + path)) { db.Open(); return Execute(db, sql); } }
	/// <summary>
	/// The tool is started from the test binaries' folder, where BelvaRiaRecovery.exe is expected
	/// beside them.
	/// </summary>
	static Dictionary<string,object> Run(string command, Dictionary<string,object> arguments) { return RecoveryTools.Run(AppDomain.CurrentDomain.BaseDirectory, command, arguments); }

	[Fact]
	public void VerifyCountsTheCopy() {
		var result = Run("verify", Json.Obj("source", Shop(Path.Combine(data, "copy.sqlite"), 3, "EUR", "old")));
		Assert.Equal(3L, Json.GetLong(result, "products"));
		Assert.Equal(1L, Json.GetLong(result, "orders"));
		Assert.Equal("EUR", Json.GetString(result, "currency"));
	}

	[Fact]
	public void RestoreReplacesTheShopKeepsASafetyCopyAndTheCurrentLogin() {
		Shop(Current, 1, "UAH", "current-пароль");
		string copy = Shop(Path.Combine(data, "copy.sqlite"), 3, "EUR", "old");
		// The current shop is sound, so the login is checked against its admin with the current
		// password even though the copy has a different one.
		var result = Run("restore", Json.Obj("dataDir", data, "source", copy, "username", "admin", "password", "current-пароль", "allow_backup_auth", false));
		Assert.Equal(3L, Query(Current, "SELECT COUNT(*) FROM products"));
		// The restored data holds the copy's 3 products but keeps the current admin's hash.
		Assert.Equal(Hash("current-пароль"), Query(Current, "SELECT password_hash FROM users WHERE username = 'admin'"));
		Assert.Equal(0L, Query(Current, "SELECT COUNT(*) FROM sessions"));
		Assert.Equal("", Json.GetString(result, "raw_copy"));
		// The bool comes back through Convert.ToString as "False".
		Assert.Equal("False", Json.GetString(result, "backup_auth"));
		string safety = Json.GetString(result, "safety");
		Assert.StartsWith(Path.Combine(data, "backups"), safety);
		// The safety copy in backups still holds the old shop with its 1 product.
		Assert.Equal(1L, Query(safety, "SELECT COUNT(*) FROM products"));
		// The rollback that ServerWindow runs when the restarted service fails.
		Run("restore", Json.Obj("dataDir", data, "source", safety, "username", "admin", "password", "current-пароль"));
		// After restoring from the safety copy, the currency is the old shop's again.
		Assert.Equal("UAH", Query(Current, "SELECT value FROM settings"));
	}

	[Fact]
	public void WrongLoginOrDamagedShopIsRefusedAndTheShopStays() {
		Shop(Current, 1, "UAH", "current");
		string copy = Shop(Path.Combine(data, "copy.sqlite"), 3, "EUR", "old");
		// "old" is the copy's password, not the current shop's, so the login is refused.
		var error = Assert.Throws<Exception>(() => Run("restore", Json.Obj("dataDir", data, "source", copy, "username", "admin", "password", "old")));
		Assert.Equal("Неверный логин или пароль администратора.", error.Message);
		// The refusal leaves the current shop untouched.
		Assert.Equal(1L, Query(Current, "SELECT COUNT(*) FROM products"));
		File.WriteAllText(Current, "not a database");
		// With the current file damaged and no allow_backup_auth, the restore is refused.
		Assert.Throws<Exception>(() => Run("restore", Json.Obj("dataDir", data, "source", copy, "username", "admin", "password", "old")));
		// With allow_backup_auth the login is checked against the copy, so "old" now passes.
		var result = Run("restore", Json.Obj("dataDir", data, "source", copy, "username", "admin", "password", "old", "allow_backup_auth", true));
		Assert.Equal("True", Json.GetString(result, "backup_auth"));
		// The damaged file is copied byte for byte into the raw_copy folder.
		Assert.Equal("not a database", File.ReadAllText(Path.Combine(Json.GetString(result, "raw_copy"), "shop.sqlite")));
		Assert.Equal(3L, Query(Current, "SELECT COUNT(*) FROM products"));
	}
}
