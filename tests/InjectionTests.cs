using System;
using System.IO;
using Xunit;

namespace JoinFS.Tests
{
	public class InjectionTests
	{

		/// <summary>
		/// Great-circle metres between two positions, reading geo.x as longitude and geo.z as
		/// latitude, both in radians.
		/// </summary>
		static double Metres(Sim.Pos a, Sim.Pos b) {
			return Vector.Distance(a.geo.x, a.geo.z, b.geo.x, b.geo.z);
		}

		[Fact]
		public void RemoteAircraftAppearsAndMovesInTheSimulator() {
			Main[] nodes = Helpers.Pair(new string[0], "simulator.txt", Helpers.Cub);
			Main b = nodes[1];
			try {
				Sim.Aircraft aircraft = Helpers.RemoteUser(b);
				Assert.True(Helpers.WaitFor(b, () => aircraft.Created && aircraft.SimValid, 5));
				double longitude = aircraft.simPosition.geo.x;
				// Expects the injected copy's longitude to grow within 3 s, and the copy then to
				// sit within 50 m of A's user aircraft.
				Assert.True(Helpers.WaitFor(b, () => aircraft.simPosition.geo.x > longitude + 1e-6, 3));
				lock (nodes[0].sim) {
					Assert.InRange(Metres(aircraft.simPosition, nodes[0].sim.userAircraft.simPosition), 0, 50);
				}
				File.Delete(Path.Combine(b.storageFolder, "simulator.txt"));
				Assert.True(Helpers.WaitFor(b, () => !b.sim.IsConnected && !aircraft.Created, 2));
				File.WriteAllText(Path.Combine(b.storageFolder, "simulator.txt"), Helpers.Cub);
				lock (b.sim) {
					b.sim.Connect();
				}
				Assert.True(Helpers.WaitFor(b, () => aircraft.Created && b.sim.simulator.items.Exists(i => i.id == aircraft.simId && i.info.title == "Cessna 172"), 5));
			} finally {
				b.Close();
				nodes[0].Close();
			}
		}

		[Fact]
		public void InjectedAircraftTakesTheNickname() {
			Properties.Settings.Default.ShowNicknames = true;
			Main[] nodes = Helpers.Pair(new string[0], "simulator.txt", Helpers.Cub);
			Main b = nodes[1];
			try {
				Sim.Aircraft aircraft = Helpers.RemoteUser(b);
				Assert.True(Helpers.WaitFor(b, () => aircraft.Created, 5));
				Assert.True(Helpers.WaitFor(b, () => b.sim.simulator.items.Find(i => i.id == aircraft.simId).info.callsign == "Alice", 1));
			} finally {
				// The setting is restored in finally because Properties.Settings.Default is shared
				// by every test.
				Properties.Settings.Default.ShowNicknames = false;
				b.Close();
				nodes[0].Close();
			}
		}

		[Fact]
		public void RemovedBeyondRangeAndWhenTheNodeCloses() {
			Main[] nodes = Helpers.Pair(new[] { "-range", "5" }, "simulator.txt", Helpers.Cub);
			Main b = nodes[1];
			try {
				Sim.Aircraft aircraft = Helpers.RemoteUser(b);
				// Three items means B's own Cub plus A's two objects injected.
				Assert.True(Helpers.WaitFor(b, () => aircraft.Created && b.sim.simulator.items.Count == 3, 7));
				lock (nodes[0].sim) {
					nodes[0].sim.SetData(Sim.Definition.ObjectPosition, 1, new Sim.ObjectPosition { latitude = 51.9 * Math.PI / 180, longitude = -0.46 * Math.PI / 180, altitude = 300 });
				}
				Assert.True(Helpers.WaitFor(b, () => !aircraft.Created && b.sim.simulator.items.Count == 2, 3));
				nodes[0].Close();
				// Closing A should remove its remaining object too, which leaves only B's own Cub.
				Assert.True(Helpers.WaitFor(b, () => b.sim.simulator.items.Count == 1, 2));
			} finally {
				b.Close();
			}
		}

		[Fact]
		public void EmptyModelRefusedOnce() {
			Main main = Helpers.NewMain(Helpers.NewFolder("simulator.txt", Helpers.Cub));
			try {
				Assert.True(Helpers.WaitFor(main, () => main.sim.userAircraft != null, 3));
				Sim.SimObject obj = null;
				string output = Helpers.Capture(() => {
					var position = new Sim.ObjectPositionVelocity { latitude = 51.47 * Math.PI / 180, longitude = -0.44 * Math.PI / 180 };
					lock (main.sim) {
						obj = main.sim.Update(Helpers.Node(9000), 7, "", 1, 1, ref position);
					}
					// The 5 s wait inside Capture leaves time for any repeated attempt to print.
					System.Threading.Thread.Sleep(5000);
				});
				Assert.True(obj.injectFailed);
				// Splitting on the message gives two pieces only when it appears exactly once, so
				// a single failure report is asserted.
				Assert.Equal(2, output.Split(new[] { "Failed to inject" }, StringSplitOptions.None).Length);
			} finally {
				main.Close();
			}
		}

		[Fact]
		public void ShadowedAircraftDrivesTheUserAircraft() {
			Main[] nodes = Helpers.Pair(new string[0], "simulator.txt", Helpers.Cub);
			Main b = nodes[1];
			try {
				Sim.Aircraft remote = Helpers.RemoteUser(b);
				Assert.True(Helpers.WaitFor(b, () => b.sim.userAircraft?.SimValid == true && remote.NetValid, 3));
				b.sim.RequestShadow(remote);
				// Shadowing is expected to bring B's user aircraft within 100 m of A's user and to
				// uninject the remote copy.
				Func<bool> followed = () => { lock (nodes[0].sim) { return Metres(b.sim.userAircraft.simPosition, nodes[0].sim.userAircraft.simPosition) < 100 && !remote.Created; } };
				Assert.True(Helpers.WaitFor(b, followed, 3));
				lock (nodes[0].sim) {
					// Moves A's object 1 to a new spot facing east (pi/2); the sleep gives the
					// move time to spread before B is expected to follow again.
					nodes[0].sim.SetData(Sim.Definition.ObjectPosition, 1, new Sim.ObjectPosition { latitude = 51.475 * Math.PI / 180, longitude = -0.46 * Math.PI / 180, altitude = 300, heading = (float)Math.PI / 2 });
				}
				System.Threading.Thread.Sleep(500);
				Assert.True(Helpers.WaitFor(b, followed, 3));
			} finally {
				b.Close();
				nodes[0].Close();
			}
		}
	}
}
