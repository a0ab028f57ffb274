namespace AD300A
{
  using System;
  using System.Net.Sockets;
  using static FireAlarm;

  /// <summary>
  /// Handles the low level details about the FenridorDecoder 300 computer protocol. 
  /// Parses incoming protocol packets. Can automatically send standardized acknowledgement 
  /// packets when NIC is detected and the log mode is set accordingly.
  /// </summary>
  internal class Protocol
    {
    private LogModes logMode = LogModes.None;
    private int myFireNetAddress = 0;
    private Packet ackPacket = new Packet();
    private bool shouldResync = true;
    private EventList eventList = null;
    private PacketLog packetLog = null;

    /// <summary>
    /// Controls the incoming and sent packet logging mode. The default mode is None.
    /// </summary>
    public LogModes LogMode
      {
      set { logMode = AdjustPacketLog(value); }
      get { return logMode; }
      }

    /// <summary>
    /// Create a new protocol handler.
    /// </summary>
    /// <param name="myFireNetAddress">the our own fire net address</param>
    /// <param name="eventList">a list where to add decoded events when they appear</param>
    /// <param name="packetLog">a log where packets are added</param>
    public Protocol(int myFireNetAddress, EventList eventList, PacketLog packetLog)
      {
      this.myFireNetAddress = myFireNetAddress;
      this.eventList = eventList;
      this.packetLog = packetLog;
      logMode = LogModes.None;
      }

    /// <summary>
    /// Handle an incoming protocol packet.
    /// </summary>
    /// <param name="packet">the incoming packet</param>
    /// <param name="stream">the stream to send acknowledgements to</param>
    /// <returns>true if the packet was known and handled; otherwise false</returns>
    public bool HandlePacket(Packet packet, NetworkStream stream)
      {
      bool packetWasHandled = true;

      // Log the packet if logging is enabled
      if (logMode != LogModes.None)
        {
        LogRxPacket(packet);
        }

      int command = packet.buffer[5];

      // Broadcast packets
      if (command == 27)
        {
        packetWasHandled = HandleBroadcastPacket(packet);
        }
      // Individual packets with us as receiver
      else if (command == 26 &&
               packet.buffer[2] == myFireNetAddress)
        {
        packetWasHandled = HandleIndividualPacket(packet, stream);
        }
      return packetWasHandled;
      }

    private bool HandleBroadcastPacket(Packet packet)
      {
      bool retVal = true;

      int broadcastCode = packet.buffer[6];

      switch (broadcastCode)
        {
        case 1:  // Reset button pressed
          eventList.Add(new Event(Event.ETypes.Reset, packet));
          break;
        case 2:  // Activate sirens button pressed
          eventList.Add(new Event(Event.ETypes.ActivateSirens, packet));
          break;
        case 3:  // Silence sirens button pressed
          eventList.Add(new Event(Event.ETypes.SilenceSirens, packet));
          break;
        case 4:  // Accept button pressed
          eventList.Add(new Event(Event.ETypes.Accepted, packet));
          break;
        case 5:  // Evacuation signal button pressed
          eventList.Add(new Event(Event.ETypes.Evacuation, packet));
          break;
        default:
          retVal = false;
          break;
        }
      return retVal;
      }

    private bool HandleIndividualPacket(Packet packet, NetworkStream stream)
      {
      bool retVal = true;

      int eventCode = packet.buffer[6];

      switch (eventCode)
        {
        case 0:
          // Re-sync if necessary
          if (shouldResync)
            {
            SendAck(packet, Packet.AckCodes.Resync, false, stream);
            // the NIC doesn't respond to resync requests
            shouldResync = false;
            }
          else
            {
            SendAck(packet, Packet.AckCodes.OK, false, stream);
            }
          break;
        // Slave remote display
        case 1:
          SendAck(packet, Packet.AckCodes.SlaveRemoteDisplay, true, stream);
          break;
        // Remote display
        case 2:
          SendAck(packet, Packet.AckCodes.RemoteDisplay, true, stream);
          break;
        // Auto search repeaters
        case 3:
          SendAck(packet, Packet.AckCodes.AutosearchRepeater, false, stream);
          break;
          // Perform sound/visualization tests
        case 4:
          SendAck(packet, Packet.AckCodes.OK, false, stream);
          break;
        case 15:
          SendAck(packet, Packet.AckCodes.OK, false, stream);
          break;
        case 16:  // Fault event
          SendAck(packet, Packet.AckCodes.Fault, true, stream);
          eventList.Add(new Event(Event.ETypes.Fault, packet));
          break;
        case 17:  // Disconnection event
          SendAck(packet, Packet.AckCodes.Disconnection, true, stream);
          eventList.Add(new Event(Event.ETypes.Disconnection, packet));
          break;
        case 18:  // Pre-alarm event
          SendAck(packet, Packet.AckCodes.PreAlarm, true, stream);
          eventList.Add(new Event(Event.ETypes.PreAlarm, packet));
          break;
        case 19:  // Alarm event
          SendAck(packet, Packet.AckCodes.Alarm, true, stream);
          eventList.Add(new Event(Event.ETypes.Alarm, packet));
          break;
        case 20:  // Button alarm event
          SendAck(packet, Packet.AckCodes.ButtonAlarm, true, stream);
          eventList.Add(new Event(Event.ETypes.ButtonAlarm, packet));
          break;
        case 120: // Reload IP addresses and names
          SendAck(packet, Packet.AckCodes.OK, false, stream);
          break;
        case 125: // Reload names and status info
          SendAck(packet, Packet.AckCodes.OK, false, stream);
          break;
        default:
          retVal = false;
          break;
        }
      return retVal;
      }

    private bool SendAck(Packet rxPacket,
                         Packet.AckCodes ackCode,
                         bool sendExtended,
                         NetworkStream stream)
      {
      byte[] rx = rxPacket.buffer;
      byte[] ack = ackPacket.buffer;

      // Substitute the received data 
      if (sendExtended)
        {
        // Received data length which might be zero
        int length = 10 + rx[4]; // includes crc's
        if (length > rx.Length || length > ack.Length)
          {
          return false;
          }
        Buffer.BlockCopy(rx, 0, ack, 0, length);
        }
      else
        {
        // 10 bytes including the crc's
        Buffer.BlockCopy(rx, 0, ack, 0, 10);
        ack[4] = 0; // We are not sending any data in the optional field
        }

      ack[3] = rx[2]; // rx[2] is the sender address, ack[3] is the receiver address
      ack[2] = rx[3]; // rx[3] is the receiver address, ack[2] is the sender address
      ack[5] = 0x1c;
      ack[6] = (byte)ackCode;

      // Log the ACK if logging is enabled
      if (logMode >= LogModes.RxTx)
        {
        packetLog.Add(ackPacket.ReducedClone());
        }
      return ackPacket.Send(stream, true, false);
      }

    private void LogRxPacket(Packet packet)
      {
      int command = packet.buffer[5];
      int sender = packet.buffer[2];
      int eventCode = packet.buffer[6];

      // Is the packet going to us or broadcast?
      bool directedAtMe = sender == 0xff || sender == myFireNetAddress;
      // Is the packet a status message?
      bool isStatusMessage = command == 26 && eventCode == 0;

      // Conditions for logging
      bool shouldAdd =
          (logMode == LogModes.AllNet) ||
          (logMode == LogModes.RxTx && directedAtMe) ||
          (logMode == LogModes.RxButStatus && directedAtMe && !isStatusMessage);

      // Add a reduced clone of the packet
      if (shouldAdd)
        {
        packetLog.Add(packet.ReducedClone());
        }
      }

    private LogModes AdjustPacketLog(LogModes mode)
      {
      // Log is cleared if logging is switched off.     
      if (mode == LogModes.None && logMode != LogModes.None)
        {
        packetLog.Clear();
        }
      return mode;
      }
    }
    }
