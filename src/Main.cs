/*
 * Parses the command line, loads the airport table, builds the parts and runs a background loop
 * that, every 10 ms, reads the network, advances the simulator and recorder, and on timers sends
 * status and looks for an update. The loop and the window both take the lock on the sim object
 * before touching shared state, so any other caller must do the same. Monitor lines go to the
 * console and, when there is a window, to a queue that the window drains.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace JoinFS
{
	//=================================================================================================
	// Main: reads the command line, owns the parts and runs the work
	//=================================================================================================
	public class Main
	{
		public bool Headless = false;
		public string Update = null;
		public MainForm MainForm = null;
		internal ConcurrentQueue<string> monitorLines = new ConcurrentQueue<string>();
		public Sim sim;
		public Network network;
		public Substitution substitution;
		public Recorder recorder;
		public Lists lists;
		public string storageFolder;
		public string nickname = Environment.UserName;
		public bool autoConnect = true;
		public double range = 100;
		public bool atcMode = false;
		public string atcAirport = "";
		public Dictionary<string, Airport> airports = new Dictionary<string, Airport>();
		internal Timer statusTimer = new Timer(5d);
		private Timer updateTimer = new Timer(5d);
		private string updateFolder;
		private Stopwatch stopwatch = Stopwatch.StartNew();
		private Thread thread;
		/// <summary>
		/// Cleared by Close to end the loop; volatile so the worker thread sees the change.
		/// </summary>
		private volatile bool running = true;

		public double Time => stopwatch.Elapsed.TotalSeconds;

		public static string ProgramFolder => Path.GetDirectoryName(typeof(Main).Assembly.Location) + "\\";

		//-------------------------------------------------------------------------------------------------
		// Constructor
		//-------------------------------------------------------------------------------------------------
		public Main() : this(Environment.GetCommandLineArgs().Skip(1).ToArray()) {
		}

		public Main(string[] args) {
			storageFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Assembly.GetExecutingAssembly().GetName().Name);
			int port = 6112;
			string join = null;
			bool lowBandwidth = false;
			// Flags use continue and take no value; options use break, and the index++ below skips
			// their value. For example -port 7000 -headless sets port 7000, then headless. Unknown
			// arguments are skipped on their own, and an option given last gets an empty value.
			for (int index = 0; index < args.Length; index++) {
				string value = index + 1 < args.Length ? args[index + 1] : "";
				switch (args[index].ToLowerInvariant()) {
					case "-headless": Headless = true; continue;
					case "-noconnect": autoConnect = false; continue;
					case "-lowbandwidth": lowBandwidth = true; continue;
					case "-folder": storageFolder = value; break;
					case "-port": port = int.Parse(value, CultureInfo.InvariantCulture); break;
					case "-join": join = value; break;
					case "-nickname": nickname = value; break;
					case "-range": range = double.Parse(value, CultureInfo.InvariantCulture); break;
					case "-atc": atcMode = true; atcAirport = value.ToUpperInvariant(); break;
					case "-update": updateFolder = value; break;
					default: continue;
				}
				index++;
			}
			Directory.CreateDirectory(storageFolder);
			CheckUpdate();
			string filename = ProgramFolder + "airports.txt";
			if (File.Exists(filename)) {
				foreach (string line in File.ReadAllLines(filename)) {
					// Each line must be a code, a latitude and a longitude split by spaces or
					// tabs; lines with any other count of fields are ignored, codes are
					// upper-cased, and a repeated code overwrites the earlier entry.
					string[] parts = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
					if (parts.Length == 3) {
						airports[parts[0].ToUpperInvariant()] = new Airport { latitude = double.Parse(parts[1], CultureInfo.InvariantCulture), longitude = double.Parse(parts[2], CultureInfo.InvariantCulture) };
					}
				}
			}
			lists = new Lists(storageFolder);
			substitution = new Substitution(storageFolder);
			recorder = new Recorder(this);
			// Order matters: Join writes a status that reads sim.IsConnected, so sim must exist
			// before the join, and the thread starts last so Work never sees an unbuilt part.
			network = new Network(this, port, lowBandwidth);
			sim = new Sim(this);
			if (join != null) {
				network.Join(join);
			}
			thread = new Thread(Work);
			thread.IsBackground = true;
			thread.Start();
		}

		//-------------------------------------------------------------------------------------------------
		// The work: every ~10 ms under the lock of sim
		//-------------------------------------------------------------------------------------------------
		private void Work() {
			while (running) {
				// The window's actions take the same lock; an exception is reported and the loop
				// goes on with its next pass, and the sleep stays outside the lock so the window
				// can get it between passes.
				lock (sim) {
					try {
						network.Receive();
						sim.DoWork();
						recorder.DoWork();
						if (statusTimer.Elapsed(Time)) {
							network.SendStatus();
						}
						if (updateTimer.Elapsed(Time)) {
							CheckUpdate();
						}
					} catch (Exception ex) {
						MonitorError(ex.Message);
					}
				}
				Thread.Sleep(10);
			}
		}

		//-------------------------------------------------------------------------------------------------
		// Update: DIR\version.txt holds a version number, then the installer's file name in DIR
		//-------------------------------------------------------------------------------------------------
		private void CheckUpdate() {
			// Runs at start and again on updateTimer; once Update is set, later calls do nothing.
			// With version.txt holding 120 then setup.exe and Sim.Version lower, Update becomes
			// the full path of setup.exe in that folder; fewer than two lines or a non-number
			// first line is ignored.
			string filename = updateFolder + "\\version.txt";
			if (updateFolder != null && Update == null && File.Exists(filename)) {
				string[] lines = File.ReadAllLines(filename);
				if (lines.Length > 1 && int.TryParse(lines[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int version) && version > Sim.Version) {
					Update = Path.GetFullPath(Path.Combine(updateFolder, lines[1].Trim()));
					Monitor("Update " + version + " found: " + Update);
				}
			}
		}

		public void Initialize() {
			MainForm = new MainForm(this);
		}

		public void _Update(string path) {
			Process.Start(path);
		}

		public void Close() {
			running = false;
			// Waits for the loop to finish its pass, so network and sim are closed only once no
			// work pass is running; the lock is still taken in case the window is acting.
			thread.Join();
			lock (sim) {
				network.Close();
				sim.Close();
			}
		}

		//-------------------------------------------------------------------------------------------------
		// Monitor
		//-------------------------------------------------------------------------------------------------
		public void Monitor(string text) {
			string line = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " " + text;
			Console.WriteLine(line);
			if (!Headless) {
				// Only MainForm.RefreshList empties this queue, so when headless the lines go to
				// the console alone.
				monitorLines.Enqueue(line);
			}
		}

		public void MonitorSimulator(string text) {
			Monitor("SIM - " + text);
		}

		public void MonitorError(string text) {
			Monitor("ERROR - " + text);
		}

		//-------------------------------------------------------------------------------------------------
		// Simulator connection
		//-------------------------------------------------------------------------------------------------
		public void LoadHeightAdjustments() {
			sim.LoadHeightAdjustments();
		}

		public void SimulatorConnected() {
			// MainForm is null before Initialize and when headless, hence the null check.
			MainForm?.ShowTitle();
			statusTimer.Reset();
		}

		public void SimulatorDisconnected() {
			MainForm?.ShowTitle();
			statusTimer.Reset();
		}
	}
}
