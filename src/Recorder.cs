/*
 * Records objects marked for recording and replays them later. While recording, DoWork gives each
 * such object a RecordedObject, and the Append methods add timed entries to it as data arrives.
 * Play merges every object's entries into one time-sorted list and shifts it so the first entry
 * falls at the current time; each DoWork then replays the entries that have come due through the
 * same sim update calls the network uses, under the default node. Record and Play both call Stop
 * first, and playback stops itself after the last entry.
 */
using System;
using System.Collections.Generic;

namespace JoinFS
{
	//=================================================================================================
	// Recorder: records the objects and plays a recording back under the recorder's node
	//=================================================================================================
	public class Recorder
	{
		//-------------------------------------------------------------------------------------------------
		// One recorded object and its timed entries
		//-------------------------------------------------------------------------------------------------
		public class RecordedObject
		{
			public uint netId;
			public string callsign = "";
			public string model = "";
			public int typeRole;
			public bool plane;
			public bool user;
			/// <summary>
			/// Each entry pairs a Main.Time value with a position, a copied value dictionary, or a
			/// two-item uint array of event id and data.
			/// </summary>
			public List<KeyValuePair<double, object>> entries = new List<KeyValuePair<double, object>>();
		}

		private Main main;
		public bool isRecording;
		public List<RecordedObject> recording = new List<RecordedObject>();
		/// <summary>
		/// Null when not playing; Playing tests this.
		/// </summary>
		private List<KeyValuePair<RecordedObject, KeyValuePair<double, object>>> playList;
		private int playIndex;
		private double playOffset;

		public Recorder(Main main) {
			this.main = main;
		}

		public bool Playing => playList != null;

		//-------------------------------------------------------------------------------------------------
		// Commands
		//-------------------------------------------------------------------------------------------------
		public void Record() {
			Stop();
			recording.Clear();
			isRecording = true;
			main.Monitor("Recording");
		}

		public void Stop() {
			if (isRecording) {
				isRecording = false;
				main.Monitor("Recorded " + recording.Count + " object(s)");
			}
			if (Playing) {
				playList = null;
				// replayed objects share the recorder's node with the local ones: remove them by id
				foreach (RecordedObject obj in recording) {
					main.sim.Remove(default(Network.NodeId), obj.netId);
				}
				main.Monitor("Playback ended");
			}
		}

		public void Play() {
			Stop();
			playList = new List<KeyValuePair<RecordedObject, KeyValuePair<double, object>>>();
			foreach (RecordedObject obj in recording) {
				foreach (var entry in obj.entries) {
					playList.Add(new KeyValuePair<RecordedObject, KeyValuePair<double, object>>(obj, entry));
				}
			}
			playList.Sort((a, b) => a.Value.Key.CompareTo(b.Value.Key));
			playIndex = 0;
			// The first entry at 50.0 and Time 200.0 give an offset of 150, so an entry recorded
			// at 52.5 replays at 202.5; an empty recording gets offset 0 and ends on the next
			// DoWork.
			playOffset = playList.Count > 0 ? main.Time - playList[0].Value.Key : 0;
			main.Monitor("Playing " + recording.Count + " object(s)");
		}

		//-------------------------------------------------------------------------------------------------
		// Called by the work loop under its lock
		//-------------------------------------------------------------------------------------------------
		public void DoWork() {
			if (isRecording) {
				foreach (Sim.SimObject obj in main.sim.objectList) {
					// After Record clears the list, an object's old RecordedObject is no longer in
					// it, so a new one is made for the new recording.
					if (obj.record && (obj.recorderObj == null || !recording.Contains(obj.recorderObj))) {
						var aircraft = obj as Sim.Aircraft;
						// ids of their own: local objects also sit under the recorder's node
						obj.recorderObj = new RecordedObject { netId = 0x80000000 + (uint)recording.Count, callsign = aircraft?.flightPlan.callsign ?? "", model = obj.SubTitle, typeRole = obj.typeRole, plane = obj is Sim.Plane, user = aircraft != null && aircraft.user };
						// The id is 0x80000000 plus the count before adding, so the third object
						// recorded gets 0x80000002.
						recording.Add(obj.recorderObj);
					}
				}
			}
			// Replays every entry whose shifted time has come, several in one pass if the loop ran
			// late, each with its shifted time.
			while (Playing && playIndex < playList.Count && playList[playIndex].Value.Key + playOffset <= main.Time) {
				Replay(playList[playIndex].Key, playList[playIndex].Value.Key + playOffset, playList[playIndex].Value.Value);
				playIndex++;
			}
			if (Playing && playIndex >= playList.Count) {
				Stop();
			}
		}

		/// <summary>
		/// Dispatches by the stored type to the matching sim update; entries of any other type are
		/// skipped.
		/// </summary>
		private void Replay(RecordedObject obj, double time, object data) {
			var node = default(Network.NodeId);
			if (data is Sim.AircraftPosition) {
				var position = (Sim.AircraftPosition)data;
				main.sim.UpdateAircraft(node, obj.netId, obj.user, obj.plane, obj.callsign, "", obj.model, obj.typeRole, time, ref position);
			} else if (data is Sim.ObjectPositionVelocity) {
				var position = (Sim.ObjectPositionVelocity)data;
				main.sim.Update(node, obj.netId, obj.model, obj.typeRole, time, ref position);
			} else if (data is Dictionary<uint, int>) {
				main.sim.UpdateAircraft(node, obj.netId, (Dictionary<uint, int>)data);
			} else if (data is Dictionary<uint, float>) {
				main.sim.UpdateAircraft(node, obj.netId, (Dictionary<uint, float>)data);
			} else if (data is Dictionary<uint, string>) {
				main.sim.UpdateAircraft(node, obj.netId, (Dictionary<uint, string>)data);
			} else if (data is uint[]) {
				main.sim.UpdateAircraft(node, obj.netId, ((uint[])data)[0], ((uint[])data)[1], true);
			}
		}

		//-------------------------------------------------------------------------------------------------
		// Entries
		//-------------------------------------------------------------------------------------------------
		private void Add(RecordedObject obj, double time, object data) {
			// A null obj adds nothing.
			obj?.entries.Add(new KeyValuePair<double, object>(time, data));
		}

		public void Append(RecordedObject obj, Dictionary<uint, int> values) {
			// The dictionary is copied so later changes by the caller do not alter the recorded
			// entry.
			Add(obj, main.Time, new Dictionary<uint, int>(values));
		}

		public void Append(RecordedObject obj, Dictionary<uint, float> values) {
			Add(obj, main.Time, new Dictionary<uint, float>(values));
		}

		public void Append(RecordedObject obj, Dictionary<uint, string> values) {
			Add(obj, main.Time, new Dictionary<uint, string>(values));
		}

		public void Append(RecordedObject obj, double time, ref Sim.ObjectPositionVelocity position) {
			Add(obj, time, position);
		}

		public void Append(RecordedObject obj, double time, ref Sim.AircraftPosition position) {
			Add(obj, time, position);
		}

		public void Append(RecordedObject obj, uint eventId, uint data) {
			// Stored as a two-item array, which Replay reads back as event id then data.
			Add(obj, main.Time, new uint[] { eventId, data });
		}
	}
}
