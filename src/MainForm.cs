/*
 * Builds the window: a list of simulator objects, a read-only monitor box and menus whose items
 * call into sim, network and recorder. Most items run through Locked, which takes the same sim
 * lock as the background loop, so those menu changes never interleave with a work pass. A
 * one-second timer drains queued monitor lines and rebuilds the list, and ShowTitle may also be
 * called from other threads.
 */
using System;
using System.Windows.Forms;

namespace JoinFS
{
	//=================================================================================================
	// The window: the object list, the monitor and the menus
	//=================================================================================================
	public class MainForm : Form
	{
		private Main main;
		internal ListView listView = new ListView();
		internal TextBox monitor = new TextBox();
		internal MenuStrip menu = new MenuStrip();
		private System.Windows.Forms.Timer refreshTimer = new System.Windows.Forms.Timer();
		private ToolStripMenuItem connectItem;

		//-------------------------------------------------------------------------------------------------
		// Constructor
		//-------------------------------------------------------------------------------------------------
		public MainForm(Main main) {
			this.main = main;
			Width = 800;
			Height = 600;
			listView.View = View.Details;
			listView.FullRowSelect = true;
			listView.MultiSelect = false;
			listView.Dock = DockStyle.Fill;
			foreach (string column in new string[] { "Callsign", "Model", "Owner", "Distance (nm)", "Sim ID" }) {
				listView.Columns.Add(column, column == "Model" ? 260 : 110);
			}
			monitor.Multiline = true;
			monitor.ReadOnly = true;
			monitor.ScrollBars = ScrollBars.Vertical;
			monitor.Dock = DockStyle.Bottom;
			monitor.Height = 200;
			// Controls added later dock first: the menu takes the top, the monitor the bottom, and
			// the list fills what is left.
			Controls.Add(listView);
			Controls.Add(monitor);
			Controls.Add(menu);
			MainMenuStrip = menu;
			ToolStripMenuItem simulatorMenu = AddMenu("Simulator");
			connectItem = Item(simulatorMenu, "Connect", () => Locked(main.sim.Connect));
			Item(simulatorMenu, "Load heights", () => Locked(main.sim.LoadHeightAdjustments));
			Item(simulatorMenu, "Save heights", () => Locked(main.sim.SaveHeightAdjustments));
			Item(simulatorMenu, "Save variables", () => Locked(main.sim.SaveVariables));
			ToolStripMenuItem objectMenu = AddMenu("Object");
			Item(objectMenu, "Follow", () => main.sim.RequestFollow(Selected as Sim.Aircraft));
			Item(objectMenu, "Shadow", () => main.sim.RequestShadow(Selected as Sim.Aircraft));
			Item(objectMenu, "Unshadow", main.sim.RequestUnshadow);
			Item(objectMenu, "Track", () => Locked(() => { main.sim.trackObject = Selected; main.sim.bearingObject = null; }));
			Item(objectMenu, "Bearing", () => Locked(() => { main.sim.bearingObject = Selected; main.sim.trackObject = null; }));
			Item(objectMenu, "Weather from this aircraft", () => Locked(() => main.sim.SetWeatherAircraft(Selected as Sim.Aircraft)));
			// With nothing selected this stores the default node, the same no-node value that Take
			// control back sets.
			Item(objectMenu, "Hand control to this pilot", () => Locked(() => main.network.controllingNode = Selected?.nodeId ?? default(Network.NodeId)));
			Item(objectMenu, "Take control back", () => Locked(() => main.network.controllingNode = default(Network.NodeId)));
			// Read and write happen in one locked call, so the +10 applies to the value current at
			// that moment; an adjustment of 30 becomes 40.
			Item(objectMenu, "Height +10 cm", () => Locked(() => main.sim.SetHeightAdjustment(Selected?.subModel, main.sim.GetHeightAdjustment(Selected?.subModel) + 10)));
			Item(objectMenu, "Height -10 cm", () => Locked(() => main.sim.SetHeightAdjustment(Selected?.subModel, main.sim.GetHeightAdjustment(Selected?.subModel) - 10)));
			Item(objectMenu, "Unload this model", () => main.sim.RequestUnloadModel(Selected?.modelTitle));
			Item(objectMenu, "Remove all", main.sim.RequestRemoveAll);
			ToolStripMenuItem recorderMenu = AddMenu("Recorder");
			Item(recorderMenu, "Record", () => Locked(main.recorder.Record));
			Item(recorderMenu, "Stop", () => Locked(main.recorder.Stop));
			Item(recorderMenu, "Play", () => Locked(main.recorder.Play));
			ToolStripMenuItem optionsMenu = AddMenu("Options");
			foreach (string setting in new string[] { "ShowNicknames", "AutoBroadcast", "BroadcastTacpack", "ElevationCorrection" }) {
				// Each setting name must exist in the application settings as a bool or the cast
				// fails; the handler saves as soon as the check changes, and because the foreach
				// variable is fresh on each pass, each handler writes its own setting.
				var option = new ToolStripMenuItem(setting) { CheckOnClick = true, Checked = (bool)Properties.Settings.Default[setting] };
				option.CheckedChanged += (sender, e) => { Properties.Settings.Default[setting] = option.Checked; Properties.Settings.Default.Save(); };
				optionsMenu.DropDownItems.Add(option);
			}
			refreshTimer.Interval = 1000;
			refreshTimer.Tick += (sender, e) => RefreshList();
			refreshTimer.Start();
			ShowTitle();
			RefreshList();
		}

		private ToolStripMenuItem AddMenu(string text) {
			var item = new ToolStripMenuItem(text);
			menu.Items.Add(item);
			return item;
		}

		private ToolStripMenuItem Item(ToolStripMenuItem parent, string text, Action action) {
			var item = new ToolStripMenuItem(text);
			item.Click += (sender, e) => action();
			parent.DropDownItems.Add(item);
			return item;
		}

		/// <summary>
		/// Runs the action on the UI thread while holding the sim lock that the background loop
		/// holds for each pass.
		/// </summary>
		private void Locked(Action action) {
			lock (main.sim) {
				action();
			}
		}

		/// <summary>
		/// The Tag of the first selected row, or null when nothing is selected or the tag is not a
		/// SimObject.
		/// </summary>
		private Sim.SimObject Selected => listView.SelectedItems.Count > 0 ? listView.SelectedItems[0].Tag as Sim.SimObject : null;

		public void ShowTitle() {
			string title = "Client - " + main.sim.GetSimulatorName() + " " + main.sim.GetSimulatorVersion();
			// Before the window has a handle BeginInvoke cannot be used, so the title is set
			// directly; afterwards BeginInvoke moves the change onto the UI thread, since callers
			// may be on another thread.
			if (IsHandleCreated && !IsDisposed) {
				BeginInvoke(new Action(() => Text = title));
			} else if (!IsDisposed) {
				Text = title;
			}
		}

		//-------------------------------------------------------------------------------------------------
		// The objects of sim.objectList and the monitor lines, each second
		//-------------------------------------------------------------------------------------------------
		internal void RefreshList() {
			while (main.monitorLines.TryDequeue(out string line)) {
				monitor.AppendText(line + Environment.NewLine);
			}
			// The list is rebuilt from scratch each time, so the selection is remembered by its
			// object and restored by reference below.
			object selected = listView.SelectedItems.Count > 0 ? listView.SelectedItems[0].Tag : null;
			listView.BeginUpdate();
			listView.Items.Clear();
			lock (main.sim) {
				foreach (Sim.SimObject obj in main.sim.objectList) {
					var item = new ListViewItem(obj is Sim.Aircraft ? main.sim.GetDisplayCallsign(obj as Sim.Aircraft) : "");
					item.SubItems.Add(obj.SubTitle);
					item.SubItems.Add(obj.owner == Sim.SimObject.Owner.Network ? obj.nodeId.ToString() : obj.owner.ToString());
					// Distance is in metres and is multiplied by 1/1852 to give nautical miles:
					// 18520 shows as 10.0, and double.MaxValue shows an empty cell.
					item.SubItems.Add(obj.distance == double.MaxValue ? "" : (obj.distance * 0.00053995680346).ToString("F1"));
					item.SubItems.Add(obj.Created ? obj.simId.ToString() : "");
					item.Tag = obj;
					listView.Items.Add(item);
					item.Selected = obj == selected;
				}
			}
			listView.EndUpdate();
			// Connect is enabled only while the sim is not connected.
			connectItem.Enabled = !main.sim.IsConnected;
		}
	}
}
