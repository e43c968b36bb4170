using System;
using System.Collections.Generic;

namespace JoinFS
{
	//=================================================================================================
	// Recorder: records the objects and plays a recording back under the recorder's node
	//=================================================================================================
	public class ûîðöðùöÿ
	{
		//-------------------------------------------------------------------------------------------------
		// One recorded object and its timed entries
		//-------------------------------------------------------------------------------------------------
		public class äâô
		{
			public uint netId;
			public string callsign = "";
			public string model = "";
			public int typeRole;
			public bool plane;
			public bool user;
			public List<KeyValuePair<double, object>> entries = new List<KeyValuePair<double, object>>();
		}

		private Main main;
		public bool ðãïæàõóóó;
		public List<äâô> recording = new List<äâô>();
		private List<KeyValuePair<äâô, KeyValuePair<double, object>>> playList;
		private int playIndex;
		private double playOffset;

		public ûîðöðùöÿ(Main main) {
			this.main = main;
		}

		public bool Playing => playList != null;

		//-------------------------------------------------------------------------------------------------
		// Commands
		//-------------------------------------------------------------------------------------------------
		public void Record() {
			Stop();
			recording.Clear();
			ðãïæàõóóó = true;
			main.ðóüàóêüúïôêí("Recording");
		}

		public void Stop() {
			if (ðãïæàõóóó) {
				ðãïæàõóóó = false;
				main.ðóüàóêüúïôêí("Recorded " + recording.Count + " object(s)");
			}
			if (Playing) {
				playList = null;
				// replayed objects share the recorder's node with the local ones: remove them by id
				foreach (äâô obj in recording) {
					main.sim.Remove(default(íëøêùåïåæ.ðàëá), obj.netId);
				}
				main.ðóüàóêüúïôêí("Playback ended");
			}
		}

		public void Play() {
			Stop();
			playList = new List<KeyValuePair<äâô, KeyValuePair<double, object>>>();
			foreach (äâô obj in recording) {
				foreach (var entry in obj.entries) {
					playList.Add(new KeyValuePair<äâô, KeyValuePair<double, object>>(obj, entry));
				}
			}
			playList.Sort((a, b) => a.Value.Key.CompareTo(b.Value.Key));
			playIndex = 0;
			playOffset = playList.Count > 0 ? main.ûøëøíòîäåíæ - playList[0].Value.Key : 0;
			main.ðóüàóêüúïôêí("Playing " + recording.Count + " object(s)");
		}

		//-------------------------------------------------------------------------------------------------
		// Called by the work loop under its lock
		//-------------------------------------------------------------------------------------------------
		public void DoWork() {
			if (ðãïæàõóóó) {
				foreach (Sim.SimObject obj in main.sim.objectList) {
					if (obj.record && (obj.recorderObj == null || !recording.Contains(obj.recorderObj))) {
						var aircraft = obj as Sim.Aircraft;
						// ids of their own: local objects also sit under the recorder's node
						obj.recorderObj = new äâô { netId = 0x80000000 + (uint)recording.Count, callsign = aircraft?.flightPlan.callsign ?? "", model = obj.SubTitle, typeRole = obj.typeRole, plane = obj is Sim.Plane, user = aircraft != null && aircraft.user };
						recording.Add(obj.recorderObj);
					}
				}
			}
			while (Playing && playIndex < playList.Count && playList[playIndex].Value.Key + playOffset <= main.ûøëøíòîäåíæ) {
				Replay(playList[playIndex].Key, playList[playIndex].Value.Key + playOffset, playList[playIndex].Value.Value);
				playIndex++;
			}
			if (Playing && playIndex >= playList.Count) {
				Stop();
			}
		}

		private void Replay(äâô obj, double time, object data) {
			var node = default(íëøêùåïåæ.ðàëá);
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
		private void Add(äâô obj, double time, object data) {
			obj?.entries.Add(new KeyValuePair<double, object>(time, data));
		}

		public void öøààúù(äâô obj, Dictionary<uint, int> values) {
			Add(obj, main.ûøëøíòîäåíæ, new Dictionary<uint, int>(values));
		}

		public void öøààúù(äâô obj, Dictionary<uint, float> values) {
			Add(obj, main.ûøëøíòîäåíæ, new Dictionary<uint, float>(values));
		}

		public void öøààúù(äâô obj, Dictionary<uint, string> values) {
			Add(obj, main.ûøëøíòîäåíæ, new Dictionary<uint, string>(values));
		}

		public void öøààúù(äâô obj, double time, ref Sim.ObjectPositionVelocity position) {
			Add(obj, time, position);
		}

		public void öøààúù(äâô obj, double time, ref Sim.AircraftPosition position) {
			Add(obj, time, position);
		}

		public void öøààúù(äâô obj, uint eventId, uint data) {
			Add(obj, main.ûøëøíòîäåíæ, new uint[] { eventId, data });
		}
	}
}
