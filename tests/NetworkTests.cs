/*
 * Tests run two nodes in one process and check what the second node receives from the first: its
 * aircraft and boat, variable values, flight plan and METAR, the nickname as display callsign, and
 * how often positions arrive. They also check that a node is removed when it closes and when it
 * falls silent, and that a repeated Sim.Update gives an object a new model. Each test closes its
 * nodes in finally, so ports and threads do not leak into later tests.
 */
using System.Collections.Generic;
using Xunit;

namespace JoinFS.Tests
{
	public class NetworkTests
	{
		static readonly uint Heading = Variables.GetId("sim/cockpit/autopilot/heading_mag");

		[Fact]
		public void AircraftAndBoatReachTheJoinedNodeAndMove() {
			Main[] nodes = Helpers.Pair(new string[0]);
			try {
				Main b = nodes[1];
				Sim.SimObject boat = b.sim.objectList.Find(o => !(o is Sim.Aircraft));
				Assert.Equal("N172SP", Helpers.RemoteUser(b).flightPlan.callsign);
				Assert.Equal("Ferry", boat.modelTitle);
				// The boat's node port equals the first node's local port, which shows that the
				// object on nodes[1] came from nodes[0].
				Assert.Equal(nodes[0].network.localNode.GetNodeId().port, boat.nodeId.port);
				double latitude = boat.netPosition.geo.z;
				double distance = boat.distance;
				// Latitude and distance are sampled first and then must both change, which proves
				// the boat keeps moving after it arrives and did not merely appear.
				Assert.True(Helpers.WaitFor(b, () => boat.netPosition.geo.z > latitude && boat.distance != distance, 3));
			} finally {
				nodes[1].Close();
				nodes[0].Close();
			}
		}

		[Fact]
		public void ValuesFlightPlanAndMetarReachTheJoinedNode() {
			Main[] nodes = Helpers.Pair(new string[0]);
			try {
				// Writes to sim state are made under a lock on the sim object, the same object
				// other tests lock before they read it.
				lock (nodes[0].sim) {
					nodes[0].sim.userAircraft.variableSet.SetValue(Heading, 123);
					nodes[0].sim.userAircraft.flightPlan.destination = "EGKK";
				}
				Sim.Aircraft aircraft = Helpers.RemoteUser(nodes[1]);
				Assert.True(Helpers.WaitFor(nodes[1], () => aircraft.variableSet.intValues[Heading] == 123, 3));
				Assert.True(Helpers.WaitFor(nodes[1], () => aircraft.flightPlan.destination == "EGKK", 7));
				Assert.True(Helpers.WaitFor(nodes[1], () => aircraft.metar == "EGLL 141150Z 24010KT 9999 Q1015", 3));
			} finally {
				nodes[1].Close();
				nodes[0].Close();
			}
		}

		[Fact]
		public void GoodbyeAndTimeoutRemoveTheNode() {
			Main[] nodes = Helpers.Pair(new string[0]);
			Main c = Helpers.NewMain(Helpers.NewFolder(), "-join", "127.0.0.1:" + nodes[1].network.localNode.GetNodeId().port);
			Main b = nodes[1];
			try {
				Assert.True(Helpers.WaitFor(b, () => b.network.localNode.nodes.Count == 2, 3));
				nodes[0].Close();
				// Closing nodes[0] must drop its objects and its node entry within one second, so
				// this removal cannot depend on the timeout checked below.
				Assert.True(Helpers.WaitFor(b, () => b.sim.objectList.Count == 0 && b.network.localNode.nodes.Count == 1, 1));
				lock (b.sim) {
					// Setting the remaining node's lastHeard to -100 makes it look long silent, so
					// the timeout must remove it within six seconds even though c is still
					// running.
					b.network.localNode.nodes[b.network.localNode.GetNodeList()[0]].lastHeard = -100;
				}
				Assert.True(Helpers.WaitFor(b, () => b.network.localNode.nodes.Count == 0, 6));
			} finally {
				c.Close();
				b.Close();
			}
		}

		[Fact]
		public void NicknameShownAsCallsign() {
			Main[] nodes = Helpers.Pair(new string[0]);
			try {
				// The setting is static and shared between tests, so finally turns it off again to
				// keep other tests unaffected.
				Properties.Settings.Default.ShowNicknames = true;
				lock (nodes[1].sim) {
					Assert.Equal("Alice", nodes[1].sim.GetDisplayCallsign(Helpers.RemoteUser(nodes[1])));
				}
			} finally {
				Properties.Settings.Default.ShowNicknames = false;
				nodes[1].Close();
				nodes[0].Close();
			}
		}

		[Fact]
		public void NodeWithoutSimulatorGetsOnePositionIn32() {
			Main[] nodes = Helpers.Pair(new string[0]);
			try {
				Sim.Aircraft aircraft = Helpers.RemoteUser(nodes[1]);
				var times = new HashSet<double>();
				// The predicate is always false, so WaitFor runs the full two seconds and its
				// result is ignored; each distinct netTime seen is added to the set, which must
				// end up holding 2 to 20 values.
				Helpers.WaitFor(nodes[1], () => !times.Add(aircraft.netTime) && false, 2);
				Assert.InRange(times.Count, 2, 20);
			} finally {
				nodes[1].Close();
				nodes[0].Close();
			}
		}

		[Fact]
		public void ObjectTakesANewModel() {
			Main main = Helpers.NewMain(Helpers.NewFolder());
			try {
				var position = new Sim.ObjectPositionVelocity { latitude = 0.1 };
				lock (main.sim) {
					// All three calls pass node 9000 and 4, and the assertions run on the obj
					// returned by the first call, so a later model change must update that same
					// instance's title and position.
					Sim.SimObject obj = main.sim.Update(Helpers.Node(9000), 4, "Old", 1, 1, ref position);
					main.sim.Update(Helpers.Node(9000), 4, "New", 1, 2, ref position);
					position.latitude = 0.2;
					main.sim.Update(Helpers.Node(9000), 4, "New", 1, 3, ref position);
					Assert.Equal("New", obj.modelTitle);
					Assert.Equal(0.2, obj.netPosition.geo.z);
				}
			} finally {
				main.Close();
			}
		}
	}
}
