/*
 * Recording and playback tests on a node whose simulator lists the objects in
 * SimulatorTests.Objects. Recorded starts the recorder once the user aircraft is valid and lets it
 * run for the given seconds. Callers then lock the sim to Stop and Play, and they watch a replay
 * object owned by the recorder appear, move and leave.
 */
using System.Threading;
using Xunit;

namespace JoinFS.Tests
{
	public class RecorderTests
	{
		static Main Recorded(double seconds) {
			Main main = Helpers.NewMain(Helpers.NewFolder("simulator.txt", SimulatorTests.Objects));
			Assert.True(Helpers.WaitFor(main, () => main.sim.userAircraft?.SimValid == true, 3));
			lock (main.sim) {
				main.recorder.Record();
			}
			Thread.Sleep((int)(seconds * 1000));
			return main;
		}

		[Fact]
		public void EntriesGrowWhileRecordingOnly() {
			Main main = Recorded(1);
			try {
				int count;
				lock (main.sim) {
					count = main.sim.userAircraft.recorderObj.entries.Count;
					Assert.True(count > 10);
					// Only the aircraft gets a recorder object here, and the boat's stays null.
					Assert.Null(main.sim.objectList.Find(o => o is Sim.Boat).recorderObj);
					main.recorder.Stop();
					// The count is read again after Stop inside the same lock, since entries may
					// have been added between the first read and Stop.
					count = main.sim.userAircraft.recorderObj.entries.Count;
				}
				Thread.Sleep(300);
				Assert.Equal(count, main.sim.userAircraft.recorderObj.entries.Count);
			} finally {
				main.Close();
			}
		}

		[Fact]
		public void PlaybackFollowsTheRecordedPathThenEnds() {
			Main main = Recorded(1.5);
			try {
				lock (main.sim) {
					main.recorder.Stop();
					main.recorder.Play();
				}
				Sim.SimObject replay = null;
				Assert.True(Helpers.WaitFor(main, () => (replay = main.sim.objectList.Find(o => o.owner == Sim.SimObject.Owner.Recorder)) != null, 1));
				var entries = main.recorder.recording[0].entries;
				double first = ((Sim.AircraftPosition)entries[0].Value).longitude;
				// The first entry is cast straight to a position, while the last position is
				// searched for because later entries may hold other value types. Longitude rises
				// during recording, so first is the lower bound for InRange.
				double last = ((Sim.AircraftPosition)entries.FindLast(e => e.Value is Sim.AircraftPosition).Value).longitude;
				lock (main.sim) {
					Assert.InRange(replay.netPosition.geo.x, first, last);
					Assert.Equal("N172SP", ((Sim.Aircraft)replay).flightPlan.callsign);
				}
				Assert.True(Helpers.WaitFor(main, () => replay.netPosition.geo.x == last, 2.5));
				// When playback ends, the replay object is removed and the user aircraft is
				// present again.
				Assert.True(Helpers.WaitFor(main, () => !main.sim.objectList.Contains(replay) && main.sim.userAircraft != null, 2));
			} finally {
				main.Close();
			}
		}

		[Fact]
		public void TheOtherNodesAircraftIsRecordedAndPlayed() {
			Main[] nodes = Helpers.Pair(new string[0]);
			Main b = nodes[1];
			try {
				lock (b.sim) {
					b.recorder.Record();
				}
				Thread.Sleep(1000);
				lock (b.sim) {
					b.recorder.Stop();
					b.recorder.Play();
				}
				Assert.True(Helpers.WaitFor(b, () => b.sim.objectList.Exists(o => o.owner == Sim.SimObject.Owner.Recorder && (o as Sim.Aircraft)?.flightPlan.callsign == "N172SP"), 2));
			} finally {
				b.Close();
				nodes[0].Close();
			}
		}
	}
}
