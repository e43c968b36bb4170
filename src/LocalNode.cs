using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace JoinFS
{
	//=================================================================================================
	// The local node: its UDP socket, the nodes it knows and the message written last
	//=================================================================================================
	public class LocalNode
	{
		public UdpClient socket;
		public bool îçóøâïõïçâêù;
		public Dictionary<íëøêùåïåæ.ðàëá, NodeStatus> nodes = new Dictionary<íëøêùåïåæ.ðàëá, NodeStatus>();
		public MemoryStream message = new MemoryStream();

		public LocalNode(int port, bool lowBandwidth) {
			socket = new UdpClient(port);
			îçóøâïõïçâêù = lowBandwidth;
		}

		public bool ïóåôîÿöëá => socket != null;

		public bool ëîìõïòøìæâéæêèëá(íëøêùåïåæ.ðàëá node) {
			return nodes.TryGetValue(node, out NodeStatus status) && status.lowBandwidth;
		}

		public íëøêùåïåæ.ðàëá êñòûöèëöçòøè() {
			return socket != null ? new íëøêùåïåæ.ðàëá((IPEndPoint)socket.Client.LocalEndPoint) : default(íëøêùåïåæ.ðàëá);
		}

		public íëøêùåïåæ.ðàëá[] GetNodeList() {
			return new List<íëøêùåïåæ.ðàëá>(nodes.Keys).ToArray();
		}

		public void Send(íëøêùåïåæ.ðàëá node) {
			if (socket != null && node.ëöüæþ()) {
				socket.Send(message.GetBuffer(), (int)message.Length, node.EndPoint);
			}
		}

		public void þûããéñøþõ() {
			foreach (íëøêùåïåæ.ðàëá node in GetNodeList()) {
				Send(node);
			}
		}

		public void Close() {
			socket?.Close();
			socket = null;
		}
	}
}
