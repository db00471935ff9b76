/*
 * Runs the server's recovery tool, BelvaRiaRecovery.exe, in the given folder. The command is its
 * one argument; the arguments go to its standard input as UTF-8 JSON, so a password never shows
 * on a command line, and its standard output is read as one JSON object. A non-zero exit throws
 * the tool's "error" text, or its standard error when it printed no JSON.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace RalroVex {
	public static class RecoveryTools {
		public static Dictionary<string,object> Run(string directory, string command, Dictionary<string,object> arguments) {
			ProcessStartInfo info = new ProcessStartInfo(Path.Combine(directory, "BelvaRiaRecovery.exe"), command) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = directory,
				RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
			using (Process process = Process.Start(info)) {
				Task<string> errors = process.StandardError.ReadToEndAsync();
				// The input writer's own encoding follows the console code page, so UTF-8 is
				// written to the underlying stream instead.
				using (StreamWriter input = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false))) input.Write(Json.Write(arguments));
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				Dictionary<string,object> result = null;
				try { result = Json.Read(output); } catch (ArgumentException) { }
				if (process.ExitCode != 0) throw new Exception(result != null && Json.GetString(result, "error").Length > 0 ? Json.GetString(result, "error") : errors.Result.Trim());
				if (result == null) throw new Exception("Средство восстановления вернуло некорректный ответ.");
				return result;
			}
		}
	}
}
