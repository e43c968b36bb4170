/*
 * Builds per-object variable sets from definition files and keeps their values keyed by a 32-bit
 * id hashed from each variable's name. A Set reads each listed file from the program's Variables
 * folder and registers every "type name" line both in a typed dictionary and in an ordered list.
 * That list's order maps simulator request ids (Request.First plus an index) back to variables in
 * ReceiveValue. The bulk setters only update ids that are already registered, while SetValue adds
 * any id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace JoinFS
{
	//=================================================================================================
	// Variables
	//=================================================================================================
	public class Variables
	{
		public enum SimEvent
		{
		}

		public enum Request
		{
			First = 100
		}

		//-------------------------------------------------------------------------------------------------
		// A stable 32-bit id of a name (FNV-1a of its UTF-8 bytes)
		//-------------------------------------------------------------------------------------------------
		public static uint GetId(string name) {
			// The hash relies on the uint multiply wrapping modulo 2^32, as it does in the default
			// unchecked context.
			uint hash = 2166136261;
			foreach (byte b in Encoding.UTF8.GetBytes(name)) {
				hash = (hash ^ b) * 16777619;
			}
			return hash;
		}

		//=================================================================================================
		// One object's variable set
		//=================================================================================================
		public class Set
		{
			/// <summary>
			/// Holds the registration order, where index i is the variable behind request First +
			/// i. A name that appears again is added again here, while its dictionary entry is
			/// simply reset.
			/// </summary>
			private List<uint> variables = new List<uint>();
			public Dictionary<uint, int> intValues = new Dictionary<uint, int>();
			public Dictionary<uint, float> floatValues = new Dictionary<uint, float>();
			public Dictionary<uint, string> stringValues = new Dictionary<uint, string>();

			public Set(Main main, uint simId, bool isRemote, List<string> files) {
				foreach (string file in files) {
					string filename = Main.ProgramFolder + "Variables\\" + file;
					if (!File.Exists(filename)) {
						// A missing file is reported through main only when main is given, and the
						// remaining files still load.
						main?.MonitorError("Variable file not found: " + file);
						continue;
					}
					foreach (string line in File.ReadAllLines(filename)) {
						// Splits into at most two tokens at the first run of spaces or tabs, so
						// the second token keeps the rest of the line and is trimmed before
						// hashing.
						string[] parts = line.Trim().Split(new char[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
						if (parts.Length == 2) {
							uint id = GetId(parts[1].Trim());
							switch (parts[0]) {
								case "int": intValues[id] = 0; break;
								case "float": floatValues[id] = 0f; break;
								case "string": stringValues[id] = ""; break;
								// An unknown type word skips the line without registering it,
								// because continue moves on to the next line.
								default: continue;
							}
							variables.Add(id);
						}
					}
				}
			}

			public void SetValue(uint id, int value) {
				// Unlike the bulk setters below, this adds the id even when no file declared it.
				intValues[id] = value;
			}

			public void SetIntValues(Dictionary<uint, int> values) {
				foreach (var pair in values) {
					// Ids that the set's files never declared are dropped; in the tests, 12345
					// never appears.
					if (intValues.ContainsKey(pair.Key)) {
						intValues[pair.Key] = pair.Value;
					}
				}
			}

			public void SetFloatValues(Dictionary<uint, float> values) {
				foreach (var pair in values) {
					if (floatValues.ContainsKey(pair.Key)) {
						floatValues[pair.Key] = pair.Value;
					}
				}
			}

			public void SetStringValues(Dictionary<uint, string> values) {
				foreach (var pair in values) {
					if (stringValues.ContainsKey(pair.Key)) {
						stringValues[pair.Key] = pair.Value;
					}
				}
			}

			//-------------------------------------------------------------------------------------------------
			// A value from the simulator for the variable of that request id (100 + its index)
			//-------------------------------------------------------------------------------------------------
			public void ReceiveValue(Request request, object content) {
				// For example, request 101 gives index 1, the second registered variable. Requests
				// below First or past the end are ignored.
				int index = (int)request - (int)Request.First;
				if (index < 0 || index >= variables.Count) {
					return;
				}
				uint id = variables[index];
				// The value lands in the dictionary that matches the content's runtime type, not
				// the type the file declared for that variable.
				if (content is Sim.IntegerValue) {
					intValues[id] = ((Sim.IntegerValue)content).value;
				} else if (content is Sim.FloatValue) {
					floatValues[id] = ((Sim.FloatValue)content).value;
				} else if (content is Sim.ShortString) {
					stringValues[id] = ((Sim.ShortString)content).value;
				}
			}

			public void Release() {
				// Clearing the list as well makes later ReceiveValue calls no-ops.
				variables.Clear();
				intValues.Clear();
				floatValues.Clear();
				stringValues.Clear();
			}
		}
	}
}
