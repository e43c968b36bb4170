/*
 * Keeps one list of objects known to both a flight simulator connection and the network, and moves
 * data between the two. DoWork is the pump that must be called repeatedly: it drains simulator
 * messages, applies requests queued by the Request* methods, retries connection, and on timers
 * expires, unloads, injects, extrapolates and sends objects. The OnRecv* callbacks list local
 * simulator objects and forward their positions, events and weather to network nodes, while
 * UpdateAircraft and Update take network data, smooth its timing and write it into objects
 * injected into the simulator. objectList, removeList, injecting, userAircraft and shadowAircraft
 * are shared by all these paths, and removals are queued in removeList and applied by
 * ProcessRemoveList so objectList is not changed while being enumerated. The nested types and
 * static Read/Write methods define the binary layouts used for positions and variable values.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Resources;
using System.Security.Policy;

namespace JoinFS
{
	//=================================================================================================
	// Sim
	//=================================================================================================
	public class Sim
	{
		/// <summary>
		/// Added to main.Time to set an object's expiry, and also added to main.range as a margin
		/// before a remote object is unloaded.
		/// </summary>
		private const float ExpireTime = 10f;
		private const float RemoveTime = 60f;
		/// <summary>
		/// Used in two places: the smoothed clock in Update(obj, time) moves 2% of its error toward
		/// the network time per sample, and elevation correction in UpdateAircraft fades by 2% per
		/// unit of height, reaching zero at a height of 50.
		/// </summary>
		public const double AdjustRate = 0.02;
		/// <summary>
		/// IsBroadcast multiplies geo.y by this before comparing with 150000, so altitudes in Pos
		/// are held in metres.
		/// </summary>
		public const double FeetPerMetre = 3.28084;
		public const double MetresPerFoot = 0.3048;
		public const short Version = 21003;
		/// <summary>
		/// DoWork makes one connection attempt per connectTimer period until this count is reached;
		/// setting connectAttempts to this value turns automatic connection off.
		/// </summary>
		private const int MaxConnectAttempts = 6;

        //-------------------------------------------------------------------------------------------------
        // Member variables
        //-------------------------------------------------------------------------------------------------
        public List<SimObject> objectList = new List<SimObject>();
        /// <summary>
        /// Objects waiting for removal, filled while looping over objectList and emptied by
        /// ProcessRemoveList afterwards, so objectList is never modified during its own
        /// enumeration.
        /// </summary>
        private List<SimObject> removeList = new List<SimObject>();
        /// <summary>
        /// The volatile request fields are only set by the Request* methods and are consumed and
        /// cleared at the start of DoWork, so the actual work runs on whichever thread calls
        /// DoWork.
        /// </summary>
        private volatile bool removeAllRequest = false;
        private volatile string unloadModelRequest = null;
        /// <summary>
        /// The remote object whose creation has been sent to the simulator and not yet answered.
        /// AnimateSlow starts no new creation while it is set; OnRecvRequestComplete or
        /// OnRecvException clears it.
        /// </summary>
        private SimObject injecting = null;
        public Aircraft userAircraft = null;
        public FlightPlan userFlightPlan = new FlightPlan();
        private volatile Aircraft followRequest = null;
        /// <summary>
        /// The user aircraft's broadcast flag saved by Shadow, because Shadow turns broadcasting
        /// off; Unshadow writes it back.
        /// </summary>
        private bool savedBroadcast = false;
        /// <summary>
        /// The network aircraft the user aircraft currently copies; Shadow unloads it from the
        /// simulator and Unshadow delists it.
        /// </summary>
        public Aircraft shadowAircraft = null;
        private volatile Aircraft shadowRequest = null;
        private volatile bool unshadowRequest;
        public Aircraft weatherAircraft = null;
        /// <summary>
        /// User aircraft position and velocity captured by Shadow before the aircraft is moved, and
        /// written back by Unshadow.
        /// </summary>
        private Pos savedPosition = new Pos();
        private Vel savedVelocity = new Vel();
        /// <summary>
        /// METAR waiting for DoWork to send to the simulator; RequestMetar only fills it when
        /// empty, so further requests are dropped until DoWork has consumed it.
        /// </summary>
        public volatile string pendingMetar = null;
        /// <summary>
        /// Each timer gates one periodic section of DoWork; the argument is its period, compared
        /// against main.Time.
        /// </summary>
        private Timer updateTimer = new Timer(0.033);
        private Timer slowAnimateTimer = new Timer(2d);
        private Timer fastAnimateTimer = new Timer(0.1);
        private Timer doorAnimateTimer = new Timer(60d);
        private Timer spareTimer = new Timer(20d);
        private Timer headingTimer = new Timer(1d);
        private Timer variableTimer = new Timer(1d);
        private Timer flightPlanTimer = new Timer(5d);
        private Timer sendRateTimer = new Timer(5d);
        /// <summary>
        /// One throttle entry per pair of broadcast local object and network user aircraft, rebuilt
        /// each sendRateTimer period and read through GetSendRateMask.
        /// </summary>
        private List<SendRate> sendRateList = new List<SendRate>();
        private string simulatorName = "";
        private string simulatorVersion = "0";
        /// <summary>
        /// Variable that DoWork fills with the heading of trackObject, or the bearing to
        /// bearingObject, once per headingTimer period.
        /// </summary>
        private uint headingVariable = Variables.GetId("sim/cockpit/autopilot/heading_mag");
        /// <summary>
        /// Altitude offsets keyed by a model's heightKey, or by the raw title when no model matched
        /// at load time; UpdateAircraft applies them in hundredths.
        /// </summary>
        private Dictionary<string, int> heightAdjustments = new Dictionary<string, int>();
        private int loopCount = 0;
        /// <summary>
        /// Variable file lists keyed by model title, loaded from variables.txt; titles without an
        /// entry fall back to GetDefaultVariableFiles.
        /// </summary>
        public Dictionary<string, List<string>> variableSets = new Dictionary<string, List<string>>();
        private Timer connectTimer = new Timer(20d);
        public int frameCount = 0;
        /// <summary>
        /// Attempts made since Connect or construction; compared with MaxConnectAttempts by DoWork
        /// and CanConnect.
        /// </summary>
        private int connectAttempts = 0;
        private Main main;
        internal Simulator simulator;
        /// <summary>
        /// When set, the heading variable follows this object's heading; bearingObject is only used
        /// when trackObject is null.
        /// </summary>
        public SimObject trackObject;
        public SimObject bearingObject;

		/// <summary>
		/// timeBeginPeriod and timeEndPeriod from the Windows multimedia library request and
		/// release a finer system timer resolution; the constructor and finalizer pair them with
		/// the same period of 1.
		/// </summary>
		[DllImport("winmm", EntryPoint = "timeBeginPeriod")]
		private static extern int timeBeginPeriod(uint period);

		[DllImport("winmm", EntryPoint = "timeEndPeriod")]
		private static extern int timeEndPeriod(uint period);

		/// <summary>
		/// Readers keyed by the lowest sender version they handle; Read&lt;T&gt; picks the highest
		/// key not above the sender's version, so 10022 serves every version from 10022 upward.
		/// </summary>
		private static readonly Dictionary<short, ReadHandler<ObjectPositionVelocity>> objectPositionVelocityReaders = new Dictionary<short, ReadHandler<ObjectPositionVelocity>> {
			{ 10022, new ReadHandler<ObjectPositionVelocity>(ReadObjectPositionVelocity) }
		};

		private static readonly Dictionary<short, ReadHandler<AircraftPosition>> aircraftPositionReaders = new Dictionary<short, ReadHandler<AircraftPosition>> {
			{ 10022, new ReadHandler<AircraftPosition>(ReadAircraftPosition) }
		};

        //-------------------------------------------------------------------------------------------------
        // Constructor
        //-------------------------------------------------------------------------------------------------
        public Sim(Main main)
		{
			this.main = main;

			// Requests 1 ms timer resolution for the life of this instance; the finalizer releases
			// the same period.
			timeBeginPeriod(1);
			slowAnimateTimer.Elapsed(main.Time);
			fastAnimateTimer.Elapsed(main.Time);
			doorAnimateTimer.Elapsed(main.Time);
			headingTimer.Elapsed(main.Time);
			sendRateTimer.Elapsed(main.Time);
            // Without autoConnect the attempt count starts at the limit, so DoWork makes no
            // connection attempt until Connect resets it to zero.
            connectAttempts = main.autoConnect ? 0 : MaxConnectAttempts;
        }

        /// <summary>
        /// Releases the 1 ms timer resolution requested in the constructor; both calls must use the
        /// same period value.
        /// </summary>
        ~Sim()
        {
            timeEndPeriod(1);
        }

        //-------------------------------------------------------------------------------------------------
        // Interface
        //-------------------------------------------------------------------------------------------------
		#region Interface

        public string GetDisplayCallsign(Aircraft aircraft)
		{
			// Nicknames are looked up only for user aircraft, so other aircraft get an empty
			// nickname and always show their flight plan callsign.
			var nickname = aircraft.user ? main.network.GetNickname(aircraft.nodeId) : "";
			var callsign = JoinFS.Properties.Settings.Default.ShowNicknames && nickname.Length > 0 ? nickname : aircraft.flightPlan.callsign;
			// Capped at ten characters: a twelve-character name such as "ABCDEFGHIJKL" is shown as
			// "ABCDEFGHIJ".
			if (callsign.Length <= 10) {
				return callsign;
            }
			return callsign.Substring(0, 10);
		}

        /// <summary>
        /// Writes the display callsign into the simulator's copy of an aircraft; nothing happens
        /// when disconnected or before injection, and OnRecvRequestComplete calls this again once
        /// the aircraft has a simId.
        /// </summary>
        private void CallsignChanged(Aircraft aircraft)
		{
			if (IsConnected && aircraft.Created) {
				SetData(Definition.AircraftSetId, aircraft.simId, new AircraftId { callsign = GetDisplayCallsign(aircraft), airline = "", number = "" });
			}
		}

        public void CallsignChanged(Network.NodeId nodeId) {
			// Only the aircraft flagged as the node's user aircraft is refreshed; other aircraft
			// from the same node keep their callsign.
			Aircraft aircraft = objectList.Find(o => o.nodeId == nodeId && o is Aircraft && (o as Aircraft).user) as Aircraft;
			if (aircraft != null) {
				CallsignChanged(aircraft);
            }
		}

		/// <summary>
		/// The value holds the digits after a leading 1, clamped to 0..60000: 22800 gives
		/// "122.800", 5 gives "100.005", and -3 is clamped to 0 giving "100.000".
		/// </summary>
		public static string FrequencyToString(int frequency) {
			frequency = Math.Min(60000, Math.Max(0, frequency));
			return "1" + (frequency / 1000) + "." + (frequency % 1000).ToString("D3");
		}

		/// <summary>
		/// Inverse of FrequencyToString: the first character before the dot is dropped and the rest
		/// counts thousands, the part after the dot is padded to three digits. "122.8" gives 22000
		/// + 800 = 22800, "122" gives 22000, "" gives 0, and a part that fails to parse adds
		/// nothing.
		/// </summary>
		public static int FrequencyFromString(string frequencyText) {
			int frequency = 0;
			string[] sides = frequencyText.Split(new char[] { '.' });
			if (sides.Length > 0 && sides[0].Length > 0) {
				if (int.TryParse(sides[0].Substring(1), NumberStyles.Number, CultureInfo.InvariantCulture, out int left)) {
					frequency += left * 1000;
				}
			}
			if (sides.Length > 1) {
				if (int.TryParse(sides[1].PadRight(3, '0'), NumberStyles.Number, CultureInfo.InvariantCulture, out int right)) {
					frequency += right;
				}
			}
			return frequency;
		}

		/// <summary>
		/// Appends a suffix for levels 0 to 4, for example ("EGLL", 2) gives "EGLL_TWR"; any other
		/// level, or an empty station, returns the station unchanged.
		/// </summary>
		public static string AtcCallsign(string station, int level) {
			string callsign = station;
			if (callsign.Length > 0) {
				switch (level) {
					case 0: callsign += "_DEL"; break;
					case 1: callsign += "_GND"; break;
					case 2: callsign += "_TWR"; break;
					case 3: callsign += "_APP"; break;
					case 4: callsign += "_CTR"; break;
				}
			}
			return callsign;
		}

		/// <summary>
		/// Maps each listed event to its name string; Spare and any value not listed give
		/// "UNKNOWN".
		/// </summary>
		public static string EventName(Event simEvent) {
			switch (simEvent) {
				case Event.ObjectAdded: return "OBJECT_ADDED";
				case Event.ObjectRemoved: return "OBJECT_REMOVED";
				case Event.Frame: return "FRAME";
				case Event.Pause: return "PAUSE";
				case Event.RudderSet: return "RUDDER_SET";
				case Event.ElevatorSet: return "ELEVATOR_SET";
				case Event.AileronSet: return "AILERON_SET";
				case Event.SmokeOn: return "SMOKE_ON";
				case Event.SmokeOff: return "SMOKE_OFF";
				case Event.Custom0: return "EVENT_00011000";
				case Event.Custom1: return "EVENT_00011001";
				case Event.Custom2: return "EVENT_00011002";
				case Event.Custom3: return "EVENT_00011003";
				case Event.Custom4: return "EVENT_00011004";
				case Event.Custom5: return "EVENT_00011005";
				case Event.Custom6: return "EVENT_00011006";
				case Event.Custom7: return "EVENT_00011007";
				case Event.Custom8: return "EVENT_00011008";
				case Event.Custom9: return "EVENT_00011009";
				case Event.Custom10: return "EVENT_0001100A";
				default: return "UNKNOWN";
			}
		}

		/// <summary>
		/// Maps the named definitions to strings; the numbered placeholder definitions all give
		/// "UNKNOWN".
		/// </summary>
		public static string DefinitionName(Definition definition) {
			switch (definition) {
				case Definition.ObjectGetInfo: return "OBJECT_GET_INFO";
				case Definition.ObjectPositionVelocity: return "OBJECT_POSITION_VELOCITY";
				case Definition.ObjectPosition: return "OBJECT_POSITION";
				case Definition.ObjectVelocity: return "OBJECT_VELOCITY";
				case Definition.ObjectEuler: return "OBJECT_EULER";
				case Definition.AircraftPosition: return "AIRCRAFT_POSITION";
				case Definition.AircraftGetInfo: return "AIRCRAFT_GET_INFO";
				case Definition.AircraftSetId: return "AIRCRAFT_SET_ID";
				case Definition.AircraftWaypoints: return "AIRCRAFT_WAYPOINTS";
				default: return "UNKNOWN";
			}
		}

        /// <summary>
        /// One pass of the main loop. Simulator messages are pumped first, then queued requests,
        /// then a connection retry, then each timed section, so work requested since the previous
        /// pass is done before objects are updated.
        /// </summary>
        public void DoWork()
		{
			simulator?.Pump(this);
			// Each queued request is cleared after it is handled, so one pass handles at most one
			// request of each kind.
			if (pendingMetar != null) {
				simulator?.SetWeather(pendingMetar);
				pendingMetar = null;
			}
			if (followRequest != null) {
				Follow(followRequest);
				followRequest = null;
			}
			if (shadowRequest != null) {
				Shadow(shadowRequest);
				shadowRequest = null;
			}
			if (unshadowRequest) {
				unshadowRequest = false;
				Unshadow();
			}
			if (unloadModelRequest != null) {
				Unload(unloadModelRequest);
				unloadModelRequest = null;
			}
			if (removeAllRequest) {
				RemoveAll();
				removeAllRequest = false;
			}
			// One attempt per connectTimer period until MaxConnectAttempts; the count also rises
			// while connected, because TryConnect returns at once in that case.
			if (connectTimer.Elapsed(main.Time) && connectAttempts < MaxConnectAttempts) {
				TryConnect();
				++connectAttempts;
			}

			// Centre for distance tests: the user aircraft's sim position, else the first listed
			// object's network position, else 0,0. In ATC mode with no user aircraft, the chosen
			// airport's coordinates, clamped and converted from degrees to radians, replace it; an
			// airport missing from main.airports leaves the earlier centre.
			double lat = 0;
			double lon = 0;
			double range = main.range;
			if (userAircraft != null) {
				lat = userAircraft.simPosition.geo.z;
				lon = userAircraft.simPosition.geo.x;
			} else if (objectList.Count > 0) {
				lat = objectList[0].netPosition.geo.z;
				lon = objectList[0].netPosition.geo.x;
			}
            if (main.atcMode && userAircraft == null) {
                string icao = main.atcAirport;
                if (main.airports.ContainsKey(icao)) {
					lat = Math.Min(90, Math.Max(-90, main.airports[icao].latitude)) * Math.PI / 180;
					lon = Math.Min(180, Math.Max(-180, main.airports[icao].longitude)) * Math.PI / 180;
				}
			}

			double time = main.Time;

			// While shadowing, the user aircraft is network controlled unless the shadowed
			// aircraft has FlagB set; otherwise whenever a controlling node is valid. On the
			// change from sim to network control, ResetTime clears the clocks so the first new
			// sample restarts smoothing.
			if (userAircraft != null) {
				bool netControlled;
				if (shadowAircraft != null) {
					netControlled = !shadowAircraft.FlagB;
				} else {
					netControlled = main.network.controllingNode.IsValid();
				}
				if (!userAircraft.netControlled & netControlled) {
					ResetTime(userAircraft);
				}
				userAircraft.netControlled = netControlled;
			}

			// Expired objects not owned by Me are only queued here and removed by
			// ProcessRemoveList after the loop ends.
			if (updateTimer.Elapsed(time)) {
				foreach (SimObject obj in objectList) {
					if (obj.owner != SimObject.Owner.Me && time > obj.expiry) {
						removeList.Add(obj);
					} else {
						// Falls back to netPosition when Position is null, so objects not yet
						// created still get a distance that AnimateSlow can test.
						obj.distance = Vector.Distance((obj.Position ?? obj.netPosition).geo.x, (obj.Position ?? obj.netPosition).geo.z, lon, lat);
						// Remote objects are unloaded once their scaled distance exceeds range
						// plus ExpireTime, while AnimateSlow only injects within range; the gap
						// stops an object at the edge from being loaded and unloaded on alternate
						// passes.
						if (obj.IsRemote && obj.Created && obj.distance * 0.00053995680346 > range + ExpireTime) {
							Unload(obj);
						}
						// Sim-owned aircraft whose callsign is on the hidden list are lifted to
						// altitude 50000 whenever they report below 30000, which moves them out of
						// view without removing them.
						if (obj is Aircraft && obj.owner == SimObject.Owner.Sim && main.lists.IsHidden((obj as Aircraft).flightPlan.callsign) && obj.SimValid && obj.simPosition.geo.y < 30000) {
							obj.simPosition.geo.y = 50000;
							Update(obj, obj.simPosition);
						}
					}
				}
                ProcessRemoveList();
			}

			if (slowAnimateTimer.Elapsed(time)) {
				AnimateSlow();
			}

			if (fastAnimateTimer.Elapsed(time)) {
				AnimateFast();
			}

			if (doorAnimateTimer.Elapsed(time)) {
				AnimateDoors();
			}

            spareTimer.Elapsed(time);
			// Rebuilds sendRateList from scratch. Each entry starts with mask 0, meaning every
			// position is sent; under low bandwidth the mask becomes 1, so only writes with an
			// even sendCounter are sent, halving the rate to that node.
			if (sendRateTimer.Elapsed(time)) {
				sendRateList.Clear();
				foreach (SimObject obj in objectList) {
					if (IsBroadcast(obj)) {
						foreach (SimObject node in objectList) {
							if (!obj.IsRemote && node.owner == SimObject.Owner.Network && node is Aircraft && (node as Aircraft).user) {
								var sendRate = new SendRate {
									obj = obj,
									node = node
								};
								if (main.network.localNode.lowBandwidth || main.network.localNode.IsLowBandwidth(node.nodeId)) {
									sendRate.mask = sendRate.mask << 1;
									++sendRate.mask;
								}
							    sendRateList.Add(sendRate);
							}
						}
					}
				}
			}

			// The tracked object's heading takes precedence over the bearing to bearingObject.
			// Angles are radians converted to whole degrees by truncation, for example 1.5708
			// becomes 90.
			if (headingTimer.Elapsed(time)) {
				if (userAircraft != null && userAircraft.variableSet != null) {
					if (trackObject != null) {
						Pos position = trackObject.Position;
						if (position != null) {
							userAircraft.variableSet.SetValue(headingVariable, (int)(position.angles.y * 180 / Math.PI));
						}
					} else if (bearingObject != null) {
						Pos position = bearingObject.Position;
						Pos userPosition = userAircraft.Position;
						if (position != null && userPosition != null) {
							double bearing = Vector.Bearing(userPosition.geo.x, userPosition.geo.z, position.geo.x, position.geo.z);
							userAircraft.variableSet.SetValue(headingVariable, (int)(bearing * 180 / Math.PI));
						}
					}
				}
			}

			// Skips objects still within variableHoldTime. While shadowing, the user aircraft's
			// values go only to the shadowed aircraft's node under netId uint.MaxValue; local
			// broadcast objects send to all nodes under their own netId.
			if (variableTimer.Elapsed(time)) {
				foreach (SimObject obj in objectList) {
					if (obj.variableSet != null && obj.variableHoldTime < main.Time) {
						if (main.network.localNode.IsOpen) {
							if (obj.owner == SimObject.Owner.Me && shadowAircraft != null) {
								main.network.SendIntValues(shadowAircraft.nodeId, uint.MaxValue, obj.variableSet.intValues, main.network.localNode.GetNodeId());
								main.network.SendFloatValues(shadowAircraft.nodeId, uint.MaxValue, obj.variableSet.floatValues, main.network.localNode.GetNodeId());
								main.network.SendStringValues(shadowAircraft.nodeId, uint.MaxValue, obj.variableSet.stringValues, main.network.localNode.GetNodeId());
							} else if (IsBroadcast(obj) && !obj.IsRemote) {
								main.network.SendIntValues(default(Network.NodeId), obj.netId, obj.variableSet.intValues, main.network.localNode.GetNodeId());
								main.network.SendFloatValues(default(Network.NodeId), obj.netId, obj.variableSet.floatValues, main.network.localNode.GetNodeId());
								main.network.SendStringValues(default(Network.NodeId), obj.netId, obj.variableSet.stringValues, main.network.localNode.GetNodeId());
							}
						}
                        // Recording of variable values is independent of the network being open.
                        if (main.recorder.isRecording && obj.record) {
                            main.recorder.Append(obj.recorderObj, obj.variableSet.intValues);
                            main.recorder.Append(obj.recorderObj, obj.variableSet.floatValues);
                            main.recorder.Append(obj.recorderObj, obj.variableSet.stringValues);
                        }
                    }
				}
			}

			// Resends the flight plan of every aircraft IsBroadcast accepts, once per period, so
			// nodes joining later still receive it.
			if (flightPlanTimer.Elapsed(time)) {
				foreach (SimObject obj in objectList) {
					if (IsBroadcast(obj)) {
						var aircraft = obj as Aircraft;
						if (aircraft != null) {
							main.network.SendFlightPlan(main.network.localNode.GetNodeId(), obj.netId, aircraft.flightPlan);
						}
					}
				}
			}

			// Counts passes of DoWork.
			++loopCount;
		}

        /// <summary>
        /// Exception type carrying only a message.
        /// </summary>
        public class SimException : Exception{
			public SimException(string message) : base(message) {
				
			}

        }
		
        /// <summary>
        /// Base for aircraft: adds a flight plan, weather text, the user flag and the flag byte set
        /// by SetFlags.
        /// </summary>
        public abstract class Aircraft : SimObject {
			public bool user = false;
            public byte status = 0;
            public byte flags = 0;
            public string originalCallsign = "";
            public FlightPlan flightPlan = new FlightPlan();
            public string station = "";
            public string metar = "";
            public string wind = "";

            /// <summary>
            /// Constructor for aircraft found in the simulator: netId reuses simId, and the user's
            /// own aircraft is owned by Me and marked for broadcast and recording; any other is
            /// owned by Sim.
            /// </summary>
            public Aircraft(uint simId, string callsign, string aircraftType, string model, bool isUser) {
                this.simId = simId;
                netId = simId;
                originalCallsign = callsign;
                flightPlan.callsign = callsign;
                flightPlan.aircraftType = aircraftType;
                modelTitle = model;
                subModel = null;
                if (isUser) {
                    owner = Owner.Me;
                    user = true;
                    broadcast = true;
                    record = true;
                } else {
                    owner = Owner.Sim;
                }
            }

            /// <summary>
            /// Constructor for aircraft received from a node; owner, broadcast and record are set
            /// by the SimObject constructor.
            /// </summary>
            public Aircraft(Network.NodeId nodeId, uint netId)
			: base(nodeId, netId) {
            }

            /// <summary>
            /// Stores the full METAR and extracts the wind group: the first five digits followed by
            /// KT, else by MPS, such as "27015KT". When neither matches, wind keeps its previous
            /// value.
            /// </summary>
            public void SetMetar(string metar) {
                this.metar = metar;
                Regex kts = new Regex("\\d{5}KT");
                Match match = kts.Match(metar);
                if (match.Success) {
                    wind = match.Value;
                } else {
                    Regex mps = new Regex("\\d{5}MPS");
                    match = mps.Match(metar);
                    if (match.Success) {
                        wind = match.Value;
                    }
                }
            }

			/// <summary>
			/// Bit 0 of flags; flags are replaced as a whole by SetFlags.
			/// </summary>
			public bool FlagA {
				get { return (flags & 0x01) != 0; }
			}

			/// <summary>
			/// Bit 1 of flags; DoWork uses it to decide whether the user aircraft stays network
			/// controlled while shadowing.
			/// </summary>
			public bool FlagB {
				get { return (flags & 0x02) != 0; }
			}

        }

		/// <summary>
		/// Plane and Helicopter differ only by type; a message whose plane flag disagrees with the
		/// listed type makes the object be removed so it can be listed again with the right type.
		/// </summary>
		public class Plane : Aircraft {
			public Plane(uint simId, string callsign, string atcModel, string model, bool isUser) : base(simId, callsign, atcModel, model, isUser) {
            }

            public Plane(Network.NodeId nodeId, uint netId) : base(nodeId, netId) {
            }
        }

		public class Helicopter : Aircraft {
			public Helicopter(uint simId, string callsign, string atcModel, string model, bool isUser) : base(simId, callsign, atcModel, model, isUser) {
            }

            public Helicopter(Network.NodeId nodeId, uint netId) : base(nodeId, netId) {
            }
		}

		/// <summary>
		/// Non-aircraft object created from the simulator's Boat category; it is Sim-owned.
		/// </summary>
		public class Boat : SimObject {
			public Boat(uint simId, string callsign, string atcModel, string model, bool isUser) : base(simId, model) {
            }

            public Boat(Network.NodeId nodeId, uint netId) : base(nodeId, netId) {
            }
		}

		/// <summary>
		/// Non-aircraft object created from the simulator's GroundVehicle category; it is
		/// Sim-owned.
		/// </summary>
		public class GroundVehicle : SimObject
		{
			public GroundVehicle(uint simId, string callsign, string atcModel, string model, bool isUser) : base(simId, model) {
            }

            public GroundVehicle(Network.NodeId nodeId, uint netId) : base(nodeId, netId) {
            }
        }

        /// <summary>
        /// Flight plan text fields; the user aircraft is given the shared userFlightPlan instance
        /// when it is listed.
        /// </summary>
        public class FlightPlan
        {
            public const int MaxRoute = 128;
            public const int MaxRemarks = 128;
			public string callsign = "";
            public string aircraftType = "";
            public string rules = "";
            public string departure = "";
            public string destination = "";
            public string alternate = "";
            public string route = "";
            public string remarks = "";
            public string speed = "";
			public string altitude = "";
        }

        /// <summary>
        /// State for one object on both sides: network identity (nodeId, netId), simulator identity
        /// (simId), last positions from each side, smoothing clocks and its variable set.
        /// </summary>
        public class SimObject
        {
            /// <summary>
            /// Me is the user's own aircraft, Sim any other simulator object, Network an object
            /// from a node, and Recorder an object whose nodeId is none.
            /// </summary>
            public enum Owner
            {
                Me,
                Network,
                Sim,
                Recorder
            }

			//-------------------------------------------------------------------------------------------------
			// Member variables
			//-------------------------------------------------------------------------------------------------
			public Owner owner;
            /// <summary>
            /// uint.MaxValue in simId means the object does not exist in the simulator; Created
            /// tests exactly this, and Unload and Close set it back.
            /// </summary>
            public uint netId = uint.MaxValue;
            public Network.NodeId nodeId;
            public uint simId = uint.MaxValue;
            public Substitution.Model subModel;
            public Substitution.Type subType;
            public string modelTitle = "";
            public Variables.Set variableSet;
            public int typeRole = 1;
            public Pos simPosition = new Pos();
            public Pos netPosition = new Pos();
            public Vel netVelocity = new Vel();
            public double variableHoldTime = 0;
            public bool injectFailed;
            /// <summary>
            /// main.Time after which an object not owned by Me is removed; refreshed on each
            /// message or KeepAlive.
            /// </summary>
            public double expiry = 0;
            /// <summary>
            /// Starts at double.MaxValue so a new object counts as out of range until DoWork
            /// computes its distance.
            /// </summary>
            public double distance = double.MaxValue;
            public bool broadcast;
            /// <summary>
            /// netTime is the sample time of the latest accepted network data, smoothTime the
            /// smoothed estimate of it, localTime the main.Time when smoothTime last advanced,
            /// simTime when the simulator last reported; NetValid and SimValid test these for &gt;
            /// 0, so zero means no data.
            /// </summary>
            public double netTime = 0;
            public double smoothTime = 0;
            public double localTime = 0;
            public double simTime = 0;
            public Vector lastAngles;
            public bool paused;
            /// <summary>
            /// Incremented on every position write and tested against a send-rate mask to decide
            /// which nodes receive that write.
            /// </summary>
            public int sendCounter = 0;
            public bool record;
            public Recorder.RecordedObject recorderObj;
            public bool netControlled;
            public bool marked = false;
            public bool active = true;

			//-------------------------------------------------------------------------------------------------
			// Constructor
			//-------------------------------------------------------------------------------------------------
			public SimObject() {
            }

            /// <summary>
            /// Constructor for a plain simulator object: Sim-owned, with netId equal to simId.
            /// </summary>
            public SimObject(uint simId, string model)
			{
				this.simId = simId;
				netId = simId;
                modelTitle = model;
                subModel = null;
                owner = Owner.Sim;
            }

            public SimObject(Network.NodeId nodeId, uint netId)
			{
				// A none nodeId makes a Recorder object that broadcasts but is not recorded; any
				// other nodeId makes a Network object that is recorded and not broadcast. Both
				// kinds start network controlled.
				owner = (nodeId.IsNone()) ? Owner.Recorder : Owner.Network;
				netControlled = true;
				this.nodeId = nodeId;
				this.netId = netId;
				broadcast = nodeId.IsNone();
				record = !nodeId.IsNone();
            }

			public bool IsRemote => owner == Owner.Network || owner == Owner.Recorder;

			public bool NetValid => netTime > 0;

			public bool SimValid => simTime > 0;

			public bool Created => simId != uint.MaxValue;

			/// <summary>
			/// Remote objects with network data use netPosition; otherwise the simulator's position
			/// if one was reported; otherwise null, which callers must handle.
			/// </summary>
			public Pos Position {
				get {
                    if (IsRemote && NetValid) {
                        return netPosition;
                    }
                    if (SimValid) {
                        return simPosition;
                    }
                    return null;
                }
			}

			public bool Controlled => netControlled;

			public bool Overridden => netControlled;

			public string SubTitle => (subModel != null) ? subModel.title : modelTitle;
		}

		/// <summary>
		/// geo holds longitude in x, altitude in y and latitude in z; angles hold pitch in x,
		/// heading in y and bank in z.
		/// </summary>
		public class Pos
        {
            public Vector geo;
            public Vector angles;
            public double groundAltitude;
            public int onGround;

			public Pos() {
				geo = new Vector();
				angles = new Vector();
				groundAltitude = 0;
				onGround = 0;
            }

            public Pos(Vector geo, Vector angles, double groundAltitude, int onGround)
			{
				this.geo = geo;
				this.angles = angles;
				this.groundAltitude = groundAltitude;
				this.onGround = onGround;
			}

			/// <summary>
			/// Each struct constructor maps the same fields in this order: longitude, altitude and
			/// latitude into geo; pitch, heading and bank into angles.
			/// </summary>
			public Pos(ref ObjectPosition position) {
				geo = new Vector(position.longitude, position.altitude, position.latitude);
				angles = new Vector(position.pitch, position.heading, position.bank);
				groundAltitude = position.groundAltitude;
				onGround = position.onGround;
            }

			public Pos(ref ObjectPositionVelocity position) {
				geo = new Vector(position.longitude, position.altitude, position.latitude);
				angles = new Vector(position.pitch, position.heading, position.bank);
				groundAltitude = position.groundAltitude;
				onGround = position.onGround;
            }

			public Pos(ref AircraftPosition position) {
				geo = new Vector(position.longitude, position.altitude, position.latitude);
				angles = new Vector(position.pitch, position.heading, position.bank);
				groundAltitude = position.groundAltitude;
				onGround = position.onGround;
            }

			/// <summary>
			/// Deep copy; geo and angles are cloned so changes to the copy do not reach this Pos.
			/// </summary>
			public Pos Clone() {
				return new Pos(geo.Clone(), angles.Clone(), groundAltitude, onGround);
			}

            /// <summary>
            /// dx and dz are the ground distances covered by a 1e-7 step in longitude and in
            /// latitude at this point, so scale turns a distance per unit time into a coordinate
            /// change; if such a step covers 0.5 units, scale is 2e-7 per unit. Altitude is scaled
            /// by 1 and this Pos is left unchanged.
            /// </summary>
            public Pos Extrapolate(Vel velocity, double period)
			{
				double dx = Vector.Distance(geo.x, geo.z, geo.x + 0.0000001, geo.z);
				double dz = Vector.Distance(geo.x, geo.z, geo.x, geo.z + 0.0000001);
				var scale = new Vector(1 / dx * 0.0000001, 1.0, 1 / dz * 0.0000001);
				return new Pos(
					geo + (velocity.velocity * period + velocity.acceleration * (period * period)) * scale,
					angles + velocity.angularVelocity * period,
					groundAltitude,
					onGround
				);
            }
        }

        /// <summary>
        /// Linear velocity, angular velocity and acceleration as three vectors.
        /// </summary>
        public class Vel
        {
			public Vector velocity;
			public Vector angularVelocity;
			public Vector acceleration;

			public Vel(Vector velocity, Vector angularVelocity, Vector acceleration) {
                this.velocity = velocity;
                this.angularVelocity = angularVelocity;
                this.acceleration = acceleration;
			}

			public Vel() {
				velocity = new Vector();
                angularVelocity = new Vector();
                acceleration = new Vector();
			}

			/// <summary>
			/// The struct constructors copy the X, Y and Z components without conversion.
			/// </summary>
			public Vel(ref ObjectPositionVelocity position) {
				velocity = new Vector(position.velocityX, position.velocityY, position.velocityZ);
				angularVelocity = new Vector(position.angularVelocityX, position.angularVelocityY, position.angularVelocityZ);
				acceleration = new Vector(position.accelerationX, position.accelerationY, position.accelerationZ);
            }

            public Vel(ref AircraftPosition position) {
				velocity = new Vector(position.velocityX, position.velocityY, position.velocityZ);
				angularVelocity = new Vector(position.angularVelocityX, position.angularVelocityY, position.angularVelocityZ);
				acceleration = new Vector(position.accelerationX, position.accelerationY, position.accelerationZ);
            }

			public Vel(ref ObjectVelocity objectVelocity) {
				velocity = new Vector(objectVelocity.velocityX, objectVelocity.velocityY, objectVelocity.velocityZ);
				angularVelocity = new Vector(objectVelocity.angularVelocityX, objectVelocity.angularVelocityY, objectVelocity.angularVelocityZ);
				acceleration = new Vector(objectVelocity.accelerationX, objectVelocity.accelerationY, objectVelocity.accelerationZ);
			}

			/// <summary>
			/// Deep copy of all three vectors.
			/// </summary>
			public Vel Clone() {
				return new Vel(velocity.Clone(), angularVelocity.Clone(), acceleration.Clone());
			}

            /// <summary>
            /// Returns velocity advanced by acceleration over the period: velocity x 10 with
            /// acceleration 2 over 0.5 becomes 11. Angular velocity and acceleration are copied
            /// unchanged.
            /// </summary>
            public Vel Extrapolate(double period)
			{
				return new Vel(new Vector(velocity.x + acceleration.x * period, velocity.y + acceleration.y * period, velocity.z + acceleration.z * period), angularVelocity.Clone(), acceleration.Clone());
            }
        }

        /// <summary>
        /// Throttle for sending obj's positions to the node whose user aircraft is node: a write is
        /// sent when sendCounter &amp; mask is zero.
        /// </summary>
        private class SendRate
        {
            public SimObject obj;
            public SimObject node;
            public int mask;
        }
        #endregion

        //-------------------------------------------------------------------------------------------------
        // Event response
        //-------------------------------------------------------------------------------------------------
        #region Event response

        public void AddEvent(Variables.SimEvent simEvent) {
        }

        public void RemoveEvent(Variables.SimEvent simEvent) {
        }
		
		public void EnableEvent(Variables.SimEvent simEvent) {
		}

		public void DisableEvent(Variables.SimEvent simEvent) {
		}

		public void RequestData(Enum request, Enum definition, uint simId) {
        }

        public void CancelRequest(Enum request, Enum definition, uint simId) {
        }

        /// <summary>
        /// Does nothing when no simulator is connected.
        /// </summary>
        public void SetData(Enum definition, uint simId, object data) {
			simulator?.SetData(definition, simId, data);
        }

		/// <summary>
		/// Removes an object from the simulator but keeps it listed. Resetting simId makes it not
		/// Created, so AnimateSlow can inject it again, and the new variable set is bound to no
		/// simulator id. The final Update runs for every object, re-matching its model and clearing
		/// injectFailed.
		/// </summary>
		public void Unload(SimObject obj)
		{
			if (IsConnected && obj.IsRemote && obj.Created) {
				if (obj is Aircraft) {
					var aircraft = obj as Aircraft;
					main.Monitor("Removing aircraft '" + aircraft.flightPlan.callsign + "' - User '" + ((aircraft.owner == SimObject.Owner.Network) ? aircraft.nodeId.ToString() : "Me") + "' - ID '" + aircraft.simId + "' - Sub '" + obj.SubTitle + "'");
                } else {
					main.Monitor("Removing object - User '" + ((obj.owner == SimObject.Owner.Network) ? obj.nodeId.ToString() : "Me") + "' - ID '" + obj.simId + "' - Sub '" + obj.SubTitle + "'");
                }
                simulator.Remove(obj.simId);
                obj.simId = uint.MaxValue;
				CreateVariableSet(obj);
			}
			Update(obj, obj.modelTitle, obj.typeRole);
		}

		/// <summary>
		/// Takes an object off objectList and clears every field that points to it, drops its send
		/// rates, tells nodes it is gone if broadcast, and releases its variable set. It does not
		/// touch the simulator, which is why Remove calls Unload first; a second call returns at
		/// once.
		/// </summary>
		private void Delist(SimObject obj)
		{
			if (objectList.Contains(obj)) {
				if (obj is Aircraft) {
					var aircraft = obj as Aircraft;
					main.Monitor("Delisting aircraft '" + aircraft.flightPlan.callsign + "' - User '" + ((obj.owner == SimObject.Owner.Network) ? obj.nodeId.ToString() : "Me") + "' - Model '" + obj.modelTitle + "'");
                } else {
					main.Monitor("Delisting object - User '" + ((obj.owner == SimObject.Owner.Network) ? obj.nodeId.ToString() : "Me") + "' - Model '" + obj.modelTitle + "'");
                }
                objectList.Remove(obj);
				if (obj is Aircraft) {
					if (obj == weatherAircraft) {
                        SetWeatherAircraft(null);
					}
					if (obj == shadowAircraft) {
						// Unshadow also delists the shadowed aircraft, but that call returns at
						// once because the aircraft is already off objectList.
						Unshadow();
					}
				}
				if (obj == injecting) {
					injecting = null;
				}
				if (obj == userAircraft) {
					userAircraft = null;
				}
				if (obj == trackObject) {
					trackObject = null;
				}
				if (obj == bearingObject) {
					bearingObject = null;
				}

				RemoveSendRates(obj);

				if (IsBroadcast(obj) && main.network.localNode.IsOpen) {
					main.network.SendRemoved(obj.netId);
				}
				obj.variableSet?.Release();
			}
		}

		/// <summary>
		/// Unload first so the simulator copy goes, then Delist; the reverse order would leave a
		/// simulator object with no listed owner.
		/// </summary>
		private void Remove(SimObject obj) {
			Unload(obj); // Always try to unload
			Delist(obj);
		}

		/// <summary>
		/// Queues every object of the node and removes them after the loop, so objectList is not
		/// changed during the foreach.
		/// </summary>
		public void Remove(Network.NodeId nodeId)	{
			foreach (SimObject o in objectList) {
				if (o.nodeId == nodeId) {
					removeList.Add(o);
				}
			}
            ProcessRemoveList();
        }

        public void Remove(Network.NodeId nodeId, uint netId)	{
			foreach (SimObject o in objectList) {
				if (o.nodeId == nodeId && o.netId == netId) {
					removeList.Add(o);
				}
			}
            ProcessRemoveList();
        }

        /// <summary>
        /// Unloads every object of a node from the simulator while keeping them listed; Unload does
        /// not change objectList, so the loop is direct.
        /// </summary>
        public void Unload(Network.NodeId nodeId)	{
			foreach (SimObject o in objectList) {
				if (o.nodeId == nodeId) {
					Unload(o);
				}
			}
        }

        /// <summary>
        /// Removes every Network and Recorder object, leaving the user's and simulator's own
        /// objects.
        /// </summary>
        public void RemoveAllRemote() {
			foreach (SimObject o in objectList) {
				if (o.IsRemote) {
					removeList.Add(o);
				}
			}
            ProcessRemoveList();
        }

        /// <summary>
        /// Defers RemoveAll to the next DoWork pass.
        /// </summary>
        public void RequestRemoveAll() {
            removeAllRequest = true;
        }

        public void RemoveAll() {
			foreach (SimObject o in objectList) {
				removeList.Add(o);
			}
            ProcessRemoveList();
        }
        
        /// <summary>
        /// Keeps only the first request until DoWork consumes it; later models are dropped.
        /// </summary>
        public void RequestUnloadModel(string model) {
            if(unloadModelRequest == null) {
                unloadModelRequest = model;
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on the unsubstituted model title.
        /// </summary>
        public void Unload(string model) {
			foreach (SimObject o in objectList) {
				if (o.modelTitle.Equals(model, StringComparison.Ordinal)) {
					Unload(o);
				}
			}
		}
        
		/// <summary>
		/// Remove never adds to removeList, so the list can be enumerated here; clearing afterwards
		/// prepares it for the next batch.
		/// </summary>
		private void ProcessRemoveList() {
			foreach (SimObject obj in removeList)
			{
				Remove(obj);
			}
			removeList.Clear();
		}

		/// <summary>
		/// Zeroing netTime makes NetValid false, so the next network sample is accepted whatever
		/// its time and Update(obj, time) starts smoothing afresh.
		/// </summary>
		public void ResetTime(SimObject obj) {
			if (obj != null) {
				obj.netTime = 0;
				obj.smoothTime = 0;
				obj.localTime = 0;
			}
        }

        public void ResetTime(Network.NodeId nodeId, uint netId) {
            ResetTime(objectList.Find(o => o.nodeId == nodeId && o.netId == netId));
        }

        /// <summary>
        /// Substitution picks subModel and subType from the model and type role; clearing
        /// injectFailed lets a changed model get a fresh injection attempt.
        /// </summary>
        public void Update(SimObject obj, string model, int typeRole) {
			obj.modelTitle = model;
			obj.typeRole = typeRole;
            main.substitution?.Match(obj.modelTitle, obj.typeRole, out obj.subModel, out obj.subType);
			obj.injectFailed = false;
		}

		/// <summary>
		/// Sets simTime to now, so SimValid is true and Position may return simPosition before the
		/// simulator reports back.
		/// </summary>
		public void Update(SimObject obj, ref ObjectPosition position) {
			obj.simTime = main.Time;
			SetData(Definition.ObjectPosition, obj.simId, position);
        }

        public void Update(SimObject obj, ref ObjectVelocity velocity) {
			SetData(Definition.ObjectVelocity, obj.simId, velocity);
        }

        /// <summary>
        /// Only sent for created objects while connected; otherwise the position is dropped.
        /// </summary>
        public void Update(SimObject obj, Pos position) {
			if (IsConnected && obj.Created) {
				var objectPosition = new ObjectPosition(position);
				Update(obj, ref objectPosition);
			}
        }

		/// <summary>
		/// Velocity and acceleration are turned into body axes using the position's angles before
		/// sending; angular velocity is sent as is.
		/// </summary>
		public void Update(SimObject obj, Pos position, Vel velocity) {
			if (IsConnected && obj.Created) {
                Update(obj, position);
                var objectVelocity = new ObjectVelocity(velocity.velocity.ToBodyAxes(position.angles), velocity.angularVelocity, velocity.acceleration.ToBodyAxes(position.angles));
				Update(obj, ref objectVelocity);
			}
		}

		/// <summary>
		/// First sample sets smoothTime to netTime. Later, smoothTime advances by local elapsed
		/// time and closes 2% of its gap: smoothTime 10 after 0.5 elapsed is 10.5, netTime 11
		/// leaves 0.5, and 0.5 × 0.02 gives 10.51.
		/// </summary>
		public void Update(SimObject obj, double time) {
			obj.netTime = time;
			if (obj.smoothTime == 0) {
				Update(obj, obj.netPosition, obj.netVelocity);
				obj.smoothTime = obj.netTime;
			} else {
				obj.smoothTime = obj.smoothTime + (main.Time - obj.localTime);
				double difference = obj.netTime - obj.smoothTime;
				obj.smoothTime = obj.smoothTime + (difference * AdjustRate);
			}
			obj.localTime = main.Time;
        }

        public void Update(SimObject obj, double time, ref ObjectPositionVelocity position) {
            // Once network data exists, only a newer sample replaces it; older or equal ones are
            // dropped.
            if (!obj.NetValid || time > obj.netTime) {
				obj.netPosition = new Pos(ref position);
				obj.lastAngles = obj.netPosition.angles.Clone();
				obj.netVelocity = new Vel(ref position);
				Update(obj, time);
            }
        }

        /// <summary>
        /// Finds or creates a network object by node and netId. A new object gets its expiry, model
        /// match, first position and variable set before it is listed.
        /// </summary>
        public SimObject Update(Network.NodeId nodeId, uint netId, string model, int typeRole, double time, ref ObjectPositionVelocity position) {
            SimObject obj = objectList.Find(o => o.nodeId == nodeId && o.netId == netId);
            if (obj == null) {
				obj = new SimObject(nodeId, netId);
				obj.expiry = main.Time + ExpireTime;

				Update(obj, model, typeRole);
				Update(obj, time, ref position);

				CreateVariableSet(obj);
				
				objectList.Add(obj);
				main.Monitor("Listing object - User '" + ((obj.owner == SimObject.Owner.Network) ? obj.nodeId.ToString() : "Me") + "' - Model '" + obj.modelTitle + "'");

				return obj;
			} else {
				obj.expiry = main.Time + ExpireTime;
				// A model change unloads the object so AnimateSlow injects the new model, and that
				// message's position is not applied; while the object's injection is still pending
				// nothing changes, so the answered creation still matches the object.
				if (!model.Equals(obj.modelTitle)) {
					if (injecting != obj) {
						obj.modelTitle = model;
						Unload(obj);
					}
				} else {
					Update(obj, time, ref position);
				}
			}
			return obj;
        }

        public void SetPaused(Network.NodeId nodeId, uint netId, bool paused) {
            // Pause state only stops AnimateFast from extrapolating the object.
            SimObject obj = objectList.Find(o => o.nodeId == nodeId && o.netId == netId && o != null);
            if (obj != null) {
				obj.paused = paused;
            }
        }

		/// <summary>
		/// Extends expiry by ExpireTime without new data, so an idle object is not removed.
		/// </summary>
		public void KeepAlive(Network.NodeId nodeId, uint netId) {
			SimObject obj = objectList.Find(o => o.nodeId == nodeId && o.netId == netId && o != null);
			if (obj != null) {
				obj.expiry = main.Time + ExpireTime;
			}
		}

		/// <summary>
		/// Redirects updates to the user aircraft when obj is the shadowed aircraft, or when the
		/// user aircraft is network controlled and obj is the controlling node's user aircraft;
		/// otherwise returns obj itself.
		/// </summary>
		private SimObject GetTarget(SimObject obj) {
			if (userAircraft != null) {
				if (obj == shadowAircraft || (userAircraft.netControlled && obj.nodeId == main.network.controllingNode && obj is Aircraft && (obj as Aircraft).user)) {
					return userAircraft;
				}
			}
			return obj;
        }
		
		/// <summary>
		/// Case-insensitive prefix test on the model title; null or short titles give false.
		/// </summary>
		public static bool IsTacpack(string model) {
			if (model != null) {
				if (model.Length >= 4 && model.Substring(0, 4).Equals("VRS_", StringComparison.OrdinalIgnoreCase)) {
				    return true;
                }
				if (model.Length >= 5 && model.Substring(0, 5).Equals("VACMI", StringComparison.OrdinalIgnoreCase)) {
				    return true;
                }
			}
			return false;
		}

		/// <summary>
		/// Never true for Network-owned objects, nor at 150000 or more after geo.y is multiplied by
		/// FeetPerMetre; an object without a position counts as height 0. Any one of the object
		/// flag, the broadcast list, AutoBroadcast or the Tacpack setting then makes it broadcast.
		/// </summary>
		public bool IsBroadcast(SimObject obj)
        {
			double height = (obj.Position != null) ? obj.Position.geo.y * FeetPerMetre : 0;
			return (
				obj.owner != SimObject.Owner.Network && 
				height < 150000 && (
					obj.broadcast || 
					main.lists.IsBroadcast(obj.SubTitle) || 
					JoinFS.Properties.Settings.Default.AutoBroadcast || 
					(JoinFS.Properties.Settings.Default.BroadcastTacpack && IsTacpack(obj.SubTitle))
				)
			);
        }

		/// <summary>
		/// Scales by 16384: 0.5 gives 8192 and 1.0 gives 16384. Inputs need to stay within about -2
		/// to 2, since 2 × 16384 = 32768 is already outside the short range.
		/// </summary>
		private static short ToShort(float value) {
			return (short)(value * 16384d);
        }

		/// <summary>
		/// Multiplies by 1/16384, the inverse of ToShort: 8192 gives 0.5.
		/// </summary>
		private static float ToFloat(short value) {
			return value * 6.1035156E-05f;
        }

		/// <summary>
		/// Skipped for the user aircraft unless network controlled. position is a struct passed by
		/// value, so the altitude changes below stay local to this call.
		/// </summary>
		public void UpdateAircraft(Aircraft aircraft, double time, AircraftPosition position)
		{
			if (aircraft != userAircraft || aircraft.netControlled) {
				if (!aircraft.NetValid || time > aircraft.netTime) {
					// Near the ground the altitude is shifted by the difference between the
					// simulator's and the sender's ground level, fading with height: ground 100
					// against simulator ground 103 at height 25 gives factor 0.5, so altitude
					// rises by 1.5.
					if (JoinFS.Properties.Settings.Default.ElevationCorrection && aircraft.SimValid) {
						double height = position.altitude - position.groundAltitude;
						if (height < 50) {
							double factor = 1 - height * AdjustRate;
							double ground = position.groundAltitude;
							double simGround = aircraft.simPosition.groundAltitude;
							position.altitude = position.altitude + (simGround - ground) * factor;
						}
					}
					// Adjustments are stored in hundredths: a stored 150 raises altitude by 1.5.
					position.altitude = position.altitude + GetHeightAdjustment(aircraft.subModel) * 0.01f;
                    // lastAngles keeps the angles of the previous sample before netPosition is
                    // overwritten.
                    aircraft.lastAngles = aircraft.netPosition.angles.Clone();
					aircraft.netPosition = new Pos(ref position);
					aircraft.netVelocity = new Vel(ref position);
					Update(aircraft, time);
				}

                if (IsConnected && aircraft.Created) { 
                    // Control surfaces are sent negated as the bits of a short: rudder 0.5 becomes
                    // -8192, which as a uint is 4294959104.
                    TransmitEvent(aircraft.simId, Event.RudderSet, (uint)(-ToShort(position.rudder)));
                    TransmitEvent(aircraft.simId, Event.ElevatorSet, (uint)(-ToShort(position.elevator)));
                    TransmitEvent(aircraft.simId, Event.AileronSet, (uint)(-ToShort(position.aileron)));
                }
            }
        }
		#endregion

		//-------------------------------------------------------------------------------------------------
		// Network aircraft
		//-------------------------------------------------------------------------------------------------
		#region Network aircraft

		public Aircraft UpdateAircraft(Network.NodeId nodeId, uint netId, bool user, bool plane, string callsign, string unused, string model, int typeRole, double time, ref AircraftPosition position)
		{
			Aircraft aircraft = objectList.Find(o => o.nodeId == nodeId && o.netId == netId) as Aircraft;
			
			// New aircraft are created as Plane or Helicopter from the plane flag and listed
			// before any position is applied.
			if (aircraft == null) {
				if (plane) {
					aircraft = new Plane(nodeId, netId);
				} else {
					aircraft = new Helicopter(nodeId, netId);
				}
				aircraft.user = user;
				aircraft.flightPlan.callsign = callsign;
				Update(aircraft, model, typeRole);
				CreateVariableSet(aircraft);
				
				objectList.Add(aircraft);
				
				main.Monitor("Listing aircraft '" + aircraft.flightPlan.callsign + "' from '" + ((aircraft.owner == SimObject.Owner.Network) ? aircraft.nodeId.ToString() : "Me") + "' - Model '" + aircraft.modelTitle + "'");
			}

			// IsBroadcast is false for Network-owned objects, so this relay only fires for
			// Recorder-owned aircraft.
			if (aircraft.IsRemote && IsBroadcast(aircraft)) {
				main.network.WriteAircraftPosition(aircraft.netId, time, aircraft, ref position);
                main.network.localNode.SendAll();
			}

			// A type mismatch removes the aircraft and returns null; the next message from the
			// node lists it again with the right type.
			if (aircraft is Plane && !plane || aircraft is Helicopter & plane) {
				Remove(aircraft);
				return null;
			}

			aircraft.expiry = main.Time + ExpireTime;
			// Same model-change rule as Update for objects; the user flag is refreshed only when
			// the unload happens.
			if (!model.Equals(aircraft.modelTitle)) {
				if (injecting != aircraft) {
					aircraft.modelTitle = model;
					Unload(aircraft);
					aircraft.user = user;
				}
			} else {
				if (!callsign.Equals(aircraft.flightPlan.callsign)) {
                    CallsignChanged(aircraft);
				}
				aircraft.flightPlan.callsign = callsign;
                // Positions go to GetTarget's result, which can be the user aircraft while
                // shadowing or under network control.
                UpdateAircraft(GetTarget(aircraft) as Aircraft, time, position);
			}

			return aircraft;
		}

		public Aircraft UpdateAircraft(Network.NodeId nodeId, uint netId, uint eventId, uint data, bool transmit) {
			Aircraft aircraft = objectList.Find(o => o.nodeId == nodeId && o.netId == netId && o is Aircraft) as Aircraft;
			if (aircraft != null) {
				var target = GetTarget(aircraft) as Aircraft;
				// Events reach the simulator only for a created, network-controlled target, and
				// only when transmit is set; the relay below does not depend on it.
				if (IsConnected && target.Created && target.netControlled) {
					if (transmit) {
						TransmitEvent(target.simId, (Event)eventId, data);
					}
				}
				if (aircraft.IsRemote && IsBroadcast(aircraft)) {
					main.network.WriteEvent(aircraft.netId, eventId, data);
					main.network.localNode.SendAll();
				}
            }
			return aircraft;
		}

		public Aircraft UpdateAircraft(Network.NodeId nodeId, uint netId, Dictionary<uint, int> values) {
			Aircraft aircraft = objectList.Find(o => o.nodeId == nodeId && o.netId == netId && o is Aircraft) as Aircraft;
			if (aircraft != null) {
				var target = GetTarget(aircraft) as Aircraft;
				// Integer values are stored whatever the connection state, while the float and
				// string versions below require a connected, created target.
				target.variableSet?.SetIntValues(values);
				if (aircraft.IsRemote && IsBroadcast(aircraft)) {
					main.network.SendIntValues(default(Network.NodeId), aircraft.netId, values, aircraft.nodeId);
				}
            }
			return aircraft;
		}

		public Aircraft UpdateAircraft(Network.NodeId nodeId, uint netId, Dictionary<uint, float> values) {
			Aircraft aircraft = objectList.Find(o => o.nodeId == nodeId && o.netId == netId && o is Aircraft) as Aircraft;
			if (aircraft != null) {
				var target = GetTarget(aircraft) as Aircraft;
				if (IsConnected && target.Created) {
					target.variableSet?.SetFloatValues(values);
				}
				if (aircraft.IsRemote && IsBroadcast(aircraft)) {
					main.network.SendFloatValues(default(Network.NodeId), aircraft.netId, values, aircraft.nodeId);
				}
            }
			return aircraft;
		}

		public Aircraft UpdateAircraft(Network.NodeId nodeId, uint netId, Dictionary<uint, string> values) {
			Aircraft aircraft = objectList.Find(o => o.nodeId == nodeId && o.netId == netId && o is Aircraft) as Aircraft;
			if (aircraft != null) {
				var target = GetTarget(aircraft) as Aircraft;
				if (IsConnected && target.Created) {
					target.variableSet?.SetStringValues(values);
				}
				if (aircraft.IsRemote && IsBroadcast(aircraft)) {
					main.network.SendStringValues(default(Network.NodeId), aircraft.netId, values, aircraft.nodeId);
				}
            }
			return aircraft;
		}

        /// <summary>
        /// Handles a position the simulator reports for one of its aircraft: stores it as
        /// simPosition and, for the user's aircraft or any broadcast aircraft, forwards it to the
        /// network and recorder.
        /// </summary>
        private void ProcessAircraftPosition(uint simId, double simTime, ref AircraftPosition position) {
            Aircraft aircraft = objectList.Find(o => o.simId == simId && o is Aircraft) as Aircraft;
            if (aircraft != null) {
				aircraft.simPosition = new Pos(ref position);
				aircraft.simTime = simTime;
				if (aircraft.owner == SimObject.Owner.Me || (main.network.localNode.IsOpen && IsBroadcast(aircraft))) {
				    // While not network controlled, the simulator's velocity becomes netVelocity,
				    // so shadowing or follow code reads the latest local motion.
				    if (!aircraft.netControlled) {
						aircraft.netVelocity = new Vel(ref position);
						aircraft.localTime = simTime;
					}
					if (main.network.localNode.IsOpen) {
						try {
							// While shadowing, the user aircraft's position goes only to the
							// shadowed aircraft's node under netId uint.MaxValue, and not at all
							// once the user aircraft is network controlled.
							if (aircraft.owner == SimObject.Owner.Me && shadowAircraft != null) {
								if (!aircraft.netControlled) {
									main.network.WriteAircraftPosition(uint.MaxValue, aircraft.simTime, aircraft, ref position);
									main.network.localNode.Send(shadowAircraft.nodeId);
								}
							} else if (IsBroadcast(aircraft) && !aircraft.IsRemote) {
								main.network.WriteAircraftPosition(aircraft.netId, aircraft.simTime, aircraft, ref position);
								// One write, sent per node by its throttle: a node without a
								// simulator gets mask 31, so only one write in 32, when the low
								// five bits of sendCounter are zero.
								Network.NodeId[] nodes = main.network.localNode.GetNodeList();
								for (int index = 0; index < nodes.Length; index++) {
									Network.NodeId node = nodes[index];
									SimObject nodeAircraft = objectList.Find(o => o.nodeId == node && o is Aircraft && (o as Aircraft).user);
									int mask = GetSendRateMask(aircraft, nodeAircraft);
									if (!main.network.HasSimulator(node)) {
										mask = 31;
									}
									if ((aircraft.sendCounter & mask) == 0) {
										main.network.localNode.Send(node);
									}
								}
							}
							// Counts every write attempt, sent or not, so each mask thins a
							// regular sequence.
							aircraft.sendCounter++;
						} catch (Exception e) {
							main.Monitor("ERROR: Failed to write position/velocity message: " + e.Message);
						}
					}
				}
				// Only local aircraft are recorded from simulator reports.
				if (main.recorder.isRecording && aircraft.record && !aircraft.IsRemote) {
					main.recorder.Append(aircraft.recorderObj, main.Time, ref position);
				}
			}
		}

        /// <summary>
        /// Keeps only the first request until DoWork handles it.
        /// </summary>
        public void RequestFollow(Aircraft aircraft) {
            if (followRequest == null) {
                followRequest = aircraft;
            }
        }

        /// <summary>
        /// Places the user aircraft FollowDistance behind the target along its heading, using the
        /// same 1e-7 step scaling as Pos.Extrapolate; at heading 0 the sine is 0, so only latitude
        /// is reduced. The target's velocity is passed on unchanged.
        /// </summary>
        public void Follow(Aircraft aircraft) {
			Pos simPosition = aircraft?.Position;
			if (userAircraft != null && aircraft.owner != SimObject.Owner.Me && simPosition != null) {
				double dx = Vector.Distance(simPosition.geo.x, simPosition.geo.z, simPosition.geo.x + 0.0000001, simPosition.geo.z);
				double dz = Vector.Distance(simPosition.geo.x, simPosition.geo.z, simPosition.geo.x, simPosition.geo.z + 0.0000001);
				double distance = JoinFS.Properties.Settings.Default.FollowDistance;
				var geo = new Vector();
				geo.x = simPosition.geo.x - distance * Math.Sin(simPosition.angles.y) / dx * 0.0000001;
				geo.z = simPosition.geo.z - distance * Math.Cos(simPosition.angles.y) / dz * 0.0000001;
				geo.y = simPosition.geo.y;

				var position = new Pos();
				position.geo = geo;
				position.angles = simPosition.angles.Clone();

				Update(userAircraft, position, aircraft.netVelocity);
			}
		}

		/// <summary>
		/// Keeps only the first request until DoWork handles it.
		/// </summary>
		public void RequestShadow(Aircraft aircraft) {
			if (shadowRequest == null) {
				shadowRequest = aircraft;
			}
        }

        /// <summary>
        /// Returns true when the user aircraft starts copying another aircraft, which needs a user
        /// aircraft with a simulator position and a target that has a position and is not owned by
        /// Me.
        /// </summary>
        public bool Shadow(Aircraft aircraft) {
            if (aircraft.owner != SimObject.Owner.Me) {
                Pos position = aircraft?.Position;
                if (userAircraft != null && userAircraft.SimValid && position != null) {
                    savedBroadcast = userAircraft.broadcast;
					// Broadcasting is turned off and network control on, so the user aircraft
					// stops sending its own position and is driven like a remote object.
					userAircraft.broadcast = false;
                    userAircraft.netControlled = true;
					ResetTime(userAircraft);

                    // Save our position and velocity before overwriting them
                    Pos userPosition = userAircraft.simPosition;
					Vel userVelocity = userAircraft.netVelocity;

                    savedPosition = userPosition.Clone();
					savedVelocity = new Vel(userVelocity.velocity.ToBodyAxes(userPosition.angles), userVelocity.angularVelocity.Clone(), userVelocity.acceleration.ToBodyAxes(userPosition.angles));

					Update(userAircraft, position, aircraft.netVelocity);

					// The user aircraft takes over the target's clocks and position, so
					// AnimateFast extrapolates it on the target's timeline from the first pass.
					userAircraft.smoothTime = aircraft.smoothTime;
					userAircraft.netTime = aircraft.netTime;
					userAircraft.localTime = aircraft.localTime;
					userAircraft.netPosition = aircraft.Position.Clone();

                    shadowAircraft = aircraft;
					// The target is removed from the simulator so only the user aircraft shows its
					// position; nodes are told it is gone if it was broadcast.
					Unload(aircraft);
					if (IsBroadcast(aircraft) && main.network.localNode.IsOpen) {
						main.network.SendRemoved(aircraft.netId);
					}

                    // Holds the user aircraft's variable sending for 6 time units after the
                    // switch.
                    userAircraft.variableHoldTime = main.Time + 6;

                    return true;
				}
			}
			return false;
		}

		public void RequestUnshadow() {
            unshadowRequest = true;
		}

		/// <summary>
		/// Restores the saved position, velocity and broadcast flag and hands the user aircraft
		/// back to the simulator, then delists the shadowed aircraft.
		/// </summary>
		public void Unshadow() {
			if (shadowAircraft != null) {
				if (userAircraft != null) {
					ResetTime(userAircraft);
					Update(userAircraft, savedPosition, savedVelocity);
					userAircraft.broadcast = savedBroadcast;
					userAircraft.netControlled = false;
				}

				// shadowAircraft is cleared before Delist, so Delist's own shadow check does not
				// call Unshadow again.
				Aircraft aircraft = shadowAircraft;
				shadowAircraft = null;
                Delist(aircraft);
            }
        }

        /// <summary>
        /// Flags are stored only on the node's user aircraft.
        /// </summary>
        public void SetFlags(Network.NodeId nodeId, byte flags) {
            Aircraft aircraft = objectList.Find(o => o.nodeId == nodeId && o is Aircraft && (o as Aircraft).user) as Aircraft;
            if (aircraft != null) {
                aircraft.flags = flags;
            }
        }

		public void TransmitEvent(uint simId, Variables.SimEvent simEvent, uint data) {
		}

		/// <summary>
		/// Does nothing when no simulator is connected.
		/// </summary>
		public void TransmitEvent(uint simId, Event simEvent, uint data) {
			simulator?.TransmitEvent(simId, simEvent, data);
		}

        /// <summary>
        /// Sends the event to the simulator copy of the node's user aircraft.
        /// </summary>
        public void TransmitEvent(Network.NodeId nodeId, uint eventId, uint data) {
            Aircraft aircraft = objectList.Find(o => o.nodeId == nodeId && o is Aircraft && (o as Aircraft).user) as Aircraft;
            if (aircraft != null) {
                TransmitEvent(aircraft.simId, (Event)eventId, data);
            }
		}

        /// <summary>
        /// Choosing an aircraft queues its last METAR for the simulator; null only clears the
        /// choice.
        /// </summary>
        public void SetWeatherAircraft(Aircraft aircraft) {
            weatherAircraft = aircraft;
			if (weatherAircraft != null) {
				RequestMetar(weatherAircraft.metar);
			}
		}

		public void RequestMetar(string metar) {
			if (pendingMetar == null) {
				pendingMetar = metar;
			}
		}

        /// <summary>
        /// Every aircraft of the node stores the METAR, but only the chosen weather aircraft sends
        /// it to the simulator.
        /// </summary>
        public void RequestMetar(Network.NodeId nodeId, string metar) {
			foreach (SimObject obj in objectList.FindAll(o => o.nodeId == nodeId && o is Aircraft)) {
                if (obj == weatherAircraft) {
                    RequestMetar(metar);
				}
				(obj as Aircraft).SetMetar(metar);
            }
        }
        #endregion

		/// <summary>
		/// Starts at most one injection at a time: the first remote object that is not created, has
		/// not failed, has network data, is not shadowed and is within range under the same
		/// distance scale DoWork uses. It is placed at its network position.
		/// </summary>
		private void AnimateSlow() {
			if (IsConnected && injecting == null) {
				injecting = objectList.Find(o => o.IsRemote && !o.Created && !o.injectFailed && o.NetValid && o != shadowAircraft && o.distance * 0.00053995680346 <= main.range);
				if (injecting != null) {
					simulator.Create(injecting.SubTitle, new ObjectPlacement(injecting.netPosition));
				}
			}
		}

		/// <summary>
		/// Extrapolates each created, network-controlled, unpaused object from its last sample:
		/// with smoothTime 100, localTime 50, main.Time 50.2 and netTime 100.1, the period is 100 +
		/// 0.2 - 100.1 = 0.1.
		/// </summary>
		private void AnimateFast() {
			foreach (SimObject obj in objectList) {
				if (obj.Created && obj.netControlled && obj.NetValid && !obj.paused) {
					double period = obj.smoothTime + (main.Time - obj.localTime) - obj.netTime;
					Update(obj, obj.netPosition.Extrapolate(obj.netVelocity, period), obj.netVelocity.Extrapolate(period));
				}
			}
		}

		private void AnimateDoors() {
		}

		/// <summary>
		/// True while a simulator connection object exists; every simulator call depends on it.
		/// </summary>
		public bool IsConnected {
			get { return simulator != null; }
		}

		/// <summary>
		/// True when disconnected and attempts remain.
		/// </summary>
		public bool CanConnect {
			get { return !IsConnected && connectAttempts < MaxConnectAttempts; }
		}

		/// <summary>
		/// Resets the attempt count so DoWork retries up to MaxConnectAttempts times.
		/// </summary>
		public void Connect() {
			connectAttempts = 0;
			connectTimer.Reset();
		}

		/// <summary>
		/// Removes all local objects, keeps remote ones listed but marked not created so they are
		/// injected again after reconnecting, then closes the connection. Setting attempts to the
		/// limit stops automatic reconnection until Connect is called.
		/// </summary>
		public void Close() {
			SetWeatherAircraft(null);
			Unshadow();
			foreach (SimObject obj in objectList) {
				if (!obj.IsRemote) {
					removeList.Add(obj);
				} else {
					obj.simId = uint.MaxValue;
				}
			}
			ProcessRemoveList();
			injecting = null;
			userAircraft = null;
			simulator?.Close();
			simulator = null;
			simulatorName = "";
			connectAttempts = MaxConnectAttempts;
			connectTimer.Reset();
			main.SimulatorDisconnected();
			main.Monitor("Disconnected from simulator");
		}

		/// <summary>
		/// One attempt per call; on failure simulator stays null and DoWork tries again on a later
		/// timer period.
		/// </summary>
		public void TryConnect() {
			if (IsConnected) {
				return;
			}
			simulator = Simulator.Open(main.storageFolder);
			if (simulator == null) {
				main.Monitor("Unable to connect to simulator");
			}
		}

		/// <summary>
		/// Returns 0, meaning every write is sent, when there is no entry for the pair, including
		/// when node is null.
		/// </summary>
		private int GetSendRateMask(SimObject obj, SimObject node) {
			SendRate sendRate = sendRateList.Find(i => i.obj == obj && i.node == node);
			if (sendRate != null) {
				return sendRate.mask;
			}
			return 0;
		}

		private void RemoveSendRates(SimObject obj) {
			// FindAll returns a separate list, so entries can be removed from sendRateList while
			// looping.
			foreach (SendRate sendRate in sendRateList.FindAll(i => i.obj == obj || i.node == obj)) {
				sendRateList.Remove(sendRate);
			}
		}

		//-------------------------------------------------------------------------------------------------
		// Simulator messages
		//-------------------------------------------------------------------------------------------------
		#region Simulator messages

		private void ProcessObject(uint simId, bool user, bool plane, string callsign, string model, string aircraftType) {
			// Spaces and tabs are trimmed from both ends before comparing or storing the callsign.
			callsign = callsign.TrimStart(' ', '\t').TrimEnd(' ', '\t');
			SimObject obj = objectList.Find(o => o.simId == simId);
			if (obj == null) {
				// New objects become Plane or Helicopter, get model substitution, expiry and a
				// variable set, and the user's own aircraft takes userFlightPlan.
				obj = plane ? new Plane(simId, callsign, aircraftType, model, user) : new Helicopter(simId, callsign, aircraftType, model, user);
				main.substitution?.MatchTitle(model, out obj.subModel, out obj.subType);
				if (main.substitution != null) {
					obj.typeRole = main.substitution.GetTypeRole(obj.modelTitle);
				}
				obj.expiry = main.Time + ExpireTime;
				CreateVariableSet(obj);
				objectList.Add(obj);
				Aircraft aircraft = obj as Aircraft;
				if (aircraft != null) {
					if (aircraft.owner == SimObject.Owner.Me) {
						userAircraft = aircraft;
						userAircraft.flightPlan = userFlightPlan;
					}
					// The displayed callsign may be substituted per model, while originalCallsign
					// keeps what the simulator reported.
					aircraft.flightPlan.callsign = main.substitution != null ? main.substitution.GetCallsign(aircraft.modelTitle, aircraft.originalCallsign) : aircraft.originalCallsign;
					main.Monitor("Listing aircraft '" + aircraft.flightPlan.callsign + "' User 'Me' - ID '" + obj.simId + "' - Model '" + obj.modelTitle + "'");
					return;
				}
				main.Monitor("Listing object 'Me' - ID '" + obj.simId + "' - Model '" + obj.modelTitle + "'");
				return;
			}
			// A type mismatch removes the object; it is listed again on the next report.
			if (obj is Plane && !plane || obj is Helicopter & plane) {
				Remove(obj);
				return;
			}
			obj.expiry = main.Time + ExpireTime;
			// A changed model is re-matched for substitution.
			if (!obj.modelTitle.Equals(model)) {
				obj.modelTitle = model;
				main.substitution?.MatchTitle(model, out obj.subModel, out obj.subType);
			}
			if (obj is Aircraft) {
				Aircraft aircraft = obj as Aircraft;
				if (!aircraft.originalCallsign.Equals(callsign)) {
					aircraft.originalCallsign = callsign;
					aircraft.flightPlan.callsign = main.substitution != null ? main.substitution.GetCallsign(aircraft.modelTitle, aircraft.originalCallsign) : aircraft.originalCallsign;
				}
				aircraft.flightPlan.aircraftType = aircraftType;
				aircraft.user = user;
			}
		}

		/// <summary>
		/// Records the connection and version, then loads height adjustments, notifies main and
		/// loads variable sets, the same sequence OnRecvOpen runs.
		/// </summary>
		private void OnXPlaneConnected(short version) {
			main.Monitor("Connected to simulator");
			main.Monitor("X-Plane " + version);
			simulatorName = "X-Plane";
			simulatorVersion = version.ToString();
			main.LoadHeightAdjustments();
			main.SimulatorConnected();
			main.statusTimer.Reset();
			LoadVariables();
		}

		/// <summary>
		/// Remote objects are only unloaded and stay listed, so AnimateSlow can inject them again;
		/// local ones are removed entirely.
		/// </summary>
		private void ProcessObjectRemoved(uint simId) {
			SimObject obj = objectList.Find(o => o.simId == simId);
			if (obj != null) {
				if (obj.IsRemote) {
					Unload(obj);
					return;
				}
				Remove(obj);
			}
		}

		/// <summary>
		/// Reports for object 0 are ignored. Known requests are dispatched by ID, and IDs from
		/// Variables.Request.First upward are also passed to the aircraft's variable set.
		/// </summary>
		public void OnRecvSimObjectData(uint objectId, uint requestId, object content) {
			if (objectId > 0) {
				Request request = (Request)requestId;
				switch (request) {
					case Request.GetInfo: {
						SimObject obj = objectList.Find(o => o.simId == objectId);
						if (obj == null) {
							// No new object is listed while an injection is pending, so an object
							// reported in that window is not taken as local; OnRecvRequestComplete
							// binds the new simId to the injected object instead.
							if (injecting == null) {
								ObjectInfo info = (ObjectInfo)content;
								string callsign = info.callsign.TrimStart(' ', '\t').TrimEnd(' ', '\t');
								string atcModel = info.atcModel;
								// Strips fixed prefixes and suffixes from the reported ATC model
								// before it is used as the aircraft type.
								atcModel = atcModel.Replace("TTATCCOM.AC_MODEL ", "");
								atcModel = atcModel.Replace("TTATCCOM.AC_MODEL_", "");
								atcModel = atcModel.Replace("TT:ATCCOM.AC_MODEL ", "");
								atcModel = atcModel.Replace("TT:ATCCOM.AC_MODEL_", "");
								atcModel = atcModel.Replace("$$:", "");
								atcModel = atcModel.Replace(".0.text", "");
								string title = info.title;
								title = title.Replace("â€“", "–");
								// The reported category chooses the class; unknown categories get
								// a plain SimObject.
								switch (info.category) {
									case "Boat":
										obj = new Boat(objectId, callsign, atcModel, title, info.isUser != 0);
										break;
									case "GroundVehicle":
										obj = new GroundVehicle(objectId, callsign, atcModel, title, info.isUser != 0);
										break;
									case "Airplane":
										obj = new Plane(objectId, callsign, atcModel, title, info.isUser != 0);
										break;
									case "Helicopter":
										obj = new Helicopter(objectId, callsign, atcModel, title, info.isUser != 0);
										break;
									default:
										obj = new SimObject(objectId, title);
										break;
								}
								if (main.substitution != null) {
									obj.typeRole = main.substitution.GetTypeRole(obj.modelTitle);
								}
								main.substitution?.MatchTitle(obj.modelTitle, out obj.subModel, out obj.subType);
								obj.expiry = main.Time + ExpireTime;
								CreateVariableSet(obj);
								objectList.Add(obj);
								// The user's own aircraft shares userFlightPlan and takes its
								// aircraft type from the cleaned ATC model.
								if (obj.owner == SimObject.Owner.Me && obj is Aircraft) {
									userAircraft = obj as Aircraft;
									userAircraft.flightPlan = userFlightPlan;
									userFlightPlan.aircraftType = atcModel;
								}
								if (obj is Aircraft) {
									Aircraft aircraft = obj as Aircraft;
									aircraft.flightPlan.callsign = main.substitution != null ? main.substitution.GetCallsign(aircraft.modelTitle, callsign) : callsign;
									main.Monitor("Listing aircraft '" + aircraft.flightPlan.callsign + "' User 'Me' - ID '" + obj.simId + "' - Model '" + obj.modelTitle + "'");
								} else {
									main.Monitor("Listing object 'Me' - ID '" + obj.simId + "' - Model '" + obj.modelTitle + "'");
								}
							}
						} else if (!obj.IsRemote) {
							obj.expiry = main.Time + ExpireTime;
						}
						break;
					}
					// Same forwarding as ProcessAircraftPosition, without the shadowing branch.
					case Request.ObjectPositionVelocity: {
						SimObject obj = objectList.Find(o => o.simId == objectId);
						if (obj != null) {
							ObjectPositionVelocity position = (ObjectPositionVelocity)content;
							obj.simPosition = new Pos(ref position);
							obj.simTime = main.Time;
							if (obj.owner == SimObject.Owner.Me || (main.network.localNode.IsOpen && IsBroadcast(obj))) {
								if (!obj.netControlled) {
									obj.netVelocity = new Vel(ref position);
									obj.localTime = main.Time;
								}
								if (main.network.localNode.IsOpen) {
									try {
										if (IsBroadcast(obj)) {
											main.network.WriteObjectPosition(obj, ref position);
											Network.NodeId[] nodes = main.network.localNode.GetNodeList();
											for (int index = 0; index < nodes.Length; index++) {
												Network.NodeId node = nodes[index];
												SimObject nodeAircraft = objectList.Find(o => o.nodeId == node && o is Aircraft && (o as Aircraft).user);
												int mask = GetSendRateMask(obj, nodeAircraft);
												if (!main.network.HasSimulator(node)) {
													mask = 31;
												}
												if ((obj.sendCounter & mask) == 0) {
													main.network.localNode.Send(node);
												}
											}
										}
										obj.sendCounter++;
									} catch (Exception e) {
										main.Monitor("ERROR - Failed to write position/velocity message: " + e.Message);
									}
								}
							}
							if (main.recorder.isRecording && obj.record && !obj.IsRemote) {
								main.recorder.Append(obj.recorderObj, main.Time, ref position);
							}
						}
						break;
					}
					case Request.AircraftPosition: {
						AircraftPosition position = (AircraftPosition)content;
						ProcessAircraftPosition(objectId, main.Time, ref position);
						break;
					}
					case Request.ObjectPosition: {
						SimObject obj = objectList.Find(o => o.simId == objectId);
						if (obj != null) {
							// The user's own position is ignored here unless shadowing.
							if (obj.owner != SimObject.Owner.Me || shadowAircraft != null) {
								ObjectPosition position = (ObjectPosition)content;
								obj.simPosition = new Pos(ref position);
								obj.simTime = main.Time;
							}
						}
						break;
					}
					default:
						// Unknown IDs are logged only below the variable request range, since
						// those above it are handled by the variable set.
						if (requestId < (uint)Variables.Request.First) {
							main.Monitor("ERROR - Unknown request ID '" + requestId + "'");
						}
						break;
				}
				if (requestId >= (uint)Variables.Request.First) {
					Aircraft aircraft = objectList.Find(o => o.simId == objectId) as Aircraft;
					if (aircraft != null) {
						aircraft.variableSet?.ReceiveValue((Variables.Request)requestId, content);
					}
				}
			}
		}

		/// <summary>
		/// Only request 18 is handled; the METAR is the text after the first space and is stored on
		/// every broadcast aircraft and sent to all nodes.
		/// </summary>
		public void OnRecvWeather(uint requestId, string text) {
			if (requestId == 18) {
				int space = text.IndexOf(' ');
				if (space != -1 && text.Length > 1) {
					string metar = text.Substring(space + 1);
					foreach (SimObject obj in objectList) {
						if (obj is Aircraft && IsBroadcast(obj)) {
							(obj as Aircraft).SetMetar(metar);
						}
					}
					if (main.network.localNode.IsOpen) {
						main.network.WriteWeather(metar);
						main.network.localNode.SendAll();
					}
				}
			}
		}

		/// <summary>
		/// Binds the simulator's new object ID to the pending injection, which makes it Created;
		/// its variable set is rebuilt for that ID and its callsign written.
		/// </summary>
		public void OnRecvRequestComplete(uint objectId, uint requestId) {
			if (injecting != null) {
				SimObject obj = injecting;
				injecting = null;
				obj.simId = objectId;
				main.Monitor("Injected " + ((obj is Aircraft) ? "aircraft '" + (obj as Aircraft).flightPlan.callsign + "'" : "object") + " - User '" + ((obj.owner == SimObject.Owner.Network) ? obj.nodeId.ToString() : "Recorder") + "' - ID '" + obj.simId + "' - Sub '" + obj.SubTitle + "'");
				CreateVariableSet(obj);
				if (obj is Aircraft) {
					CallsignChanged(obj as Aircraft);
				}
			}
		}

		public void OnRecvEventObjectAddRemove(uint eventId, uint data) {
			Event simEvent = (Event)eventId;
			// Delists without unloading, since the simulator has already removed the object.
			if (simEvent == Event.ObjectRemoved) {
				SimObject obj = objectList.Find(o => o.simId == data);
				if (obj != null) {
					Delist(obj);
				}
			}
		}

		public void OnRecvEventFrame(uint eventId) {
			if ((Event)eventId == Event.Frame) {
				// Counts frame events from the simulator.
				frameCount++;
			}
		}

		public void OnRecvEvent(uint eventId, uint data) {
			Event simEvent = (Event)eventId;
			// Pause data 1 pauses every object not owned by Network; any other value resumes them.
			if (simEvent == Event.Pause) {
				main.MonitorSimulator("Simulator Pause '" + data + "'");
				foreach (SimObject obj in objectList) {
					if (obj.owner != SimObject.Owner.Network) {
						obj.paused = data == 1;
					}
				}
			} else if (simEvent >= Event.Custom0 && simEvent <= Event.Custom10) {
				// Custom events belong to the first object owned by Me; they go only to the
				// shadowed node while shadowing, otherwise to all nodes if it broadcasts.
				Aircraft aircraft = objectList.Find(o => o.owner == SimObject.Owner.Me) as Aircraft;
				if (aircraft != null && main.network.localNode.IsOpen) {
					try {
						if (aircraft.owner == SimObject.Owner.Me && shadowAircraft != null) {
							main.network.WriteEvent(aircraft.netId, eventId, data);
							main.network.localNode.Send(shadowAircraft.nodeId);
						} else if (IsBroadcast(aircraft) && !aircraft.IsRemote) {
							main.network.WriteEvent(aircraft.netId, eventId, data);
							main.network.localNode.SendAll();
						}
					} catch (Exception e) {
						main.Monitor("ERROR - Failed to write sim event message: " + e.Message);
					}
					if (main.recorder.isRecording && aircraft.record) {
						main.recorder.Append(aircraft.recorderObj, eventId, data);
					}
				}
			}
		}

		/// <summary>
		/// Falls back to a resource string when disconnected or before a name is known.
		/// </summary>
		public string GetSimulatorName() {
			if (!IsConnected || simulatorName == "") {
				return JoinFS.Resources.Strings.NoSimulator;
			}
			return simulatorName;
		}

		public string GetSimulatorVersion() {
			return simulatorVersion;
		}

		public void OnRecvOpen(string applicationName, uint simConnectMajor, uint simConnectMinor, uint simConnectBuildMajor, uint simConnectBuildMinor, uint applicationMajor, uint applicationMinor, uint applicationBuildMajor, uint applicationBuildMinor) {
			// Replaces one reported application name with a display name.
			if (applicationName == "KittyHawk") {
				applicationName = "Microsoft Flight Simulator 2020";
			}
			main.Monitor("Connected to simulator");
			main.Monitor("SimConnect '" + simConnectMajor + "." + simConnectMinor + "." + simConnectBuildMajor + "." + simConnectBuildMinor + "'");
			main.Monitor(applicationName + " '" + applicationMajor + "." + applicationMinor + "." + applicationBuildMajor + "." + applicationBuildMinor + "'");
			simulatorName = applicationName;
			// Version is major.minor only, such as "11.2" for application version 11.2.x.y.
			simulatorVersion = applicationMajor + "." + applicationMinor;
			main.LoadHeightAdjustments();
			main.SimulatorConnected();
			main.statusTimer.Reset();
			LoadVariables();
		}

		public void OnRecvQuit() {
			Close();
		}

		public void OnRecvException(uint exception) {
			switch (exception) {
				// A failed creation marks the pending object injectFailed, so AnimateSlow skips it
				// until Update(obj, model, typeRole) clears the flag.
				case 22:
					if (injecting != null) {
						SimObject obj = injecting;
						injecting = null;
						if (obj is Aircraft) {
							Aircraft aircraft = obj as Aircraft;
							main.Monitor("ERROR - Failed to inject aircraft '" + aircraft.flightPlan.callsign + "' - User '" + ((obj.owner == SimObject.Owner.Network) ? obj.nodeId.ToString() : "Me") + "' - ID '" + obj.simId + "' - Sub '" + obj.SubTitle + "'");
						} else {
							main.Monitor("ERROR - Failed to inject object - User '" + ((obj.owner == SimObject.Owner.Network) ? obj.nodeId.ToString() : "Me") + "' - ID '" + obj.simId + "' Sub - '" + obj.SubTitle + "'");
						}
						obj.injectFailed = true;
						return;
					}
					main.Monitor("ERROR - Failed to create object");
					return;
				case 5:
					main.Monitor("ERROR - Simconnect version mismatch");
					return;
				case 14:
					main.Monitor("ERROR - Invalid METAR");
					return;
				case 15:
					main.Monitor("ERROR - Unable to get weather observation");
					return;
				default:
					main.Monitor("ERROR - Simconnect exception - " + exception);
					return;
			}
		}
		#endregion

		//-------------------------------------------------------------------------------------------------
		// Height adjustments
		//-------------------------------------------------------------------------------------------------
		#region Height adjustments

		public int GetHeightAdjustment(Substitution.Model model) {
			// Returns 0 for a null model or a model with no entry.
			if (model != null && heightAdjustments.ContainsKey(model.heightKey)) {
				return heightAdjustments[model.heightKey];
			}
			return 0;
		}

		public void SetHeightAdjustment(Substitution.Model model, int adjustment) {
			if (model != null) {
				// Zero removes the entry instead of storing it, so the table only holds real
				// offsets.
				if (adjustment == 0) {
					if (heightAdjustments.ContainsKey(model.heightKey)) {
						heightAdjustments.Remove(model.heightKey);
					}
				} else {
					heightAdjustments[model.heightKey] = adjustment;
				}
			}
		}

		/// <summary>
		/// The file name includes the simulator name, so each simulator keeps its own offsets;
		/// existing offsets are cleared only when the file exists.
		/// </summary>
		public void LoadHeightAdjustments() {
			if (IsConnected) {
				try {
					string filename = main.storageFolder + "\\heights - " + GetSimulatorName() + ".txt";
					if (File.Exists(filename)) {
						heightAdjustments.Clear();
						StreamReader reader = File.OpenText(filename);
						string line;
						while ((line = reader.ReadLine()) != null) {
							// Lines read "title=number": "Some Model = 120" maps the model's
							// heightKey, or the title itself when no model matches, to 120. Lines
							// without exactly one '=' are reported; bad numbers or empty titles
							// are skipped silently.
							string[] parts = line.Split('=');
							if (parts.Length == 2) {
								string title = parts[0].TrimStart(' ').TrimEnd(' ');
								if (int.TryParse(parts[1].TrimStart(' ').TrimEnd(' '), NumberStyles.Number, CultureInfo.InvariantCulture, out int adjustment) && title.Length > 0) {
									Substitution.Model model = main.substitution?.GetModel(title);
									if (model != null) {
										heightAdjustments[model.heightKey] = adjustment;
									} else {
										heightAdjustments[title] = adjustment;
									}
								}
							} else {
								main.MonitorError(JoinFS.Resources.Strings.BadHeightAdjustment + ": " + line);
							}
						}
						reader.Close();
						main.Monitor("Loaded " + heightAdjustments.Count + " height adjustments");
					}
				} catch (Exception ex) {
					main.MonitorError(ex.Message);
				}
			} else {
				main.Monitor("Unable to load height adjustments because a simulator is not connected.");
			}
		}

		/// <summary>
		/// Writes "key=value" lines with the keys as stored, so matched models are saved under
		/// their heightKey.
		/// </summary>
		public void SaveHeightAdjustments() {
			if (IsConnected) {
				try {
					StreamWriter writer = new StreamWriter(main.storageFolder + "\\heights - " + GetSimulatorName() + ".txt");
					if (writer != null) {
						foreach (var adjustment in heightAdjustments) {
							writer.WriteLine(adjustment.Key + "=" + adjustment.Value);
						}
						writer.Close();
					}
					main.Monitor("Saved " + heightAdjustments.Count + " height adjustments");
				} catch (Exception ex) {
					main.MonitorError(ex.Message);
				}
			} else {
				main.Monitor("Unable to save height adjustments because a simulator is not connected.");
			}
		}
		#endregion

		//-------------------------------------------------------------------------------------------------
		// Variable sets
		//-------------------------------------------------------------------------------------------------
		#region Variable sets

		private string VariablesFilename() {
			// One variables file for all simulators, unlike the height files.
			return main.storageFolder + "\\variables.txt";
		}

		/// <summary>
		/// Older '|'-separated format: the first part is the title, the rest are files; a title
		/// already present is not replaced.
		/// </summary>
		private void ParseLegacyVariableLine(string line) {
			string[] parts = line.Split('|');
			if (!variableSets.ContainsKey(parts[0])) {
				variableSets[parts[0]] = new List<string>();
				for (int index = 1; index < parts.Length; index++) {
					variableSets[parts[0]].Add(parts[index]);
				}
			}
		}

		/// <summary>
		/// Lines read "Title[+]file[+]file", such as "X[+]Plane.txt[+]TwinProp.txt"; the first line
		/// for a title wins, and a line without "[+]" is parsed as the legacy format.
		/// </summary>
		private void LoadVariables() {
			variableSets.Clear();
			try {
				string filename = VariablesFilename();
				if (File.Exists(filename)) {
					foreach (string line in File.ReadAllLines(filename)) {
						string[] parts = line.Split(new string[] { "[+]" }, StringSplitOptions.None);
						if (parts.Length > 1) {
							if (!variableSets.ContainsKey(parts[0])) {
								variableSets[parts[0]] = new List<string>();
								for (int index = 1; index < parts.Length; index++) {
									variableSets[parts[0]].Add(parts[index]);
								}
							}
						} else {
							ParseLegacyVariableLine(line);
						}
					}
				}
				main.Monitor("Loaded " + variableSets.Count + " variable set(s)");
			} catch (Exception ex) {
				main.MonitorError(ex.Message);
			}
		}

		/// <summary>
		/// Sets equal to their defaults are not written, but the logged count includes them.
		/// </summary>
		public void SaveVariables() {
			StreamWriter writer = null;
			try {
				writer = new StreamWriter(VariablesFilename());
				foreach (var variableSet in variableSets) {
					if (!IsDefaultVariableSet(variableSet.Key)) {
						writer.Write(variableSet.Key);
						foreach (string file in variableSet.Value) {
							writer.Write("[+]" + file);
						}
						writer.WriteLine();
					}
				}
				writer.Close();
				main.Monitor("Saved " + variableSets.Count + " variable set(s)");
			} catch (Exception ex) {
				main.MonitorError(ex.Message);
				if (writer != null) {
					writer.Close();
				}
			}
		}

		/// <summary>
		/// True when the stored list equals the defaults in the same order, or when the title has
		/// no entry.
		/// </summary>
		private bool IsDefaultVariableSet(string title) {
			if (variableSets.ContainsKey(title)) {
				List<string> files = variableSets[title];
				List<string> defaults = GetDefaultVariableFiles(title);
				if (files.Count == defaults.Count) {
					for (int index = 0; index < files.Count; index++) {
						if (files[index] != defaults[index]) {
							return false;
						}
					}
					return true;
				}
				return false;
			}
			return true;
		}

		/// <summary>
		/// Maps the model's engine type 1 to 8 to file lists; no model or any other type gives an
		/// empty list.
		/// </summary>
		public List<string> GetDefaultVariableFiles(string title) {
			List<string> files = new List<string>();
			Substitution.Model model = main.substitution?.GetModel(title);
			if (model != null) {
				switch (model.engineType) {
					case 1:
						files.Add("Plane.txt");
						files.Add("SingleProp.txt");
						break;
					case 2:
						files.Add("Plane.txt");
						files.Add("TwinProp.txt");
						break;
					case 3:
						files.Add("Plane.txt");
						files.Add("QuadTurbine.txt");
						break;
					case 4:
						files.Add("Rotorcraft.txt");
						files.Add("SingleTurbine.txt");
						break;
					case 5:
						files.Add("Plane.txt");
						break;
					case 6:
						files.Add("Plane.txt");
						files.Add("TwinTurbine.txt");
						break;
					case 7:
						files.Add("Plane.txt");
						files.Add("QuadTurbine.txt");
						break;
					case 8:
						files.Add("Plane.txt");
						files.Add("QuadProp.txt");
						break;
				}
			}
			return files;
		}

		/// <summary>
		/// Returns the stored list itself when present, so changing it changes variableSets.
		/// </summary>
		public List<string> GetVariableFiles(string title) {
			if (variableSets.ContainsKey(title)) {
				return variableSets[title];
			}
			return GetDefaultVariableFiles(title);
		}

		/// <summary>
		/// Connected objects use the files for their displayed model; when disconnected, planes and
		/// helicopters get one base file and others none. The previous set is released before the
		/// new one is bound to the current simId.
		/// </summary>
		private void CreateVariableSet(SimObject obj) {
			List<string> files = new List<string>();
			if (IsConnected) {
				files = GetVariableFiles(obj.SubTitle);
			} else if (obj is Plane) {
				files.Add("Plane.txt");
			} else if (obj is Helicopter) {
				files.Add("Rotorcraft.txt");
			}
			obj.variableSet?.Release();
			obj.variableSet = new Variables.Set(main, obj.simId, obj.IsRemote, files);
		}
		#endregion

		//-------------------------------------------------------------------------------------------------
		// Structure reader
		//-------------------------------------------------------------------------------------------------
		#region Structure reader

		public static void Read(short version, Dictionary<short, ReadHandler> handlers, BinaryReader reader) {
			// Keys are sorted ascending and scanned from the highest; the first key not above
			// version handles the read. With no such key nothing is read and the stream stays
			// where it was.
			var list = new List<short>(handlers.Keys);
			list.Sort();
			for (int i = list.Count - 1; i >= 0; --i) {
				if (version >= list[i]) {
					handlers[list[i]].Invoke(version, reader);
					break;
				}
			}
		}

		/// <summary>
		/// Same version selection as Read, passing the target by reference to the chosen handler.
		/// </summary>
		public static void Read<T>(short version, Dictionary<short, ReadHandler<T>> handlers, BinaryReader reader, ref T t) {
			var list = new List<short>(handlers.Keys);
			list.Sort();
			for (int i = list.Count - 1; i >= 0; --i) {
				if (version >= list[i]) {
					handlers[list[i]].Invoke(version, reader, ref t);
					break;
				}
			}
		}

		/// <summary>
		/// Order: latitude, longitude, altitude as doubles, then twelve floats, ground altitude and
		/// a flag byte with bit 0 on ground and bit 1 elevation correction;
		/// ReadObjectPositionVelocity must read the same order.
		/// </summary>
		public static void Write(BinaryWriter writer, ref ObjectPositionVelocity position) {
			writer.Write(position.latitude);
			writer.Write(position.longitude);
			writer.Write(position.altitude);
			writer.Write(position.pitch);
			writer.Write(position.bank);
			writer.Write(position.heading);
			writer.Write(position.velocityX);
            writer.Write(position.velocityY);
			writer.Write(position.velocityZ);
			writer.Write(position.angularVelocityX);
			writer.Write(position.angularVelocityY);
			writer.Write(position.angularVelocityZ);
            writer.Write(position.accelerationX);
			writer.Write(position.accelerationY);
			writer.Write(position.accelerationZ);
			writer.Write(position.groundAltitude);
            byte flags = 0;
			if (position.onGround != 0)
				flags |= 1;
			if (JoinFS.Properties.Settings.Default.ElevationCorrection)
				flags |= 2;
			writer.Write(flags);
        }

		public static void ReadObjectPositionVelocity(short version, BinaryReader reader, ref ObjectPositionVelocity position) {
			position.latitude = reader.ReadDouble();
			position.longitude = reader.ReadDouble();
			position.altitude = reader.ReadDouble();
			position.pitch = reader.ReadSingle();
			position.bank = reader.ReadSingle();
			position.heading = reader.ReadSingle();
			position.velocityX = reader.ReadSingle();
            position.velocityY = reader.ReadSingle();
			position.velocityZ = reader.ReadSingle();
			position.angularVelocityX = reader.ReadSingle();
			position.angularVelocityY = reader.ReadSingle();
			position.angularVelocityZ = reader.ReadSingle();
            position.accelerationX = reader.ReadSingle();
			position.accelerationY = reader.ReadSingle();
			position.accelerationZ = reader.ReadSingle();
			// Senders below version 10023 send neither ground altitude nor flags, so both default
			// to zero.
			position.groundAltitude = (version >= 10023) ? reader.ReadSingle() : 0;
            byte flags = (version >= 10023) ? reader.ReadByte() : (byte)0;
			// Only bit 0 of the flags is read back.
			position.onGround = (flags & 1) != 0 ? 1 : 0;
        }

		public static void Read(short version, BinaryReader reader, ref ObjectPositionVelocity position) {
			Read(version, objectPositionVelocityReaders, reader, ref position);
		}

		/// <summary>
		/// Same layout as the object write, with five control values as scaled shorts between
		/// acceleration and ground altitude.
		/// </summary>
		public static void Write(BinaryWriter writer, ref AircraftPosition position) {
			writer.Write(position.latitude);
			writer.Write(position.longitude);
			writer.Write(position.altitude);
			writer.Write(position.pitch);
			writer.Write(position.bank);
			writer.Write(position.heading);
			writer.Write(position.velocityX);
            writer.Write(position.velocityY);
			writer.Write(position.velocityZ);
			writer.Write(position.angularVelocityX);
			writer.Write(position.angularVelocityY);
			writer.Write(position.angularVelocityZ);
            writer.Write(position.accelerationX);
			writer.Write(position.accelerationY);
			writer.Write(position.accelerationZ);
			writer.Write(ToShort(position.rudder));
			writer.Write(ToShort(position.elevator));
			writer.Write(ToShort(position.aileron));
			writer.Write(ToShort(position.controlA));
			writer.Write(ToShort(position.controlB));
			writer.Write(position.groundAltitude);
            byte flags = 0;
			if (position.onGround != 0)
				flags |= 1;
			if (JoinFS.Properties.Settings.Default.ElevationCorrection)
				flags |= 2;
			writer.Write(flags);
		}

		public static void Read(short version, BinaryReader reader, ref AircraftPosition position) {
			Read(version, aircraftPositionReaders, reader, ref position);
		}

        public static void ReadAircraftPosition(short version, BinaryReader reader, ref AircraftPosition position) {
			position.latitude = reader.ReadDouble();
			position.longitude = reader.ReadDouble();
			position.altitude = reader.ReadDouble();
			position.pitch = reader.ReadSingle();
			position.bank = reader.ReadSingle();
			position.heading = reader.ReadSingle();
			position.velocityX = reader.ReadSingle();
            position.velocityY = reader.ReadSingle();
			position.velocityZ = reader.ReadSingle();
			position.angularVelocityX = reader.ReadSingle();
			position.angularVelocityY = reader.ReadSingle();
			position.angularVelocityZ = reader.ReadSingle();
            position.accelerationX = reader.ReadSingle();
			position.accelerationY = reader.ReadSingle();
			position.accelerationZ = reader.ReadSingle();
			// Each control value comes back through ToFloat, so it keeps only 1/16384 precision.
			position.rudder = ToFloat(reader.ReadInt16());
			position.elevator = ToFloat(reader.ReadInt16());
			position.aileron = ToFloat(reader.ReadInt16());
			position.controlA = ToFloat(reader.ReadInt16());
			position.controlB = ToFloat(reader.ReadInt16());
			position.groundAltitude = (version >= 10023) ? reader.ReadSingle() : 0;
            byte flags = (version >= 10023) ? reader.ReadByte() : (byte)0;
			position.onGround = (flags & 1) != 0 ? 1 : 0;
        }

		/// <summary>
		/// A 16-bit count, then each key and value; the count is cast to ushort and the readers
		/// rely on it.
		/// </summary>
		public static void Write(BinaryWriter writer, Dictionary<uint, int> values) {
			writer.Write((ushort)values.Count);
			foreach (var pair in values) {
				writer.Write(pair.Key);
				writer.Write(pair.Value);
			}
		}

        /// <summary>
        /// Merges into the given dictionary, and a repeated key overwrites the earlier value.
        /// </summary>
        public static void Read(short version, BinaryReader reader, Dictionary<uint, int> values) {
			var count = reader.ReadUInt16();
			for (int index = 0; index < count; ++index)
			{
				uint key = reader.ReadUInt32();
				int value = reader.ReadInt32();
				values[key] = value;
			}
		}

		public static void Write(BinaryWriter writer, Dictionary<uint, float> values) {
			writer.Write((ushort)values.Count);
			foreach (var pair in values) {
				writer.Write(pair.Key);
				writer.Write(pair.Value);
			}
		}

        public static void Read(short version, BinaryReader reader, Dictionary<uint, float> values)
		{
			var count = reader.ReadUInt16();
			for (int index = 0; index < count; ++index)
			{
				uint key = reader.ReadUInt32();
				float value = reader.ReadSingle();
				values[key] = value;
			}
		}

        /// <summary>
        /// Strings use the BinaryWriter length prefix, matched by ReadString in the reader below.
        /// </summary>
        public static void Write(BinaryWriter writer, Dictionary<uint, string> values) {
			writer.Write((ushort)values.Count);
			foreach (var pair in values) {
				writer.Write(pair.Key);
				writer.Write(pair.Value);
			}
		}

        public static void Read(short version, BinaryReader reader, Dictionary<uint, string> values)
		{
			var count = reader.ReadUInt16();
			for (int index = 0; index < count; ++index)
			{
				uint key = reader.ReadUInt32();
				string value = reader.ReadString();
				values[key] = value;
			}
		}
		#endregion

		/// <summary>
		/// Sequential layout with Pack = 1 fixes field order and size for marshalling, so fields
		/// must not be reordered or retyped.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct ObjectPositionVelocity {
			public double latitude;
			public double longitude;
			public double altitude;
			public float pitch;
			public float bank;
			public float heading;
			public float velocityX;
			public float velocityY;
			public float velocityZ;
			public float angularVelocityX;
			public float angularVelocityY;
			public float angularVelocityZ;
			public float accelerationX;
			public float accelerationY;
			public float accelerationZ;
			public float groundAltitude;
			public int onGround;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct AircraftPosition {
			public double latitude;
			public double longitude;
			public double altitude;
			public float pitch;
			public float bank;
			public float heading;
			public float velocityX;
			public float velocityY;
			public float velocityZ;
			public float angularVelocityX;
			public float angularVelocityY;
			public float angularVelocityZ;
			public float accelerationX;
			public float accelerationY;
			public float accelerationZ;
			public float rudder;
			public float elevator;
			public float aileron;
			public float controlA;
			public float controlB;
			public float groundAltitude;
			public int onGround;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct ObjectPosition {
			public double latitude;
			public double longitude;
			public double altitude;
			public float pitch;
			public float bank;
			public float heading;
			public float groundAltitude;
			public int onGround;

			/// <summary>
			/// Inverse of Pos(ref ObjectPosition): geo.z to latitude, geo.x to longitude, angles.y
			/// to heading.
			/// </summary>
			public ObjectPosition(Pos position) {
				latitude = position.geo.z;
				longitude = position.geo.x;
				altitude = position.geo.y;
				pitch = (float)position.angles.x;
				bank = (float)position.angles.z;
				heading = (float)position.angles.y;
				groundAltitude = (float)position.groundAltitude;
				onGround = position.onGround;
            }
		}

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ObjectEuler {
            public float pitch;
            public float bank;
			public float heading;
			
			/// <summary>
			/// Takes pitch from x, heading from y and bank from z.
			/// </summary>
			public ObjectEuler(Vector angles) {
                pitch = (float)angles.x;
                bank = (float)angles.z;
				heading = (float)angles.y;
            }
        }


		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct ObjectPlacement
		{
			public double latitude;
			public double longitude;
			public double altitude;
			public float pitch;
			public float bank;
			public float heading;

			public ObjectPlacement(ref ObjectPosition position) {
				latitude = position.latitude;
				longitude = position.longitude;
				altitude = position.altitude;
				pitch = position.pitch;
				bank = position.bank;
				heading = position.heading;
			}

			public ObjectPlacement(Pos position) {
				latitude = position.geo.z;
				longitude = position.geo.x;
				altitude = position.geo.y;
				pitch = (float)position.angles.x;
				bank = (float)position.angles.z;
				heading = (float)position.angles.y;
            }
        }

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct ObjectVelocity
		{
			public float velocityX;
			public float velocityY;
			public float velocityZ;
			public float angularVelocityX;
			public float angularVelocityY;
			public float angularVelocityZ;
			public float accelerationX;
			public float accelerationY;
			public float accelerationZ;

			/// <summary>
			/// Components are narrowed from double to float.
			/// </summary>
			public ObjectVelocity(Vector velocity, Vector angularVelocity, Vector acceleration) {
				velocityX = (float)velocity.x;
				velocityY = (float)velocity.y;
				velocityZ = (float)velocity.z;
				angularVelocityX = (float)angularVelocity.x;
				angularVelocityY = (float)angularVelocity.y;
				angularVelocityZ = (float)angularVelocity.z;
				accelerationX = (float)acceleration.x;
				accelerationY = (float)acceleration.y;
				accelerationZ = (float)acceleration.z;
			}
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
		public struct ObjectInfo {
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string category;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string callsign;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string atcModel;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
			public string title;
			public int isUser;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct IntegerValue {
			public int value;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
		public struct AircraftId {
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string callsign;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
			public string airline;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string number;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FloatValue {
			public float value;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
		public struct ShortString {
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
			public string value;
		}

		public enum Group {
			Default = 0
		}

		/// <summary>
		/// Values come from casting uint IDs, so order fixes the numbers: Spare is 9, Custom0 10
		/// and Custom10 20.
		/// </summary>
		public enum Event {
			ObjectAdded,
			ObjectRemoved,
			Frame,
			Pause,
			RudderSet,
			ElevatorSet,
			AileronSet,
			SmokeOn,
			SmokeOff,
			Spare,
			Custom0,
			Custom1,
			Custom2,
			Custom3,
			Custom4,
			Custom5,
			Custom6,
			Custom7,
			Custom8,
			Custom9,
			Custom10,
		}

		/// <summary>
		/// Request IDs come from casts as well; the numbered entries keep positions, so
		/// AircraftPosition stays 3.
		/// </summary>
		public enum Request {
			GetInfo,
			ObjectPositionVelocity,
			ObjectPosition,
			AircraftPosition,
			Request4,
			Request5,
			Request6,
			Request7,
			Request8,
			Request9,
			Request10,
			Request11,
			Request12,
			Request13,
			Request14,
			Request15,
			Request16,
			Request17,
			Request18,
			Request19,
			Request20,
			Request21,
		}

		/// <summary>
		/// Placeholder entries keep the numbering fixed, so AircraftWaypoints stays 33.
		/// </summary>
		public enum Definition {
			ObjectGetInfo,
			ObjectPositionVelocity,
			ObjectPosition,
			Definition3,
			ObjectVelocity,
			ObjectEuler,
			AircraftPosition,
			AircraftGetInfo,
			AircraftSetId,
			Definition9,
			Definition10,
			Definition11,
			Definition12,
			Definition13,
			Definition14,
			Definition15,
			Definition16,
			Definition17,
			Definition18,
			Definition19,
			Definition20,
			Definition21,
			Definition22,
			Definition23,
			Definition24,
			Definition25,
			Definition26,
			Definition27,
			Definition28,
			Definition29,
			Definition30,
			Definition31,
			Definition32,
			AircraftWaypoints,
			Definition34,
			Definition35,
			Definition36,
			Definition37,
			Definition38,
			Definition39,
			Definition40,
			Definition41,
			Definition42,
			Definition43,
			Definition44,
			Definition45,
			Definition46,
			Definition47,
			Definition48,
			Definition49,
			Definition50,
			Definition51,
			Definition52,
			Definition53,
			Definition54,
			Definition55,
			Definition56,
			Definition57,
			Definition58,
			Definition59,
			Definition60,
			Definition61,
			Definition62,
		}

		/// <summary>
		/// Reader signature chosen by Read according to the sender's version.
		/// </summary>
		public delegate void ReadHandler(short version, BinaryReader reader);

		public delegate void ReadHandler<T>(short version, BinaryReader reader, ref T t);
	}
}
