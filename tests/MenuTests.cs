/*
 * Drives the main window's menus on node B of a two-node pair and checks the effects on B's
 * simulator state, files and settings. Window builds the pair with B's simulator file holding the
 * Cub, and waits until B's user aircraft and A's remote user are valid. Click refreshes the list,
 * selects the row tagged with the given object, and clicks a menu item found by its text. Close
 * shuts the window before closing both nodes.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace JoinFS.Tests
{
	public class MenuTests
	{
		/// <summary>
		/// Id of the heading-bug variable, hashed the same way Variables.Set keys its dictionaries.
		/// </summary>
		static readonly uint Heading = Variables.GetId("sim/cockpit/autopilot/heading_mag");

		// B (with Cub's simulator and a window) joined A; A's user aircraft listed at B
		static Main[] Window(params string[] files) {
			// The extra files go first and simulator.txt with the Cub goes last, all as
			// name/content pairs for NewFolder.
			Main[] nodes = Helpers.Pair(new string[0], files.Concat(new[] { "simulator.txt", Helpers.Cub }).ToArray());
			nodes[1].Initialize();
			nodes[1].MainForm.Show();
			Assert.True(Helpers.WaitFor(nodes[1], () => nodes[1].sim.userAircraft?.SimValid == true && Helpers.RemoteUser(nodes[1]).NetValid, 3));
			return nodes;
		}

		static void Close(Main[] nodes) {
			nodes[1].MainForm.Close();
			nodes[1].Close();
			nodes[0].Close();
		}

		static void Click(Main main, string menu, string item, Sim.SimObject select = null) {
			main.MainForm.RefreshList();
			foreach (ListViewItem row in main.MainForm.listView.Items) {
				// Rows are matched to the Tag by reference, so passing no object selects only rows
				// whose Tag is null.
				row.Selected = row.Tag == select;
			}
			var top = main.MainForm.menu.Items.Cast<ToolStripMenuItem>().First(i => i.Text == menu);
			// First throws when the menu or item text is missing, which fails the test.
			top.DropDownItems.Cast<ToolStripItem>().First(i => i.Text == item).PerformClick();
		}

		static double Metres(Main b, Main a) {
			lock (a.sim) {
				return Vector.Distance(b.sim.userAircraft.simPosition.geo.x, b.sim.userAircraft.simPosition.geo.z, a.sim.userAircraft.simPosition.geo.x, a.sim.userAircraft.simPosition.geo.z);
			}
		}

		[Fact]
		public void ConnectAfterNoconnectAndAfterAQuit() {
			string folder = Helpers.NewFolder("variables.txt", "Piper Cub|Plane.txt\n", "simulator.txt", Helpers.Cub);
			// Built without -headless and with -noconnect, so the first Simulator item is expected
			// to start enabled.
			Main main = new Main(new[] { "-folder", folder, "-port", "0", "-noconnect" });
			try {
				main.Initialize();
				main.MainForm.RefreshList();
				// Substring(9) skips a fixed 9-character prefix on the first monitor line.
				Assert.StartsWith("Network open on port", main.MainForm.monitor.Lines[0].Substring(9));
				Assert.True(main.MainForm.menu.Items.Cast<ToolStripMenuItem>().First().DropDownItems[0].Enabled);
				Click(main, "Simulator", "Connect");
				Assert.True(Helpers.WaitFor(main, () => main.sim.IsConnected, 2));
				Click(main, "Simulator", "Save variables");
				Assert.False(main.MainForm.menu.Items.Cast<ToolStripMenuItem>().First().DropDownItems[0].Enabled);
				// The test expects the saved file to join the title and file name with [+] in
				// place of the |.
				Assert.Equal("Piper Cub[+]Plane.txt", File.ReadAllText(Path.Combine(folder, "variables.txt")).Trim());
				File.Delete(Path.Combine(folder, "simulator.txt"));
				Assert.True(Helpers.WaitFor(main, () => !main.sim.IsConnected, 2));
				main.MainForm.RefreshList();
				Assert.True(main.MainForm.menu.Items.Cast<ToolStripMenuItem>().First().DropDownItems[0].Enabled);
			} finally {
				main.MainForm.Close();
				main.Close();
			}
		}

		[Fact]
		public void HeightItemsAndSaveLoadHeights() {
			// models.txt lists Cessna 172, so the aircraft gets a subModel to key its height
			// adjustment.
			Main[] nodes = Window("models.txt", "Cessna 172|1|1|\n");
			Main b = nodes[1];
			try {
				Sim.Aircraft aircraft = Helpers.RemoteUser(b);
				Click(b, "Object", "Height +10 cm", aircraft);
				Click(b, "Object", "Height +10 cm", aircraft);
				Click(b, "Object", "Height -10 cm", aircraft);
				// Two clicks of +10 and one of -10 leave an adjustment of 10.
				Assert.Equal(10, b.sim.GetHeightAdjustment(aircraft.subModel));
				Click(b, "Simulator", "Save heights");
				lock (b.sim) {
					b.sim.SetHeightAdjustment(aircraft.subModel, 0);
				}
				// Loading should restore the saved 10 over the 0 that was just set.
				Click(b, "Simulator", "Load heights");
				Assert.Equal(10, b.sim.GetHeightAdjustment(aircraft.subModel));
				Assert.Equal("Cessna 172=10", File.ReadAllText(Path.Combine(b.storageFolder, "heights - Stand-in.txt")).Trim());
			} finally {
				Close(nodes);
			}
		}

		[Fact]
		public void FollowPutsTheUserAircraftBehind() {
			Main[] nodes = Window();
			try {
				// The two user aircraft are expected to start between 700 and 2000 m apart.
				Assert.InRange(Metres(nodes[1], nodes[0]), 700, 2000);
				Click(nodes[1], "Object", "Follow", Helpers.RemoteUser(nodes[1]));
				// Follow is expected to bring B's user within 150 m of A's.
				Assert.True(Helpers.WaitFor(nodes[1], () => Metres(nodes[1], nodes[0]) < 150, 2));
			} finally {
				Close(nodes);
			}
		}

		[Fact]
		public void ShadowThenUnshadow() {
			Main[] nodes = Window();
			Main b = nodes[1];
			try {
				Sim.Pos start = b.sim.userAircraft.simPosition.Clone();
				Click(b, "Object", "Shadow", Helpers.RemoteUser(b));
				Assert.True(Helpers.WaitFor(b, () => b.sim.shadowAircraft != null && Metres(b, nodes[0]) < 100, 3));
				Click(b, "Object", "Unshadow");
				// Unshadow is expected to return B's user to its starting longitude within 1e-7
				// rad.
				Assert.True(Helpers.WaitFor(b, () => b.sim.shadowAircraft == null && Math.Abs(b.sim.userAircraft.simPosition.geo.x - start.geo.x) < 1e-7, 2));
			} finally {
				Close(nodes);
			}
		}

		[Fact]
		public void TrackAndBearingSetTheHeadingBug() {
			Main[] nodes = Window();
			Main b = nodes[1];
			try {
				Click(b, "Object", "Track", Helpers.RemoteUser(b));
				// Track is expected to set the heading bug to 90, and Bearing then to about 270,
				// within 10.
				Assert.True(Helpers.WaitFor(b, () => b.sim.userAircraft.variableSet.intValues.ContainsKey(Heading) && b.sim.userAircraft.variableSet.intValues[Heading] == 90, 2));
				Click(b, "Object", "Bearing", Helpers.RemoteUser(b));
				Assert.True(Helpers.WaitFor(b, () => Math.Abs(b.sim.userAircraft.variableSet.intValues[Heading] - 270) < 10, 2));
			} finally {
				Close(nodes);
			}
		}

		[Fact]
		public void WeatherFromThisAircraft() {
			Main[] nodes = Window();
			Main b = nodes[1];
			try {
				Assert.True(Helpers.WaitFor(b, () => Helpers.RemoteUser(b).metar.Length > 0, 2));
				Assert.Equal("", b.sim.userAircraft.metar);
				Click(b, "Object", "Weather from this aircraft", Helpers.RemoteUser(b));
				// The exact report is expected to be copied onto B's user.
				Assert.True(Helpers.WaitFor(b, () => b.sim.userAircraft.metar == "EGLL 141150Z 24010KT 9999 Q1015", 2));
			} finally {
				Close(nodes);
			}
		}

		[Fact]
		public void HandControlAndTakeItBack() {
			Main[] nodes = Window();
			Main b = nodes[1];
			try {
				Click(b, "Object", "Hand control to this pilot", Helpers.RemoteUser(b));
				// Handing control is expected to mark B's user as network controlled and bring it
				// within 100 m of A's.
				Assert.True(Helpers.WaitFor(b, () => b.sim.userAircraft.netControlled && Metres(b, nodes[0]) < 100, 3));
				Click(b, "Object", "Take control back");
				Assert.True(Helpers.WaitFor(b, () => !b.sim.userAircraft.netControlled, 1));
			} finally {
				Close(nodes);
			}
		}

		[Fact]
		public void UnloadModelAndRemoveAll() {
			Main[] nodes = Window();
			Main b = nodes[1];
			try {
				Sim.Aircraft aircraft = Helpers.RemoteUser(b);
				Assert.True(Helpers.WaitFor(b, () => aircraft.Created, 3));
				// Unloading is expected to uninject the copy but keep it listed; Remove all then
				// drops it from the list.
				Click(b, "Object", "Unload this model", aircraft);
				Assert.True(Helpers.WaitFor(b, () => !aircraft.Created, 1));
				Click(b, "Object", "Remove all");
				Assert.True(Helpers.WaitFor(b, () => !b.sim.objectList.Contains(aircraft), 1));
			} finally {
				Close(nodes);
			}
		}

		[Fact]
		public void OptionsChangeTheListAndBroadcasts() {
			Main[] nodes = Window();
			Main b = nodes[1];
			try {
				// Option item texts match the setting names, and each click is expected to turn
				// its setting on.
				Click(b, "Options", "ShowNicknames");
				b.MainForm.RefreshList();
				Assert.Contains("Alice", b.MainForm.listView.Items.Cast<ListViewItem>().Select(i => i.Text));
				// VRS_Hornet is expected to broadcast only once BroadcastTacpack is on, while
				// AutoBroadcast makes any model broadcast.
				var tacpack = new Sim.Plane(8, "X", "", "VRS_Hornet", false);
				var other = new Sim.Plane(9, "Y", "", "Other", false);
				Assert.False(b.sim.IsBroadcast(tacpack));
				Click(b, "Options", "BroadcastTacpack");
				Assert.True(b.sim.IsBroadcast(tacpack) && !b.sim.IsBroadcast(other));
				Click(b, "Options", "AutoBroadcast");
				Assert.True(b.sim.IsBroadcast(other));
				Click(b, "Options", "ElevationCorrection");
				Assert.True(Properties.Settings.Default.ElevationCorrection);
			} finally {
				// The settings are reset and saved in finally because Properties.Settings.Default
				// persists beyond this test.
				foreach (string setting in new[] { "ShowNicknames", "AutoBroadcast", "BroadcastTacpack", "ElevationCorrection" }) {
					Properties.Settings.Default[setting] = false;
				}
				Properties.Settings.Default.Save();
				Close(nodes);
			}
		}
	}
}
