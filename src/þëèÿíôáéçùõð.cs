using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;

namespace JoinFS
{
	//=================================================================================================
	// Substitution: remote models onto local ones, from models.txt (title|typeRole|engineType|callsign)
	//=================================================================================================
	public class þëèÿíôáéçùõð
	{
		public class ðèåçá
		{
			public string óçîäè = "";
			public string æìûæíéàâ = "";
			public int òãöööáÿì = 0;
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

		private List<ðèåçá> models = new List<ðèåçá>();

		//-------------------------------------------------------------------------------------------------
		// Constructor
		//-------------------------------------------------------------------------------------------------
		public þëèÿíôáéçùõð(string folder) {
			string filename = folder + "\\models.txt";
			if (File.Exists(filename)) {
				foreach (string line in File.ReadAllLines(filename)) {
					string[] parts = line.Split('|');
					if (parts.Length >= 3 && parts[0].Trim().Length > 0) {
						var model = new ðèåçá();
						model.óçîäè = parts[0].Trim();
						model.æìûæíéàâ = model.óçîäè;
						int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out model.typeRole);
						int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out model.òãöööáÿì);
						model.callsign = parts.Length > 3 ? parts[3].Trim() : "";
						models.Add(model);
					}
				}
			}
		}

		public bool Match(string title, int typeRole, out ðèåçá model, out Type type) {
			model = òæöùéüàæ(title);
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

		public bool àîúùûðèãíõ(string title, out ðèåçá model, out Type type) {
			model = òæöùéüàæ(title);
			type = (model != null) ? Type.Title : Type.None;
			return model != null;
		}

		public int æöäæåôøåêüà(string title) {
			ðèåçá model = òæöùéüàæ(title);
			return (model != null) ? model.typeRole : 1;
		}

		public string üìðììåéð(string title, string callsign) {
			ðèåçá model = òæöùéüàæ(title);
			return (model != null && model.callsign.Length > 0) ? model.callsign : callsign;
		}

		public ðèåçá òæöùéüàæ(string title) {
			return models.Find(m => m.óçîäè.Equals(title, StringComparison.Ordinal));
		}
	}
}
