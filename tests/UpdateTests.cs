/*
 * Tests update checks against a folder given with "-update". Publish writes an installer script
 * and a version.txt naming a version and that script. Main.Update then holds the installer path
 * when the published version is above Sim.Version, whether the file is found at start or while the
 * node runs, and _Update runs the script.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace JoinFS.Tests
{
	public class UpdateTests
	{
		static string Publish(string folder, int version) {
			string installer = Path.Combine(folder, "setup.sh");
			// The script writes installed.txt into the folder, which is how the first test sees
			// that it ran.
			File.WriteAllText(installer, "#!/bin/sh\necho installed > \"" + Path.Combine(folder, "installed.txt") + "\"\n");
			// chmod must finish before version.txt exists, so the script is already executable
			// when the node finds it.
			Process.Start("chmod", "+x \"" + installer + "\"").WaitForExit();
			File.WriteAllText(Path.Combine(folder, "version.txt"), version + "\nsetup.sh\n");
			return installer;
		}

		[Fact]
		public void UpdateFoundWhileRunningIsApplied() {
			string folder = Helpers.NewFolder();
			Main main = Helpers.NewMain(Helpers.NewFolder(), "-update", folder);
			try {
				Assert.Null(main.Update);
				string installer = Publish(folder, Sim.Version + 1);
				Assert.True(Helpers.WaitFor(main, () => main.Update == installer, 6));
				main._Update(main.Update);
				Assert.True(Helpers.WaitFor(main, () => File.Exists(Path.Combine(folder, "installed.txt")), 3));
			} finally {
				main.Close();
			}
		}

		[Fact]
		public void UpdateFoundAtStart() {
			string folder = Helpers.NewFolder();
			string installer = Publish(folder, Sim.Version + 1);
			Main main = Helpers.NewMain(Helpers.NewFolder(), "-update", folder);
			try {
				Assert.Equal(installer, main.Update);
			} finally {
				main.Close();
			}
		}

		[Fact]
		public void SameVersionIsNoUpdate() {
			string folder = Helpers.NewFolder();
			// An equal version must leave Update null even after 300 ms.
			Publish(folder, Sim.Version);
			Main main = Helpers.NewMain(Helpers.NewFolder(), "-update", folder);
			try {
				System.Threading.Thread.Sleep(300);
				Assert.Null(main.Update);
			} finally {
				main.Close();
			}
		}
	}
}
