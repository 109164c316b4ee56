/*
 * Starts the WPF setup application and returns its exit code; if startup or running throws, it
 * logs the error, shows it in a message box and returns -100.
 */
using System;
using System.Windows;

namespace SetUp {
	public static class ManagedEntry {
		public static int Run(string args) {
			try {
				Application.ResourceAssembly = typeof(App).Assembly;
				App app = new App();
				app.InitializeComponent();
				app.Run();
				return Environment.ExitCode;
			}
			catch (Exception ex) {
				try {
					LogHelper.WriteLog(ex.ToString());
				}
				catch {
				}
				MessageBox.Show(ex.ToString(), "ValteLin", MessageBoxButton.OK, MessageBoxImage.Hand);
				return -100;
			}
		}
	}
}
