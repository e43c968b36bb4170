/*
 * Single-node tests of the window list, headless measuring and expiry of remote aircraft, distance
 * from an ATC airport, model substitution, default variable files, variable sets and broadcast
 * matching. Most of them build a Main on a fresh temp folder and close it in finally.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Xunit;

namespace JoinFS.Tests
{
	public class MainTests
	{
		[Fact]
		public void WindowListsAnObjectSimHolds() {
			Main main = Helpers.NewMain(Helpers.NewFolder());
			try {
				main.Initialize();
				main.MainForm.Show();
				Helpers.AddAircraft(main, Helpers.Node(9000), 5, "ABC123", 0, 0);
				main.MainForm.RefreshList();
				Application.DoEvents();
				Assert.Equal("ABC123", main.MainForm.listView.Items[0].Text);
				// The third column is expected to show the sending node's endpoint.
				Assert.Equal("127.0.0.1:9000", main.MainForm.listView.Items[0].SubItems[2].Text);
			} finally {
				main.MainForm.Close();
				main.Close();
			}
		}

		[Fact]
		public void HeadlessWorkMeasuresThenExpiresRemoteAircraft() {
			Main main = Helpers.NewMain(Helpers.NewFolder());
			try {
				Helpers.AddAircraft(main, Helpers.Node(9000), 5, "A", 0, 0);
				Sim.Aircraft second = Helpers.AddAircraft(main, Helpers.Node(9000), 6, "B", 0.01, 0);
				// 0.01 rad of latitude at a radius of 6371000 m is 63710 m, so the second
				// aircraft's distance is expected within 1 m of that value from the first aircraft
				// at 0,0.
				Assert.True(Helpers.WaitFor(main, () => System.Math.Abs(second.distance - 63710) < 1, 2));
				Assert.Equal(2, main.sim.objectList.Count);
				// With no further updates, both aircraft are expected to expire within 13 s.
				Assert.True(Helpers.WaitFor(main, () => main.sim.objectList.Count == 0, 13));
			} finally {
				main.Close();
			}
		}

		[Fact]
		public void AtcMeasuresFromTheAirport() {
			Main main = Helpers.NewMain(Helpers.NewFolder(), "-atc", "egll");
			try {
				Sim.Aircraft aircraft = Helpers.AddAircraft(main, Helpers.Node(9000), 5, "A", 0, 0);
				// Arguments are lon1, lat1, lon2, lat2 in radians, measured from the aircraft at
				// 0,0 to the given coordinates for egll.
				double expected = Vector.Distance(0, 0, -0.461941 * System.Math.PI / 180, 51.4706 * System.Math.PI / 180);
				Assert.True(Helpers.WaitFor(main, () => System.Math.Abs(aircraft.distance - expected) < 1, 2));
			} finally {
				main.Close();
			}
		}

		[Fact]
		public void SubstitutionMatchOrderAndCallsign() {
			var substitution = new Substitution(Helpers.NewFolder("models.txt", "Alpha|2|1|\nBravo|3|6|BAW1\nCharlie|3|2|\n"));
			Assert.True(substitution.Match("Charlie", 3, out Substitution.Model model, out Substitution.Type type));
			Assert.Equal("Charlie", model.title);
			// With no title match, the first model with typeRole 3 in file order is Bravo, not
			// Charlie.
			substitution.Match("Other", 3, out model, out type);
			Assert.Equal("Bravo", model.title);
			// No model has typeRole 9, so the first model, Alpha, is the default.
			substitution.Match("Other", 9, out model, out type);
			Assert.Equal("Alpha", model.title);
			Assert.False(substitution.MatchTitle("Other", out model, out type));
			Assert.Null(model);
			Assert.Equal("BAW1", substitution.GetCallsign("Bravo", "X"));
			// Alpha's callsign field is empty, so the given X comes back.
			Assert.Equal("X", substitution.GetCallsign("Alpha", "X"));
			Assert.Equal(3, substitution.GetTypeRole("Bravo"));
			Assert.Equal(1, substitution.GetTypeRole("Other"));
			// An empty folder has no models.txt, so nothing can match.
			Assert.False(new Substitution(Helpers.NewFolder()).Match("Alpha", 2, out model, out type));
		}

		[Fact]
		public void DefaultVariableFilesFollowEngineType() {
			Main main = Helpers.NewMain(Helpers.NewFolder("models.txt", "Twin|1|2|\nHeli|1|4|\n"));
			try {
				// The expected files follow each model's engineType field, 2 for Twin and 4 for
				// Heli; an unknown title gives an empty list.
				Assert.Equal(new List<string> { "Plane.txt", "TwinProp.txt" }, main.sim.GetDefaultVariableFiles("Twin"));
				Assert.Equal(new List<string> { "Rotorcraft.txt", "SingleTurbine.txt" }, main.sim.GetDefaultVariableFiles("Heli"));
				Assert.Empty(main.sim.GetDefaultVariableFiles("Unknown"));
			} finally {
				main.Close();
			}
		}

		[Fact]
		public void VariableSetReadsItsFilesAndTakesValues() {
			uint heading = Variables.GetId("sim/cockpit/autopilot/heading_mag");
			uint altitude = Variables.GetId("sim/cockpit/autopilot/altitude");
			// A null main means a missing file would go unreported.
			var set = new Variables.Set(null, 1, false, new List<string> { "Plane.txt" });
			set.SetIntValues(new Dictionary<uint, int> { { heading, 90 }, { 12345, 5 } });
			Assert.Equal(90, set.intValues[heading]);
			Assert.False(set.intValues.ContainsKey(12345));
			// Request 101 is index 1, which the test expects to be the altitude variable, the
			// second entry of Plane.txt.
			set.ReceiveValue((Variables.Request)101, new Sim.FloatValue { value = 2500 });
			Assert.Equal(2500, set.floatValues[altitude]);
		}

		[Fact]
		public void BroadcastListedModel() {
			// The title is listed in lower case, yet the test expects Piper Cub to match it.
			Main main = Helpers.NewMain(Helpers.NewFolder("broadcast.txt", "piper cub\n"));
			try {
				Assert.True(main.sim.IsBroadcast(new Sim.Plane(3, "N1", "", "Piper Cub", false)));
				Assert.False(main.sim.IsBroadcast(new Sim.Plane(4, "N2", "", "Other", false)));
			} finally {
				main.Close();
			}
		}
	}
}
