namespace JoinFS
{
	//=================================================================================================
	// An airport from airports.txt: latitude and longitude in degrees
	//=================================================================================================
	public class Airport
	{
		public double latitude;
		public double longitude;
	}
}
