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
					Assert.Null(main.sim.objectList.Find(o => o is Sim.Boat).recorderObj);
					main.recorder.Stop();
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
				double last = ((Sim.AircraftPosition)entries.FindLast(e => e.Value is Sim.AircraftPosition).Value).longitude;
				lock (main.sim) {
					Assert.InRange(replay.netPosition.geo.x, first, last);
					Assert.Equal("N172SP", ((Sim.Aircraft)replay).flightPlan.callsign);
				}
				Assert.True(Helpers.WaitFor(main, () => replay.netPosition.geo.x == last, 2.5));
				Assert.True(Helpers.WaitFor(main, () => !main.sim.objectList.Contains(replay) && main.sim.userAircraft != null, 2));
			} finally {
				main.Close();
			}
		}
	}
}
