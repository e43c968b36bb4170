/*
 * Answers whether a callsign or model title appears in one of two plain-text lists in the storage
 * folder, one entry per line, matched after trimming and ignoring case. Read caches each file's
 * entries and its last write time, and reloads a file only when that time changes, so edits made
 * while the program runs take effect on the next query.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace JoinFS
{
	//=================================================================================================
	// The user's lists in the storage folder: hide.txt (callsigns) and broadcast.txt (models)
	//=================================================================================================
	public class Lists
	{
		private string folder;
		private Dictionary<string, DateTime> readTimes = new Dictionary<string, DateTime>();
		private Dictionary<string, HashSet<string>> entries = new Dictionary<string, HashSet<string>>();

		public Lists(string folder) {
			this.folder = folder;
		}

		//-------------------------------------------------------------------------------------------------
		// True when the callsign is listed in hide.txt
		//-------------------------------------------------------------------------------------------------
		public bool IsHidden(string callsign) {
			return Read("hide.txt").Contains(callsign.Trim());
		}

		//-------------------------------------------------------------------------------------------------
		// True when the model is listed in broadcast.txt
		//-------------------------------------------------------------------------------------------------
		public bool IsBroadcast(string title) {
			return Read("broadcast.txt").Contains(title.Trim());
		}

		/// <summary>
		/// A missing file counts as time DateTime.MinValue and gives an empty set; deleting a file
		/// that was read before changes its time to MinValue, so the cached entries are replaced by
		/// an empty set.
		/// </summary>
		private HashSet<string> Read(string name) {
			string filename = folder + "\\" + name;
			DateTime time = File.Exists(filename) ? File.GetLastWriteTimeUtc(filename) : DateTime.MinValue;
			if (!entries.ContainsKey(name) || readTimes[name] != time) {
				var list = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				if (time != DateTime.MinValue) {
					foreach (string line in File.ReadAllLines(filename)) {
						if (line.Trim().Length > 0) {
							list.Add(line.Trim());
						}
					}
				}
				entries[name] = list;
				readTimes[name] = time;
			}
			return entries[name];
		}
	}
}
