/*
 * Ends the app by looking up its own Android process ID and killing that process.
 */
namespace VelbeVex.Droid
{
	public class AppCloser_Android : VelbeVex.Interfaces.IAppCloser
	{
		/// <summary>
		/// Close Application
		/// </summary>
		public void CloseApp()
		{
			var pid = Android.OS.Process.MyPid();
			Android.OS.Process.KillProcess(pid);
		}
	}
}
