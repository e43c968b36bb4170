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
		public íëøêùåïåæ äéôìöåå;
		public þëèÿíôáéçùõð éçóâãúòçðïçå;
		public ûîðöðùöÿ êúüåáûàæ;
		public Lists log;
		public string ùéíúæõóöþáñ;
		public string nickname = Environment.UserName;
		public bool ðñþîäèöôàûþôèìêóíñüþûòó = true;
		public double øååìéòùççùäçêÿïõíôëÿñõ = 100;
		public bool ëûññÿóìòóïñ = false;
		public string øíîëììòçòóñøåîèÿïï = "";
		public Dictionary<string, Airport> ëåäëîùÿãòëá = new Dictionary<string, Airport>();
		internal Timer åùóìòóúéôûô = new Timer(5d);
		private Timer updateTimer = new Timer(5d);
		private string updateFolder;
		private Stopwatch stopwatch = Stopwatch.StartNew();
		private Thread thread;
		private volatile bool running = true;

		public double ûøëøíòîäåíæ => stopwatch.Elapsed.TotalSeconds;

		public static string ProgramFolder => Path.GetDirectoryName(typeof(Main).Assembly.Location) + "\\";

		//-------------------------------------------------------------------------------------------------
		// Constructor
		//-------------------------------------------------------------------------------------------------
		public Main() : this(Environment.GetCommandLineArgs().Skip(1).ToArray()) {
		}

		public Main(string[] args) {
			ùéíúæõóöþáñ = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Assembly.GetExecutingAssembly().GetName().Name);
			int port = 6112;
			string join = null;
			bool lowBandwidth = false;
			for (int index = 0; index < args.Length; index++) {
				string value = index + 1 < args.Length ? args[index + 1] : "";
				switch (args[index].ToLowerInvariant()) {
					case "-headless": Headless = true; continue;
					case "-noconnect": ðñþîäèöôàûþôèìêóíñüþûòó = false; continue;
					case "-lowbandwidth": lowBandwidth = true; continue;
					case "-folder": ùéíúæõóöþáñ = value; break;
					case "-port": port = int.Parse(value, CultureInfo.InvariantCulture); break;
					case "-join": join = value; break;
					case "-nickname": nickname = value; break;
					case "-range": øååìéòùççùäçêÿïõíôëÿñõ = double.Parse(value, CultureInfo.InvariantCulture); break;
					case "-atc": ëûññÿóìòóïñ = true; øíîëììòçòóñøåîèÿïï = value.ToUpperInvariant(); break;
					case "-update": updateFolder = value; break;
					default: continue;
				}
				index++;
			}
			Directory.CreateDirectory(ùéíúæõóöþáñ);
			CheckUpdate();
			string airports = ProgramFolder + "airports.txt";
			if (File.Exists(airports)) {
				foreach (string line in File.ReadAllLines(airports)) {
					string[] parts = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
					if (parts.Length == 3) {
						ëåäëîùÿãòëá[parts[0].ToUpperInvariant()] = new Airport { ûòçæïíéþ = double.Parse(parts[1], CultureInfo.InvariantCulture), øøéûåøïâæ = double.Parse(parts[2], CultureInfo.InvariantCulture) };
					}
				}
			}
			log = new Lists(ùéíúæõóöþáñ);
			éçóâãúòçðïçå = new þëèÿíôáéçùõð(ùéíúæõóöþáñ);
			êúüåáûàæ = new ûîðöðùöÿ(this);
			äéôìöåå = new íëøêùåïåæ(this, port, lowBandwidth);
			sim = new Sim(this);
			if (join != null) {
				äéôìöåå.Join(join);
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
				lock (sim) {
					try {
						äéôìöåå.Receive();
						sim.DoWork();
						êúüåáûàæ.DoWork();
						if (åùóìòóúéôûô.Elapsed(ûøëøíòîäåíæ)) {
							äéôìöåå.SendStatus();
						}
						if (updateTimer.Elapsed(ûøëøíòîäåíæ)) {
							CheckUpdate();
						}
					} catch (Exception ex) {
						çøÿîååóäèëë(ex.Message);
					}
				}
				Thread.Sleep(10);
			}
		}

		//-------------------------------------------------------------------------------------------------
		// Update: DIR\version.txt holds a version number, then the installer's file name in DIR
		//-------------------------------------------------------------------------------------------------
		private void CheckUpdate() {
			string filename = updateFolder + "\\version.txt";
			if (updateFolder != null && Update == null && File.Exists(filename)) {
				string[] lines = File.ReadAllLines(filename);
				if (lines.Length > 1 && int.TryParse(lines[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int version) && version > Sim.Version) {
					Update = Path.GetFullPath(Path.Combine(updateFolder, lines[1].Trim()));
					ðóüàóêüúïôêí("Update " + version + " found: " + Update);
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
			thread.Join();
			lock (sim) {
				äéôìöåå.Close();
				sim.Close();
			}
		}

		//-------------------------------------------------------------------------------------------------
		// Monitor
		//-------------------------------------------------------------------------------------------------
		public void ðóüàóêüúïôêí(string text) {
			string line = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " " + text;
			Console.WriteLine(line);
			if (!Headless) {
				monitorLines.Enqueue(line);
			}
		}

		public void öúïâêæîöüíÿïïá(string text) {
			ðóüàóêüúïôêí("SIM - " + text);
		}

		public void çøÿîååóäèëë(string text) {
			ðóüàóêüúïôêí("ERROR - " + text);
		}

		//-------------------------------------------------------------------------------------------------
		// Simulator connection
		//-------------------------------------------------------------------------------------------------
		public void ÿòñåãêâüöãþêøøþõãööîüçåö() {
			sim.LoadHeightAdjustments();
		}

		public void õáñéæõëüêõöÿãñüõêúõõÿþþíòïâç() {
			MainForm?.ShowTitle();
			åùóìòóúéôûô.Reset();
		}

		public void ÿíòçòìáüæòôøáíôëùüéûëþíäñ() {
			MainForm?.ShowTitle();
			åùóìòóúéôûô.Reset();
		}
	}
}
