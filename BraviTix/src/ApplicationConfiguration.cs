using System.Windows.Forms;

internal static class ApplicationConfiguration
{
	public static void Initialize()
	{
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
		// PerMonitorV2 is needed for DeviceDpi and OnDpiChanged to report each monitor's scaling.
		Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
	}
}
