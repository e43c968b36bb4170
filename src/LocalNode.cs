/*
 * Holds the UDP socket and the table of known peers, plus one reusable message buffer: a writer
 * fills message, then Send or SendAll transmits its current contents to one node or to every node.
 */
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
		public bool lowBandwidth;
		public Dictionary<Network.NodeId, NodeStatus> nodes = new Dictionary<Network.NodeId, NodeStatus>();
		public MemoryStream message = new MemoryStream();

		public LocalNode(int port, bool lowBandwidth) {
			socket = new UdpClient(port);
			this.lowBandwidth = lowBandwidth;
		}

		public bool IsOpen => socket != null;

		public bool IsLowBandwidth(Network.NodeId node) {
			return nodes.TryGetValue(node, out NodeStatus status) && status.lowBandwidth;
		}

		public Network.NodeId GetNodeId() {
			return socket != null ? new Network.NodeId((IPEndPoint)socket.Client.LocalEndPoint) : default(Network.NodeId);
		}

		/// <summary>
		/// Copies the keys so callers may remove nodes while walking the result, as the status
		/// timeout does.
		/// </summary>
		public Network.NodeId[] GetNodeList() {
			return new List<Network.NodeId>(nodes.Keys).ToArray();
		}

		public void Send(Network.NodeId node) {
			if (socket != null && node.IsValid()) {
				// GetBuffer can return more bytes than were written, so only message.Length bytes
				// are sent.
				socket.Send(message.GetBuffer(), (int)message.Length, node.EndPoint);
			}
		}

		public void SendAll() {
			foreach (Network.NodeId node in GetNodeList()) {
				Send(node);
			}
		}

		public void Close() {
			// With socket null afterwards, IsOpen is false and Send does nothing.
			socket?.Close();
			socket = null;
		}
	}
}
