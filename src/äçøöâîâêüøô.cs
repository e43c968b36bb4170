using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace JoinFS
{
	//=================================================================================================
	// Variables
	//=================================================================================================
	public class äçøöâîâêüøô
	{
		public enum ñåùåóîôøàã
		{
		}

		public enum íÿàöììáìá
		{
			First = 100
		}

		//-------------------------------------------------------------------------------------------------
		// A stable 32-bit id of a name (FNV-1a of its UTF-8 bytes)
		//-------------------------------------------------------------------------------------------------
		public static uint òöîûøëÿÿôã(string name) {
			uint hash = 2166136261;
			foreach (byte b in Encoding.UTF8.GetBytes(name)) {
				hash = (hash ^ b) * 16777619;
			}
			return hash;
		}

		//=================================================================================================
		// One object's variable set
		//=================================================================================================
		public class îâù
		{
			private List<uint> variables = new List<uint>();
			public Dictionary<uint, int> éãõççþÿõ = new Dictionary<uint, int>();
			public Dictionary<uint, float> òðøéïë = new Dictionary<uint, float>();
			public Dictionary<uint, string> úêãþáèþä = new Dictionary<uint, string>();

			public îâù(Main main, uint simId, bool isRemote, List<string> files) {
				foreach (string file in files) {
					string filename = Main.ProgramFolder + "Variables\\" + file;
					if (!File.Exists(filename)) {
						main?.çøÿîååóäèëë("Variable file not found: " + file);
						continue;
					}
					foreach (string line in File.ReadAllLines(filename)) {
						string[] parts = line.Trim().Split(new char[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
						if (parts.Length == 2) {
							uint id = òöîûøëÿÿôã(parts[1].Trim());
							switch (parts[0]) {
								case "int": éãõççþÿõ[id] = 0; break;
								case "float": òðøéïë[id] = 0f; break;
								case "string": úêãþáèþä[id] = ""; break;
								default: continue;
							}
							variables.Add(id);
						}
					}
				}
			}

			public void çãáàúåüæåðþìø(uint id, int value) {
				éãõççþÿõ[id] = value;
			}

			public void æÿôáçïþçåùøðåï(Dictionary<uint, int> values) {
				foreach (var pair in values) {
					if (éãõççþÿõ.ContainsKey(pair.Key)) {
						éãõççþÿõ[pair.Key] = pair.Value;
					}
				}
			}

			public void þíáüñêõãñþáÿ(Dictionary<uint, float> values) {
				foreach (var pair in values) {
					if (òðøéïë.ContainsKey(pair.Key)) {
						òðøéïë[pair.Key] = pair.Value;
					}
				}
			}

			public void èèèûêèüÿöãüùê(Dictionary<uint, string> values) {
				foreach (var pair in values) {
					if (úêãþáèþä.ContainsKey(pair.Key)) {
						úêãþáèþä[pair.Key] = pair.Value;
					}
				}
			}

			//-------------------------------------------------------------------------------------------------
			// A value from the simulator for the variable of that request id (100 + its index)
			//-------------------------------------------------------------------------------------------------
			public void ëäïùæúæõïëéùñâæñ(íÿàöììáìá request, object content) {
				int index = (int)request - (int)íÿàöììáìá.First;
				if (index < 0 || index >= variables.Count) {
					return;
				}
				uint id = variables[index];
				if (content is Sim.IntegerValue) {
					éãõççþÿõ[id] = ((Sim.IntegerValue)content).value;
				} else if (content is Sim.FloatValue) {
					òðøéïë[id] = ((Sim.FloatValue)content).value;
				} else if (content is Sim.ShortString) {
					úêãþáèþä[id] = ((Sim.ShortString)content).value;
				}
			}

			public void âõóîèöööùëôä() {
				variables.Clear();
				éãõççþÿõ.Clear();
				òðøéïë.Clear();
				úêãþáèþä.Clear();
			}
		}
	}
}
