/*
 * Tests the simulator connection fed by simulator.txt in the node's folder: connecting and listing
 * objects, movement, and losing the connection when the file is removed. They also cover a failed
 * start followed by a manual Connect, and the height adjustment, variable set and hide files read
 * from the same folder. Each test builds its folder with Helpers.NewFolder and waits for state
 * changes with Helpers.WaitFor.
 */
using System;
using System.IO;
using Xunit;

namespace JoinFS.Tests
{
	public class SimulatorTests
	{
		/// <summary>
		/// Three pipe-separated object lines and one METAR line. The tests expect three objects and
		/// the METAR on the user aircraft, so the METAR line adds no object.
		/// </summary>
		public const string Objects = "Airplane|Cessna 172|N172SP|C172|1|51.47|-0.46|300|90|60\nAirplane|Boeing 737|BAW123|B737|0|51.48|-0.45|1000|270|120\nBoat|Ferry|||0|51.46|-0.47|0|0|5\nMETAR EGLL EGLL 141150Z 24010KT 9999 Q1015\n";

		[Fact]
		public void ConnectListMoveAndQuit() {
			string folder = Helpers.NewFolder("simulator.txt", Objects);
			Main main = Helpers.NewMain(folder);
			try {
				Assert.True(Helpers.WaitFor(main, () => main.sim.objectList.Count == 3 && main.sim.userAircraft?.SimValid == true, 3));
				Assert.Equal("Stand-in", main.sim.GetSimulatorName());
				Assert.Equal("N172SP", main.sim.userAircraft.flightPlan.callsign);
				// The boat, third in Objects, sits at index 2.
				Assert.IsType<Sim.Boat>(main.sim.objectList[2]);
				Assert.Equal("EGLL 141150Z 24010KT 9999 Q1015", main.sim.userAircraft.metar);
				double longitude = main.sim.userAircraft.simPosition.geo.x;
				Assert.True(Helpers.WaitFor(main, () => main.sim.userAircraft.simPosition.geo.x > longitude, 2));
				File.Delete(Path.Combine(folder, "simulator.txt"));
				// Deleting the file ends the connection and clears every object.
				Assert.True(Helpers.WaitFor(main, () => !main.sim.IsConnected && main.sim.objectList.Count == 0, 2));
			} finally {
				main.Close();
			}
		}

		[Fact]
		public void FailedAttemptThenConnect() {
			string folder = Helpers.NewFolder();
			Main main = null;
			string output = Helpers.Capture(() => {
				main = Helpers.NewMain(folder);
				System.Threading.Thread.Sleep(300);
			});
			try {
				Assert.Contains("Unable to connect to simulator", output);
				File.WriteAllText(Path.Combine(folder, "simulator.txt"), Objects);
				System.Threading.Thread.Sleep(300);
				lock (main.sim) {
					// Writing the file does not connect the node by itself within 300 ms, but
					// CanConnect becomes true and the explicit Connect brings in the three
					// objects.
					Assert.False(main.sim.IsConnected);
					Assert.True(main.sim.CanConnect);
					main.sim.Connect();
				}
				Assert.True(Helpers.WaitFor(main, () => main.sim.IsConnected && main.sim.objectList.Count == 3, 2));
			} finally {
				main.Close();
			}
		}

		[Fact]
		public void HeightsLoadOnConnectAndSave() {
			string folder = Helpers.NewFolder("simulator.txt", Objects, "models.txt", "Cessna 172|1|1|\n", "heights - Stand-in.txt", "Cessna 172=25\ngarbage\n");
			Main main = null;
			string output = Helpers.Capture(() => {
				main = Helpers.NewMain(folder);
				Helpers.WaitFor(main, () => main.sim.userAircraft != null, 3);
			});
			try {
				// The bad line is logged with the BadHeightAdjustment text and skipped, while the
				// valid line still loads 25.
				Assert.Contains("ERROR - " + Resources.Strings.BadHeightAdjustment + ": garbage", output);
				lock (main.sim) {
					Substitution.Model model = main.sim.userAircraft.subModel;
					Assert.Equal(25, main.sim.GetHeightAdjustment(model));
					main.sim.SetHeightAdjustment(model, 40);
					main.sim.SaveHeightAdjustments();
					// Setting 0 after saving and then reading back 40 shows that
					// LoadHeightAdjustments reads the file rather than keeping the value in
					// memory.
					main.sim.SetHeightAdjustment(model, 0);
					main.sim.LoadHeightAdjustments();
					Assert.Equal(40, main.sim.GetHeightAdjustment(model));
				}
				// The saved file holds only the valid entry, and the bad line is not written back.
				Assert.Equal("Cessna 172=40", File.ReadAllText(Path.Combine(folder, "heights - Stand-in.txt")).Trim());
			} finally {
				main.Close();
			}
		}

		[Fact]
		public void VariablesLoadOnConnectAndSaveOnlyChangedSets() {
			string folder = Helpers.NewFolder("simulator.txt", Objects, "models.txt", "Boeing 737|1|6|\n", "variables.txt", "Cessna 172[+]Plane.txt[+]SingleProp.txt\nBoeing 737|Plane.txt|TwinTurbine.txt\n");
			Main main = Helpers.NewMain(folder);
			try {
				Assert.True(Helpers.WaitFor(main, () => main.sim.objectList.Count == 3, 3));
				lock (main.sim) {
					// The Boeing 737 line uses '|' and the Cessna 172 line uses "[+]", and both
					// load into lists of file names; the user aircraft's variable set then holds
					// two float values.
					Assert.Equal(new[] { "Plane.txt", "TwinTurbine.txt" }, main.sim.variableSets["Boeing 737"]);
					Assert.Equal(new[] { "Plane.txt", "SingleProp.txt" }, main.sim.GetVariableFiles("Cessna 172"));
					Assert.Equal(2, main.sim.userAircraft.variableSet.floatValues.Count);
					main.sim.SaveVariables();
				}
				// After SaveVariables, only the Cessna 172 line remains, in its "[+]" form, and
				// the Boeing 737 set, though loaded, is not written.
				Assert.Equal("Cessna 172[+]Plane.txt[+]SingleProp.txt", File.ReadAllText(Path.Combine(folder, "variables.txt")).Trim());
			} finally {
				main.Close();
			}
		}

		[Fact]
		public void HiddenCallsignGoesTo50000() {
			Main main = Helpers.NewMain(Helpers.NewFolder("simulator.txt", Objects, "hide.txt", "baw123\n"));
			try {
				Assert.True(Helpers.WaitFor(main, () => main.sim.objectList.Count == 3, 3));
				// hide.txt lists "baw123" in lower case, yet BAW123 is moved to an altitude of
				// 50000, so the match ignores case; the user aircraft keeps its 300.
				Sim.SimObject hidden = main.sim.objectList.Find(o => (o as Sim.Aircraft)?.flightPlan.callsign == "BAW123");
				Assert.True(Helpers.WaitFor(main, () => hidden.simPosition.geo.y == 50000, 2));
				Assert.Equal(300, main.sim.userAircraft.simPosition.geo.y);
			} finally {
				main.Close();
			}
		}
	}
}
