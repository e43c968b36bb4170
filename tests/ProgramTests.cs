/*
 * Unit tests for static helpers: a keyed string encoder, the Timer interval check, the frequency,
 * ATC callsign and event or definition names in Sim, binary round trips of positions and value
 * dictionaries through Sim.Write and Sim.Read, and Vector geometry. RoundTrip writes to a memory
 * stream and rewinds it, so each test can read back what it wrote.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace JoinFS.Tests
{
	public class ProgramTests
	{
		[Fact]
		public void ObfuscateRoundTrip() {
			// Encoding trims the input first, so hidden[5] is the space at index 5 of "Hello
			// World~!" and is left as a space. Decoding with the same key 7 restores the text,
			// while key 8 gives different output.
			string hidden = Program.Obfuscate_String("  Hello World~!  ", false, 7);
			Assert.Equal("Hello World~!", Program.Obfuscate_String(hidden, true, 7));
			Assert.Equal(' ', hidden[5]);
			Assert.NotEqual("Hello World~!", hidden);
			Assert.NotEqual(hidden, Program.Obfuscate_String("Hello World~!", false, 8));
		}

		[Fact]
		public void TimerFirstCheckElapsesAndLateCheckShiftsNext() {
			// Trace: the check at 1 elapses and sets the next due time to 6, and 3 is early. The
			// check at 13 is late and elapses, and the next due time becomes 13 + 5 = 18 rather
			// than 6 + 5 = 11. So 17 is early and 18.1 elapses.
			var timer = new Timer(5);
			Assert.True(timer.Elapsed(1));
			Assert.False(timer.Elapsed(3));
			Assert.True(timer.Elapsed(13));
			Assert.False(timer.Elapsed(17));
			Assert.True(timer.Elapsed(18.1));
		}

		[Fact]
		public void FrequenciesCallsignsAndNames() {
			// 22800 and "122.8" map to each other in both directions, and 70000 prints as 160.000.
			// An ATC index of 9 yields the bare code, and an empty code stays empty.
			Assert.Equal("122.800", Sim.FrequencyToString(22800));
			Assert.Equal("160.000", Sim.FrequencyToString(70000));
			Assert.Equal(22800, Sim.FrequencyFromString("122.8"));
			Assert.Equal(18050, Sim.FrequencyFromString("118.05"));
			Assert.Equal("EGLL_TWR", Sim.AtcCallsign("EGLL", 2));
			Assert.Equal("EGLL", Sim.AtcCallsign("EGLL", 9));
			Assert.Equal("", Sim.AtcCallsign("", 1));
			Assert.Equal("EVENT_0001100A", Sim.EventName(Sim.Event.Custom10));
			Assert.Equal("UNKNOWN", Sim.EventName(Sim.Event.Spare));
			Assert.Equal("AIRCRAFT_WAYPOINTS", Sim.DefinitionName(Sim.Definition.AircraftWaypoints));
		}

		/// <summary>
		/// The writer is left undisposed because disposing it would close the memory stream, and
		/// the stream is rewound to 0 so the reader starts at the first written byte.
		/// </summary>
		static BinaryReader RoundTrip(System.Action<BinaryWriter> write) {
			var stream = new MemoryStream();
			write(new BinaryWriter(stream));
			stream.Position = 0;
			return new BinaryReader(stream);
		}

		[Fact]
		public void PositionsAndValuesRoundTrip() {
			var aircraft = new Sim.AircraftPosition { latitude = 0.5, longitude = -1.25, altitude = 300, heading = 2, velocityZ = 40, rudder = 0.5f, aileron = -0.25f, groundAltitude = 12, onGround = 1 };
			var read = new Sim.AircraftPosition();
			Sim.Read(Sim.Version, RoundTrip(w => Sim.Write(w, ref aircraft)), ref read);
			Assert.Equal(aircraft, read);
			var obj = new Sim.ObjectPositionVelocity { latitude = 0.1, longitude = 0.2, altitude = 3, pitch = 0.1f, accelerationY = 2, groundAltitude = 3, onGround = 1 };
			var readObj = new Sim.ObjectPositionVelocity();
			Sim.Read(Sim.Version, RoundTrip(w => Sim.Write(w, ref obj)), ref readObj);
			Assert.Equal(obj, readObj);

			// version 10022 has no ground altitude or flags
			var old = new Sim.ObjectPositionVelocity();
			// Reading as version 10022 stops before the newer tail, so 5 written bytes stay
			// unread, while accelerationY, which comes before that tail, still matches.
			BinaryReader reader = RoundTrip(w => Sim.Write(w, ref obj));
			Sim.Read(10022, reader, ref old);
			Assert.Equal(0, old.groundAltitude);
			Assert.Equal(0, old.onGround);
			Assert.Equal(obj.accelerationY, old.accelerationY);
			Assert.Equal(5, reader.BaseStream.Length - reader.BaseStream.Position);

			var ints = new Dictionary<uint, int> { { 1, -5 }, { 7, 9 } };
			var floats = new Dictionary<uint, float> { { 2, 1.5f } };
			var strings = new Dictionary<uint, string> { { 3, "N123" } };
			var readInts = new Dictionary<uint, int>();
			var readFloats = new Dictionary<uint, float>();
			var readStrings = new Dictionary<uint, string>();
			// All three dictionaries share one stream, so each Read must consume exactly what its
			// Write produced, or the next Read starts at the wrong offset.
			reader = RoundTrip(w => { Sim.Write(w, ints); Sim.Write(w, floats); Sim.Write(w, strings); });
			Sim.Read(Sim.Version, reader, readInts);
			Sim.Read(Sim.Version, reader, readFloats);
			Sim.Read(Sim.Version, reader, readStrings);
			Assert.Equal(ints, readInts);
			Assert.Equal(floats, readFloats);
			Assert.Equal(strings, readStrings);
		}

		[Fact]
		public void VectorDistanceBearingAndBodyAxes() {
			// An arc of 0.01 radians on a 6,371 km radius is 63,710 m. Bearings are in radians, so
			// π/2 is a quarter turn and π is a half turn.
			Assert.Equal(63710, Vector.Distance(0, 0, 0, 0.01), 0);
			Assert.Equal(System.Math.PI / 2, Vector.Bearing(0, 0, 0.01, 0), 6);
			Assert.Equal(System.Math.PI, Vector.Bearing(0, 0.01, 0, 0), 6);
			// moving north while heading east is moving to the left
			Vector body = new Vector(0, 0, 10).ToBodyAxes(new Vector(0, System.Math.PI / 2, 0));
			Assert.Equal(-10, body.x, 6);
			Assert.Equal(0, body.z, 6);
			// climbing with the nose up 90 degrees is moving forward
			body = new Vector(0, 10, 0).ToBodyAxes(new Vector(System.Math.PI / 2, 0, 0));
			Assert.Equal(10, body.z, 6);
		}
	}
}
