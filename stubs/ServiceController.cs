// Stand-in for the Windows service manager, a host this machine lacks: only the members that
// Form1 calls. Compiled in place of System.ServiceProcess where the build is not on Windows.
namespace System.ServiceProcess
{
	public class ServiceController
	{
		public string DisplayName { get; }

		// This machine has no Windows device drivers, so the list is empty.
		public static ServiceController[] GetDevices()
		{
			return new ServiceController[0];
		}
	}
}
