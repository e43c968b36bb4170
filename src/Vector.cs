using System;

namespace JoinFS
{
	//=================================================================================================
	// A 3-vector: x = longitude/east, y = altitude/up, z = latitude/north
	//=================================================================================================
	public class Vector
	{
		const double EarthRadius = 6371000.0;

		public double x;
		public double y;
		public double z;

		public Vector() {
		}

		public Vector(double x, double y, double z) {
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public Vector Clone() {
			return new Vector(x, y, z);
		}

		public static Vector operator +(Vector a, Vector b) {
			return new Vector(a.x + b.x, a.y + b.y, a.z + b.z);
		}

		public static Vector operator *(Vector a, double scale) {
			return new Vector(a.x * scale, a.y * scale, a.z * scale);
		}

		public static Vector operator *(Vector a, Vector b) {
			return new Vector(a.x * b.x, a.y * b.y, a.z * b.z);
		}

		//-------------------------------------------------------------------------------------------------
		// Great-circle distance in metres (radians in)
		//-------------------------------------------------------------------------------------------------
		public static double Distance(double lon1, double lat1, double lon2, double lat2) {
			double sinLat = Math.Sin((lat2 - lat1) / 2);
			double sinLon = Math.Sin((lon2 - lon1) / 2);
			double a = sinLat * sinLat + Math.Cos(lat1) * Math.Cos(lat2) * sinLon * sinLon;
			return 2 * EarthRadius * Math.Asin(Math.Min(1, Math.Sqrt(a)));
		}

		//-------------------------------------------------------------------------------------------------
		// Initial bearing in radians, 0 north, pi/2 east (radians in)
		//-------------------------------------------------------------------------------------------------
		public static double Bearing(double lon1, double lat1, double lon2, double lat2) {
			double y = Math.Sin(lon2 - lon1) * Math.Cos(lat2);
			double x = Math.Cos(lat1) * Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(lon2 - lon1);
			double bearing = Math.Atan2(y, x);
			return bearing < 0 ? bearing + 2 * Math.PI : bearing;
		}

		//-------------------------------------------------------------------------------------------------
		// This world vector in the body axes of angles (x pitch, y heading, z bank)
		//-------------------------------------------------------------------------------------------------
		public Vector ToBodyAxes(Vector angles) {
			// heading about the up axis
			double right = x * Math.Cos(angles.y) - z * Math.Sin(angles.y);
			double forward = x * Math.Sin(angles.y) + z * Math.Cos(angles.y);
			double up = y;
			// pitch about the right axis (nose up positive)
			double forward2 = forward * Math.Cos(angles.x) + up * Math.Sin(angles.x);
			double up2 = up * Math.Cos(angles.x) - forward * Math.Sin(angles.x);
			// bank about the forward axis (right wing down positive)
			double right2 = right * Math.Cos(angles.z) - up2 * Math.Sin(angles.z);
			double up3 = up2 * Math.Cos(angles.z) + right * Math.Sin(angles.z);
			return new Vector(right2, up3, forward2);
		}
	}
}
