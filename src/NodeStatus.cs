namespace JoinFS
{
	//=================================================================================================
	// What a node's last status said, and when it was last heard
	//=================================================================================================
	public class NodeStatus
	{
		public string nickname = "";
		public bool simulator;
		public bool lowBandwidth;
		public double lastHeard;
	}
}
