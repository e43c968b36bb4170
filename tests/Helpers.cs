/*
 * Shared fixtures for the integration tests: temporary storage folders, headless Main instances,
 * polling under the sim lock, and a two-node setup in which one node joins another over loopback.
 * Test parallelization is off for the whole assembly, because Capture swaps the process-wide
 * Console.Out and the tests change shared settings.
 */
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
		/// <summary>
		/// One simulator.txt line: an airplane flagged as user, at latitude 51.47 and longitude
		/// -0.44, 300 m up, heading 0 with speed 0.
		/// </summary>
		public const string Cub = "Airplane|Piper Cub|N3|J3|1|51.47|-0.44|300|0|0\n";

		public static string NewFolder(params string[] files) {
			string folder = Path.Combine(Path.GetTempPath(), "client-tests-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			// Arguments are name/content pairs, and a trailing name without content is ignored.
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
				// Each check runs while holding the main.sim lock, the same lock that AddAircraft
				// and the tests take, and it is retried every 20 ms until the deadline.
				lock (main.sim) {
					if (condition()) {
						return true;
					}
				}
				Thread.Sleep(20);
			}
			return false;
		}

		// A has a simulator and broadcasts its boat; B, with options and the files given, joins A
		public static Main[] Pair(string[] options, params string[] files) {
			Main a = NewMain(NewFolder("simulator.txt", SimulatorTests.Objects, "broadcast.txt", "Ferry\n"), "-nickname", "Alice");
			// B joins A on loopback at the port A's node actually reports.
			var args = new System.Collections.Generic.List<string> { "-join", "127.0.0.1:" + a.network.localNode.GetNodeId().port };
			args.AddRange(options);
			Main b = NewMain(NewFolder(files), args.ToArray());
			// Pair fails unless, within 5 s, B lists two remote objects from A.
			Assert.True(WaitFor(b, () => b.sim.objectList.FindAll(o => o.IsRemote).Count == 2, 5));
			return new Main[] { a, b };
		}

		public static Sim.Aircraft RemoteUser(Main b) {
			return b.sim.objectList.Find(o => o is Sim.Aircraft && o.IsRemote) as Sim.Aircraft;
		}

		public static string Capture(Action action) {
			TextWriter original = Console.Out;
			var output = new StringWriter();
			Console.SetOut(output);
			try {
				action();
			} finally {
				// Console.Out is restored in finally so that a throwing action cannot leave output
				// redirected.
				Console.SetOut(original);
			}
			return output.ToString();
		}

		public static Network.NodeId Node(int port) {
			return new Network.NodeId(new IPEndPoint(IPAddress.Loopback, port));
		}

		public static Sim.Aircraft AddAircraft(Main main, Network.NodeId node, uint netId, string callsign, double latitude, double longitude) {
			var position = new Sim.AircraftPosition { latitude = latitude, longitude = longitude, altitude = 1000 };
			lock (main.sim) {
				return main.sim.UpdateAircraft(node, netId, true, true, callsign, "", "Model", 1, main.Time, ref position);
			}
		}
	}
}
