using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace velraZo.Tests
{
	/// <summary>
	/// Tests of the setup program. Visual Studio's automation can't be reached here, so they stop at its check for a running Visual Studio.
	/// </summary>
	public class SetupTests
	{
		[Fact]
		public void RunsToTheEndWhenNoVisualStudioRuns() {
			string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "velraZo.exe");
			// With no devenv running the check passes. Main catches every error, so 0 is expected.
			Process setup = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" -u \"Selromex Labs UI\"") { UseShellExecute = false });
			Assert.True(setup.WaitForExit(30000));
			Assert.Equal(0, setup.ExitCode);
		}

		[Fact]
		public void SeesARunningDevenv() {
			// IsVSActive is private and static, so it is reached by reflection.
			MethodInfo isVSActive = Type.GetType("velraZo.Setup, velraZo").GetMethod("IsVSActive", BindingFlags.NonPublic | BindingFlags.Static);
			string devenv = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "devenv");
			Directory.CreateDirectory(Path.GetDirectoryName(devenv));
			// A copy of sleep named devenv gives a process with the name the check looks for.
			File.Copy("/bin/sleep", devenv);
			// 30 s outlasts the polling below, at most 50 × 20 ms.
			Process visualStudio = Process.Start(new ProcessStartInfo(devenv, "30") { UseShellExecute = false });
			try {
				// A process that ends while the check reads the list makes it miss devenv that time: it is asked again.
				bool seen = false;
				for (int i = 0; i < 50 && !seen; i++, Thread.Sleep(20))
					seen = (bool)isVSActive.Invoke(null, null);
				Assert.True(seen);
			}
			finally {
				visualStudio.Kill();
				visualStudio.WaitForExit();
				Directory.Delete(Path.GetDirectoryName(devenv), true);
			}
			// This needs no other devenv to be running on the machine.
			Assert.False((bool)isVSActive.Invoke(null, null));
		}
	}
}
