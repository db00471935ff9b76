/*
 * Stand-in for the server's recovery tool, BelvaRiaRecovery.exe, which belongs to the shop database
 * service and is not part of this repository. RecoveryTools.Run starts it with the command as its
 * one argument and the JSON arguments on standard input; it prints one JSON object and exits 0, or
 * prints {"error": "..."} and exits 1.
 * Its plain shop database is <dataDir>/shop.sqlite with the tables products, orders, sessions,
 * settings(key, value) holding "currency", and users(username, password_hash, role), where
 * password_hash is the lower-case hex SHA-256 of the UTF-8 password and an administrator's role is
 * "admin".
 * verify {source}: the file must open, pass PRAGMA integrity_check and hold those tables; answers
 * {products, orders, currency}.
 * restore {dataDir, source, username, password, allow_backup_auth}: with a sound current database
 * the login must be its administrator, a safety copy goes to <dataDir>/backups and that user row
 * is kept in the restored data; with a damaged or missing one, only when allow_backup_auth, the
 * login is checked against the source and the damaged files are copied aside. Sessions are emptied.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Mono.Data.Sqlite;

namespace BelvaRiaRecovery {
	static class Program {
		static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();
		static readonly string[] Tables = { "products", "orders", "settings", "users", "sessions" };
		static int Main(string[] args) {
			StreamWriter output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
			try {
				Dictionary<string,object> input;
				using (StreamReader reader = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false))) input = (Dictionary<string,object>)Serializer.DeserializeObject(reader.ReadToEnd());
				string command = args.Length == 1 ? args[0] : "";
				if (command == "verify") output.Write(Serializer.Serialize(Verify(Text(input, "source"))));
				else if (command == "restore") output.Write(Serializer.Serialize(Restore(input)));
				else throw new Exception("Неизвестная команда средства восстановления.");
				return 0;
			} catch (Exception error) {
				output.Write(Serializer.Serialize(new Dictionary<string,object> { { "error", error.Message } }));
				return 1;
			} finally { output.Flush(); }
		}
		static string Text(Dictionary<string,object> input, string key) {
			object value; return input.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : "";
		}
		static Dictionary<string,object> Verify(string path) {
			if (File.Exists(path)) try {
				using (SqliteConnection db = Open(path)) {
					bool sound = Convert.ToString(Scalar(db, "PRAGMA integrity_check")) == "ok";
					HashSet<string> names = new HashSet<string>();
					using (SqliteCommand command = Command(db, "SELECT name FROM sqlite_master WHERE type = 'table'")) using (SqliteDataReader reader = command.ExecuteReader()) while (reader.Read()) names.Add(reader.GetString(0));
					if (sound && Tables.All(names.Contains)) return new Dictionary<string,object> {
						{ "products", Convert.ToInt64(Scalar(db, "SELECT COUNT(*) FROM products")) }, { "orders", Convert.ToInt64(Scalar(db, "SELECT COUNT(*) FROM orders")) },
						{ "currency", Convert.ToString(Scalar(db, "SELECT value FROM settings WHERE key = @key", "@key", "currency")) } };
				}
			} catch (SqliteException) { }
			throw new Exception("Файл не является исправной базой магазина: " + path);
		}
		static Dictionary<string,object> Restore(Dictionary<string,object> input) {
			string dataDir = Text(input, "dataDir"), source = Text(input, "source"), username = Text(input, "username"), password = Text(input, "password");
			string current = Path.Combine(dataDir, "shop.sqlite"), backups = Path.Combine(dataDir, "backups"), stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
			Verify(source);
			bool sound = true;
			try { Verify(current); } catch (Exception) { sound = false; }
			if (!sound && Text(input, "allow_backup_auth") != "True") throw new Exception("Текущая база повреждена или отсутствует. Разрешите проверку администратора по выбранной копии.");
			object[] administrator = Administrator(sound ? current : source, username, password);
			Directory.CreateDirectory(backups);
			string safety = "", rawCopy = "", restored = current + ".restore";
			if (sound) { safety = Path.Combine(backups, "safety-" + stamp + ".sqlite"); using (SqliteConnection db = Open(current)) Scalar(db, "VACUUM INTO @path", "@path", safety); }
			else { rawCopy = Path.Combine(backups, "damaged-" + stamp); Directory.CreateDirectory(rawCopy); foreach (string file in Companions(current).Where(File.Exists)) File.Copy(file, Path.Combine(rawCopy, Path.GetFileName(file))); }
			if (File.Exists(restored)) File.Delete(restored);
			using (SqliteConnection db = Open(source)) Scalar(db, "VACUUM INTO @path", "@path", restored);
			using (SqliteConnection db = Open(restored)) {
				if (sound) {
					Scalar(db, "DELETE FROM users WHERE username = @username", "@username", username);
					Scalar(db, "INSERT INTO users (username, password_hash, role) VALUES (@username, @hash, @role)", "@username", username, "@hash", administrator[0], "@role", administrator[1]);
				}
				Scalar(db, "DELETE FROM sessions");
			}
			// A journal left beside the old file would be replayed into the restored one.
			foreach (string file in Companions(current).Skip(1).Where(File.Exists)) File.Delete(file);
			File.Copy(restored, current, true); File.Delete(restored);
			return new Dictionary<string,object> { { "safety", safety }, { "raw_copy", rawCopy }, { "backup_auth", !sound } };
		}
		static object[] Administrator(string path, string username, string password) {
			string hash;
			using (SHA256 sha = SHA256.Create()) hash = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(password)).Select(b => b.ToString("x2")));
			using (SqliteConnection db = Open(path)) using (SqliteCommand command = Command(db, "SELECT password_hash, role FROM users WHERE username = @username", "@username", username)) using (SqliteDataReader reader = command.ExecuteReader())
				if (reader.Read() && Convert.ToString(reader[0]) == hash && Convert.ToString(reader[1]) == "admin") return new object[] { reader[0], reader[1] };
			throw new Exception("Неверный логин или пароль администратора.");
		}
		static string[] Companions(string path) { return new[] { path, path + "-wal", path + "-shm", path + "-journal" }; }
		static SqliteConnection Open(string path) {
			SqliteConnection db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path }.ConnectionString); db.Open(); return db;
		}
		static SqliteCommand Command(SqliteConnection db, string sql, params object[] parameters) {
			SqliteCommand command = new SqliteCommand(sql, db);
			for (int i = 0; i + 1 < parameters.Length; i += 2) command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1]);
			return command;
		}
		static object Scalar(SqliteConnection db, string sql, params object[] parameters) {
			using (SqliteCommand command = Command(db, sql, parameters)) return command.ExecuteScalar();
		}
	}
}
