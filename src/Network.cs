/*
 * Exchanges UDP messages with other copies of the program. Every message starts with Sim.Version
 * and a type byte and is built by the writer methods in one shared buffer, so writing and sending
 * must follow each other under the sim lock before another message overwrites it. A peer becomes
 * known only by sending Status: Join sends ours first, and a peer's first Status gets our reply.
 * Messages from unknown peers are dropped, any accepted message refreshes lastHeard, and
 * SendStatus drops peers silent for more than NodeTimeout seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace JoinFS
{
	//=================================================================================================
	// Network: UDP between copies of the program
	//=================================================================================================
	public class Network
	{
		/// <summary>
		/// Compared with Main.Time, which is in seconds.
		/// </summary>
		public const double NodeTimeout = 30d;

		//-------------------------------------------------------------------------------------------------
		// A node's id: its address and port; default is no node
		//-------------------------------------------------------------------------------------------------
		public struct NodeId
		{
			public uint address;
			public int port;

			public NodeId(IPEndPoint endPoint) {
				// The four IPv4 bytes are packed into a uint with BitConverter, and EndPoint turns
				// that value back into an address; MapToIPv4 turns an IPv4-mapped IPv6 address
				// into those four bytes.
				address = BitConverter.ToUInt32(endPoint.Address.MapToIPv4().GetAddressBytes(), 0);
				port = endPoint.Port;
			}

			public IPEndPoint EndPoint => new IPEndPoint(new IPAddress(address), port);

			public static bool operator ==(NodeId a, NodeId b) => a.address == b.address && a.port == b.port;

			public static bool operator !=(NodeId a, NodeId b) => !(a == b);

			public override bool Equals(object obj) => obj is NodeId && this == (NodeId)obj;

			/// <summary>
			/// Equal ids give equal hashes, since operator == compares the same two fields, so
			/// NodeId works as a dictionary key.
			/// </summary>
			public override int GetHashCode() => (int)address ^ (port << 16);

			public override string ToString() => EndPoint.ToString();

			/// <summary>
			/// A default struct has both fields zero, so default(NodeId) is the no-node value used
			/// by SendTo and the recorder.
			/// </summary>
			public bool IsNone() => address == 0 && port == 0;

			public bool IsValid() => !IsNone();
		}

		public enum Message : byte
		{
			/// <summary>
			/// Values go out as one byte: Status is 1 and each following member counts up, Goodbye
			/// 2 through Removed 11, so reordering or inserting members changes the wire format.
			/// </summary>
			Status = 1,
			Goodbye,
			AircraftPosition,
			ObjectPosition,
			IntValues,
			FloatValues,
			StringValues,
			Event,
			Weather,
			FlightPlan,
			Removed
		}

		private Main main;
		public LocalNode localNode;
		public NodeId controllingNode;
		/// <summary>
		/// Writes into localNode.message, which LocalNode.Send transmits.
		/// </summary>
		private BinaryWriter writer;

		//-------------------------------------------------------------------------------------------------
		// Constructor
		//-------------------------------------------------------------------------------------------------
		public Network(Main main, int port, bool lowBandwidth) {
			this.main = main;
			localNode = new LocalNode(port, lowBandwidth);
			writer = new BinaryWriter(localNode.message);
			main.Monitor("Network open on port " + localNode.GetNodeId().port);
		}

		public string GetNickname(NodeId node) {
			return localNode.nodes.TryGetValue(node, out NodeStatus status) ? status.nickname : "";
		}

		public bool HasSimulator(NodeId node) {
			return localNode.nodes.TryGetValue(node, out NodeStatus status) && status.simulator;
		}

		//-------------------------------------------------------------------------------------------------
		// Writers: each writes one message, which the caller then sends
		//-------------------------------------------------------------------------------------------------
		private BinaryWriter Begin(Message type) {
			// Shrinking a MemoryStream below its position moves the position back, so each message
			// is written from the start and no bytes of the previous one remain.
			localNode.message.SetLength(0);
			writer.Write(Sim.Version);
			writer.Write((byte)type);
			return writer;
		}

		/// <summary>
		/// Writes only; the caller sends. The field order must match the AircraftPosition case of
		/// Process.
		/// </summary>
		public void WriteAircraftPosition(uint netId, double time, Sim.Aircraft aircraft, ref Sim.AircraftPosition position) {
			Begin(Message.AircraftPosition).Write(netId);
			writer.Write(time);
			writer.Write(aircraft.flightPlan.callsign);
			writer.Write(aircraft.SubTitle);
			writer.Write(aircraft.typeRole);
			writer.Write(aircraft.user);
			writer.Write(aircraft is Sim.Plane);
			writer.Write(aircraft.flags);
			Sim.Write(writer, ref position);
		}

		public void WriteObjectPosition(Sim.SimObject obj, ref Sim.ObjectPositionVelocity position) {
			Begin(Message.ObjectPosition).Write(obj.netId);
			writer.Write(obj.simTime);
			writer.Write(obj.SubTitle);
			writer.Write(obj.typeRole);
			Sim.Write(writer, ref position);
		}

		public void WriteEvent(uint netId, uint eventId, uint data) {
			Begin(Message.Event).Write(netId);
			writer.Write(eventId);
			writer.Write(data);
		}

		public void WriteWeather(string metar) {
			Begin(Message.Weather).Write(metar);
		}

		//-------------------------------------------------------------------------------------------------
		// Writers that also send, to node or to all when it is default
		//-------------------------------------------------------------------------------------------------
		private void SendTo(NodeId node) {
			// A default node means send to every known node.
			if (node.IsValid()) {
				localNode.Send(node);
			} else {
				localNode.SendAll();
			}
		}

		public void SendIntValues(NodeId node, uint netId, Dictionary<uint, int> values, NodeId origin) {
			Begin(Message.IntValues).Write(netId);
			Sim.Write(writer, values);
			SendTo(node);
		}

		public void SendFloatValues(NodeId node, uint netId, Dictionary<uint, float> values, NodeId origin) {
			Begin(Message.FloatValues).Write(netId);
			Sim.Write(writer, values);
			SendTo(node);
		}

		public void SendStringValues(NodeId node, uint netId, Dictionary<uint, string> values, NodeId origin) {
			Begin(Message.StringValues).Write(netId);
			Sim.Write(writer, values);
			SendTo(node);
		}

		public void SendFlightPlan(NodeId origin, uint netId, Sim.FlightPlan plan) {
			Begin(Message.FlightPlan).Write(netId);
			// Ten strings in this exact order; Process reads them back in the same order.
			foreach (string field in new string[] { plan.callsign, plan.aircraftType, plan.rules, plan.departure, plan.destination, plan.alternate, plan.route, plan.remarks, plan.speed, plan.altitude }) {
				writer.Write(field);
			}
			SendTo(default(NodeId));
		}

		public void SendRemoved(uint netId) {
			Begin(Message.Removed).Write(netId);
			SendTo(default(NodeId));
		}

		//-------------------------------------------------------------------------------------------------
		// Status, joining and goodbye
		//-------------------------------------------------------------------------------------------------
		private void WriteStatus() {
			Begin(Message.Status).Write(main.nickname);
			writer.Write(main.sim.IsConnected);
			writer.Write(localNode.lowBandwidth);
		}

		public void Join(string address) {
			string[] parts = address.Split(':');
			// The host part may be a name or an address, and only its first IPv4 result is used.
			// The peer enters the node table only once it answers with its own Status.
			IPAddress ip = Array.Find(Dns.GetHostAddresses(parts[0]), a => a.AddressFamily == AddressFamily.InterNetwork);
			if (ip == null || parts.Length != 2) {
				main.MonitorError("Unable to join '" + address + "'");
				return;
			}
			main.Monitor("Joining " + address);
			WriteStatus();
			localNode.Send(new NodeId(new IPEndPoint(ip, int.Parse(parts[1]))));
		}

		public void SendStatus() {
			// Walks a copy of the node list because Drop removes entries. With NodeTimeout 30, a
			// node last heard at 100 is dropped by the first call after Time passes 130.
			foreach (NodeId node in localNode.GetNodeList()) {
				if (localNode.nodes[node].lastHeard < main.Time - NodeTimeout) {
					main.Monitor("Node " + node + " timed out");
					Drop(node);
				}
			}
			WriteStatus();
			localNode.SendAll();
		}

		private void Drop(NodeId node) {
			localNode.nodes.Remove(node);
			// Hands the node to sim.Remove as well, so the simulator side drops it too.
			main.sim.Remove(node);
		}

		public void Close() {
			if (localNode.IsOpen) {
				// Goodbye carries only the version and type; peers drop us at once instead of
				// waiting for the timeout.
				Begin(Message.Goodbye);
				localNode.SendAll();
				localNode.Close();
			}
		}

		//-------------------------------------------------------------------------------------------------
		// Receiving: every waiting datagram, handed to Sim
		//-------------------------------------------------------------------------------------------------
		public void Receive() {
			// Reads until no datagram waits; a failure in one datagram is reported and the rest
			// are still read. endPoint is declared outside the try so the error can name the
			// sender.
			while (localNode.IsOpen && localNode.socket.Available > 0) {
				var endPoint = new IPEndPoint(IPAddress.Any, 0);
				try {
					byte[] data = localNode.socket.Receive(ref endPoint);
					Process(new NodeId(endPoint), new BinaryReader(new MemoryStream(data)));
				} catch (Exception ex) {
					main.MonitorError("Failed to read message from " + endPoint + ": " + ex.Message);
				}
			}
		}

		private void Process(NodeId node, BinaryReader reader) {
			// The sender's version is passed on to each Sim.Read call together with the reader.
			short version = reader.ReadInt16();
			var type = (Message)reader.ReadByte();
			if (type == Message.Status) {
				string nickname = reader.ReadString();
				bool known = localNode.nodes.TryGetValue(node, out NodeStatus status);
				// A first Status adds the node and answers with ours, completing the handshake; a
				// known node gets no reply, so two peers do not keep answering each other. A
				// changed nickname from a known node goes to sim.CallsignChanged.
				if (!known) {
					status = localNode.nodes[node] = new NodeStatus();
					main.Monitor("Node " + node + " '" + nickname + "' joined");
				}
				bool renamed = status.nickname != nickname;
				status.nickname = nickname;
				status.simulator = reader.ReadBoolean();
				status.lowBandwidth = reader.ReadBoolean();
				status.lastHeard = main.Time;
				if (!known) {
					WriteStatus();
					localNode.Send(node);
				} else if (renamed) {
					main.sim.CallsignChanged(node);
				}
				return;
			}
			// Everything except Status is ignored from nodes not in the table, and any accepted
			// message refreshes lastHeard, so data traffic alone keeps a node from timing out.
			if (!localNode.nodes.ContainsKey(node)) {
				return;
			}
			localNode.nodes[node].lastHeard = main.Time;
			switch (type) {
				case Message.Goodbye: {
					main.Monitor("Node " + node + " left");
					Drop(node);
					break;
				}
				case Message.AircraftPosition: {
					uint netId = reader.ReadUInt32();
					double time = reader.ReadDouble();
					string callsign = reader.ReadString();
					string model = reader.ReadString();
					int typeRole = reader.ReadInt32();
					bool user = reader.ReadBoolean();
					bool plane = reader.ReadBoolean();
					// Fields are read in the order WriteAircraftPosition writes them.
					byte flags = reader.ReadByte();
					var position = new Sim.AircraftPosition();
					Sim.Read(version, reader, ref position);
					Sim.Aircraft aircraft = main.sim.UpdateAircraft(node, netId, user, plane, callsign, "", model, typeRole, time, ref position);
					// Recorded at main.Time, the local receive time, not the sender's time.
					if (main.recorder.isRecording && aircraft != null && aircraft.record) {
						main.recorder.Append(aircraft.recorderObj, main.Time, ref position);
					}
					main.sim.SetFlags(node, flags);
					break;
				}
				case Message.ObjectPosition: {
					uint netId = reader.ReadUInt32();
					double time = reader.ReadDouble();
					string model = reader.ReadString();
					int typeRole = reader.ReadInt32();
					var position = new Sim.ObjectPositionVelocity();
					Sim.Read(version, reader, ref position);
					Sim.SimObject obj = main.sim.Update(node, netId, model, typeRole, time, ref position);
					if (main.recorder.isRecording && obj.record) {
						main.recorder.Append(obj.recorderObj, main.Time, ref position);
					}
					break;
				}
				case Message.IntValues: {
					uint netId = reader.ReadUInt32();
					var values = new Dictionary<uint, int>();
					Sim.Read(version, reader, values);
					main.sim.UpdateAircraft(node, netId, values);
					break;
				}
				case Message.FloatValues: {
					uint netId = reader.ReadUInt32();
					var values = new Dictionary<uint, float>();
					Sim.Read(version, reader, values);
					main.sim.UpdateAircraft(node, netId, values);
					break;
				}
				case Message.StringValues: {
					uint netId = reader.ReadUInt32();
					var values = new Dictionary<uint, string>();
					Sim.Read(version, reader, values);
					main.sim.UpdateAircraft(node, netId, values);
					break;
				}
				case Message.Event: {
					uint netId = reader.ReadUInt32();
					uint eventId = reader.ReadUInt32();
					main.sim.UpdateAircraft(node, netId, eventId, reader.ReadUInt32(), true);
					break;
				}
				case Message.Weather: {
					main.sim.RequestMetar(node, reader.ReadString());
					break;
				}
				case Message.FlightPlan: {
					uint netId = reader.ReadUInt32();
					var plan = new Sim.FlightPlan();
					plan.callsign = reader.ReadString();
					plan.aircraftType = reader.ReadString();
					plan.rules = reader.ReadString();
					plan.departure = reader.ReadString();
					plan.destination = reader.ReadString();
					plan.alternate = reader.ReadString();
					plan.route = reader.ReadString();
					plan.remarks = reader.ReadString();
					plan.speed = reader.ReadString();
					plan.altitude = reader.ReadString();
					// The plan is applied only if the object for that node and net id already
					// exists; otherwise it is discarded.
					var aircraft = main.sim.objectList.Find(o => o.nodeId == node && o.netId == netId) as Sim.Aircraft;
					if (aircraft != null) {
						aircraft.flightPlan = plan;
					}
					break;
				}
				case Message.Removed: {
					main.sim.Remove(node, reader.ReadUInt32());
					break;
				}
			}
		}
	}
}
