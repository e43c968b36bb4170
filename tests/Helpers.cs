using System;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JoinFS.Tests
{
	static class Helpers
	{
		public static string NewFolder(params string[] files) {
			string folder = Path.Combine(Path.GetTempPath(), "client-tests-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			for (int index = 0; index + 1 < files.Length; index += 2) {
				File.WriteAllText(Path.Combine(folder, files[index]), files[index + 1]);
			}
			return folder;
		}

		public static Main NewMain(string folder, params string[] options) {
			var args = new System.Collections.Generic.List<string> { "-headless", "-folder", folder, "-port", "0" };
			args.AddRange(options);
			return new Main(args.ToArray());
		}

		public static bool WaitFor(Main main, Func<bool> condition, double seconds) {
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (DateTime.Now < end) {
				lock (main.sim) {
					if (condition()) {
						return true;
					}
				}
				Thread.Sleep(20);
			}
			return false;
		}

		public static íëøêùåïåæ.ðàëá Node(int port) {
			return new íëøêùåïåæ.ðàëá(new IPEndPoint(IPAddress.Loopback, port));
		}

		public static Sim.Aircraft AddAircraft(Main main, íëøêùåïåæ.ðàëá node, uint netId, string callsign, double latitude, double longitude) {
			var position = new Sim.AircraftPosition { latitude = latitude, longitude = longitude, altitude = 1000 };
			lock (main.sim) {
				return main.sim.UpdateAircraft(node, netId, true, true, callsign, "", "Model", 1, main.ûøëøíòîäåíæ, ref position);
			}
		}
	}
}
