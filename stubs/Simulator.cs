// Stand-in for the flight simulator, a host program this machine lacks. It reads simulator.txt in the
// storage folder (category|title|callsign|atcModel|isUser|latitude|longitude|altitude m|heading deg|speed m/s
// a line, and an optional line METAR <station> <report>), moves each object along its heading at its speed
// and reports to Sim as the simulator's connection would. It reports a quit once the file is gone.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace JoinFS
{
	public class Simulator
	{
		public const string Name = "Stand-in";
		const double EarthRadius = 6371000.0;

		internal class Item
		{
			public uint id;
			public Sim.ObjectInfo info;
			public double latitude, longitude, altitude, heading, pitch, bank, speed;
			public float rudder, elevator, aileron;
			public bool created;
		}

		private string filename;
		internal List<Item> items = new List<Item>();
		private string weather;
		private Queue<Action<Sim>> pending = new Queue<Action<Sim>>();
		private Stopwatch clock = Stopwatch.StartNew();
		private double lastTime;
		private double infoTime = -1;
		private uint lastId;

		//-------------------------------------------------------------------------------------------------
		// Opens the connection: null while simulator.txt is missing
		//-------------------------------------------------------------------------------------------------
		public static Simulator Open(string folder) {
			string filename = folder + "\\simulator.txt";
			return File.Exists(filename) ? new Simulator(filename) : null;
		}

		private Simulator(string filename) {
			this.filename = filename;
			foreach (string line in File.ReadAllLines(filename)) {
				string[] parts = line.Split('|');
				if (line.StartsWith("METAR ")) {
					weather = line.Substring(6);
				} else if (parts.Length == 10) {
					var item = new Item { id = ++lastId };
					item.info = new Sim.ObjectInfo { category = parts[0], title = parts[1], callsign = parts[2], atcModel = parts[3], isUser = (parts[4] == "1" || parts[4].ToLower() == "true") ? 1 : 0 };
					item.latitude = Parse(parts[5]) * Math.PI / 180;
					item.longitude = Parse(parts[6]) * Math.PI / 180;
					item.altitude = Parse(parts[7]);
					item.heading = Parse(parts[8]) * Math.PI / 180;
					item.speed = Parse(parts[9]);
					items.Add(item);
				}
			}
			pending.Enqueue(sim => sim.OnRecvOpen(Name, 1, 0, 0, 0, 1, 0, 0, 0));
		}

		static double Parse(string text) {
			return double.Parse(text, CultureInfo.InvariantCulture);
		}

		//-------------------------------------------------------------------------------------------------
		// Hands the pending messages to Sim, moves the objects and reports them
		//-------------------------------------------------------------------------------------------------
		public void Pump(Sim sim) {
			if (!File.Exists(filename)) {
				sim.OnRecvQuit();
				return;
			}
			while (pending.Count > 0) {
				pending.Dequeue()(sim);
			}
			double time = clock.Elapsed.TotalSeconds;
			double period = time - lastTime;
			lastTime = time;
			bool info = time - infoTime >= 1;
			if (info) {
				infoTime = time;
			}
			foreach (Item item in items) {
				item.latitude += item.speed * Math.Cos(item.heading) * period / EarthRadius;
				item.longitude += item.speed * Math.Sin(item.heading) * period / (EarthRadius * Math.Cos(item.latitude));
				if (item.created) {
					var placed = new Sim.ObjectPosition { latitude = item.latitude, longitude = item.longitude, altitude = item.altitude, heading = (float)item.heading, pitch = (float)item.pitch, bank = (float)item.bank };
					sim.OnRecvSimObjectData(item.id, (uint)Sim.Request.ObjectPosition, placed);
					continue;
				}
				if (info) {
					sim.OnRecvSimObjectData(item.id, (uint)Sim.Request.GetInfo, item.info);
				}
				float east = (float)(item.speed * Math.Sin(item.heading));
				float north = (float)(item.speed * Math.Cos(item.heading));
				if (item.info.category == "Airplane" || item.info.category == "Helicopter") {
					var position = new Sim.AircraftPosition { latitude = item.latitude, longitude = item.longitude, altitude = item.altitude, heading = (float)item.heading, pitch = (float)item.pitch, bank = (float)item.bank, velocityX = east, velocityZ = north, rudder = item.rudder, elevator = item.elevator, aileron = item.aileron };
					sim.OnRecvSimObjectData(item.id, (uint)Sim.Request.AircraftPosition, position);
				} else {
					var position = new Sim.ObjectPositionVelocity { latitude = item.latitude, longitude = item.longitude, altitude = item.altitude, heading = (float)item.heading, pitch = (float)item.pitch, bank = (float)item.bank, velocityX = east, velocityZ = north };
					sim.OnRecvSimObjectData(item.id, (uint)Sim.Request.ObjectPositionVelocity, position);
				}
			}
			if (info && weather != null) {
				sim.OnRecvWeather(18, weather);
			}
		}

		//-------------------------------------------------------------------------------------------------
		// What Sim sends into the simulator
		//-------------------------------------------------------------------------------------------------
		public void SetData(Enum definition, uint simId, object data) {
			Item item = items.Find(i => i.id == simId);
			if (item == null) {
				return;
			}
			if (data is Sim.ObjectPosition) {
				var position = (Sim.ObjectPosition)data;
				item.latitude = position.latitude;
				item.longitude = position.longitude;
				item.altitude = position.altitude;
				item.heading = position.heading;
				item.pitch = position.pitch;
				item.bank = position.bank;
			} else if (data is Sim.ObjectVelocity) {
				item.speed = ((Sim.ObjectVelocity)data).velocityZ;
			} else if (data is Sim.AircraftId) {
				item.info.callsign = ((Sim.AircraftId)data).callsign;
			}
		}

		//-------------------------------------------------------------------------------------------------
		// Creates an object: answered with its id, or refused (exception 22) when the title is empty
		//-------------------------------------------------------------------------------------------------
		public void Create(string title, Sim.ObjectPlacement placement) {
			if (title.Length == 0) {
				pending.Enqueue(sim => sim.OnRecvException(22));
				return;
			}
			var item = new Item { id = ++lastId, created = true, info = new Sim.ObjectInfo { title = title, callsign = "" } };
			item.latitude = placement.latitude;
			item.longitude = placement.longitude;
			item.altitude = placement.altitude;
			item.heading = placement.heading;
			items.Add(item);
			pending.Enqueue(sim => sim.OnRecvRequestComplete(item.id, 0));
		}

		public void Remove(uint simId) {
			items.RemoveAll(i => i.id == simId);
		}

		public void SetWeather(string metar) {
			weather = "USER " + metar;
		}

		public void TransmitEvent(uint simId, Sim.Event simEvent, uint data) {
			Item item = items.Find(i => i.id == simId);
			float value = -(short)data / 16384f;
			if (item != null && simEvent == Sim.Event.RudderSet) {
				item.rudder = value;
			} else if (item != null && simEvent == Sim.Event.ElevatorSet) {
				item.elevator = value;
			} else if (item != null && simEvent == Sim.Event.AileronSet) {
				item.aileron = value;
			}
		}

		public void Close() {
			items.Clear();
		}
	}
}
