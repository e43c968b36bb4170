/*
 * Loads local substitute models from models.txt in a given folder and answers lookups against that
 * list. A lookup can match by exact title, by type role, or fall back to the first entry. The list
 * keeps file order, so file order decides every first-match lookup and which model is the default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;

namespace JoinFS
{
	//=================================================================================================
	// Substitution: remote models onto local ones, from models.txt (title|typeRole|engineType|callsign)
	//=================================================================================================
	public class Substitution
	{
		public class Model
		{
			public string title = "";
			public string heightKey = "";
			public int engineType = 0;
			public int typeRole = 1;
			public string callsign = "";
		}

		public enum Type
		{
			None,
			Title,
			TypeRole,
			Default
		}

		private List<Model> models = new List<Model>();

		//-------------------------------------------------------------------------------------------------
		// Constructor
		//-------------------------------------------------------------------------------------------------
		public Substitution(string folder) {
			string filename = folder + "\\models.txt";
			if (File.Exists(filename)) {
				foreach (string line in File.ReadAllLines(filename)) {
					string[] parts = line.Split('|');
					// A line is skipped when it has fewer than three fields or a blank title; the
					// fourth field is optional and any later fields are ignored.
					if (parts.Length >= 3 && parts[0].Trim().Length > 0) {
						var model = new Model();
						model.title = parts[0].Trim();
						model.heightKey = model.title;
						// TryParse writes 0 when it fails, so a blank or non-numeric field gives
						// typeRole 0, not the field default of 1.
						int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out model.typeRole);
						int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out model.engineType);
						model.callsign = parts.Length > 3 ? parts[3].Trim() : "";
						models.Add(model);
					}
				}
			}
		}

		/// <summary>
		/// Tries the exact title, then the first model with the same typeRole, then the first model
		/// in the file. With Alpha|2, Bravo|3, Charlie|3, ("Other", 3) gives Bravo as TypeRole and
		/// ("Other", 9) gives Alpha as Default. It returns false with Type.None only when the list
		/// is empty.
		/// </summary>
		public bool Match(string title, int typeRole, out Model model, out Type type) {
			model = GetModel(title);
			type = Type.Title;
			if (model == null) {
				model = models.Find(m => m.typeRole == typeRole);
				type = Type.TypeRole;
			}
			if (model == null && models.Count > 0) {
				model = models[0];
				type = Type.Default;
			}
			if (model == null) {
				type = Type.None;
			}
			return model != null;
		}

		public bool MatchTitle(string title, out Model model, out Type type) {
			model = GetModel(title);
			type = (model != null) ? Type.Title : Type.None;
			return model != null;
		}

		public int GetTypeRole(string title) {
			Model model = GetModel(title);
			// An unknown title reports typeRole 1.
			return (model != null) ? model.typeRole : 1;
		}

		public string GetCallsign(string title, string callsign) {
			Model model = GetModel(title);
			// The model's callsign wins only when it is non-empty; otherwise the caller's callsign
			// is passed back.
			return (model != null && model.callsign.Length > 0) ? model.callsign : callsign;
		}

		public Model GetModel(string title) {
			// The comparison is ordinal and case-sensitive, and duplicate titles resolve to the
			// first one in file order.
			return models.Find(m => m.title.Equals(title, StringComparison.Ordinal));
		}
	}
}
