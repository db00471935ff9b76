/*
 * Starts the server manager: loads the interface language, then runs ServerWindow. DefaultConfig is
 * the server configuration file that the installer writes through Network.WriteConfig and that
 * ServerWindow rereads.
 */
using System;
using System.IO;
using System.Windows;

namespace RalroVex {
	public static class ServerProgram {
		public static readonly string DefaultConfig = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelvaRiaCRMCommercial", "config.json");
		[STAThread]
		public static void Main() {
			Localizer.Initialize(true);
			new Application().Run(new ServerWindow());
		}
	}
}
