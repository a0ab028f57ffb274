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
    /// <summary>
    /// Only the first status check after creation is answered with Resync. Nothing in this class
    /// sets the flag back to true.
    /// </summary>
    private bool shouldResync = true;
    private EventList eventList = null;
    private PacketLog packetLog = null;

    /// <summary>
    /// Controls the incoming and sent packet logging mode. The default mode is None.
    /// </summary>
    public LogModes LogMode
      {
      // Switching to None clears the packet log.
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
      // Packets that are neither broadcasts nor individual packets addressed to us count as
      // handled. This includes acks and traffic between other nodes.
      bool packetWasHandled = true;

      // Log the packet if logging is enabled
      if (logMode != LogModes.None)
        {
        // The packet is logged before dispatch, so packets with unknown codes are still logged.
        LogRxPacket(packet);
        }

      int type = packet.buffer[Packet.idx_type];

      // Broadcast packets
      if (type == (int)Packet.MsgTypes.Broadcast)
        {
        packetWasHandled = HandleBroadcastPacket(packet);
        }
      // Individual packets with us as receiver
      else if (type == (int)Packet.MsgTypes.Individual &&
               packet.buffer[Packet.idx_dest] == myFireNetAddress)
        {
        packetWasHandled = HandleIndividualPacket(packet, stream);
        }
      return packetWasHandled;
      }

    private bool HandleBroadcastPacket(Packet packet)
      {
      bool retVal = true;

      int broadcastCode = packet.buffer[Packet.idx_code];

      switch (broadcastCode)
        {
        case (int)Packet.BCodes.Reset:  // Reset button pressed
          eventList.Add(new Event(Event.ETypes.Reset, packet));
          break;
        case (int)Packet.BCodes.ActivateSirens:  // Activate sirens button pressed
          eventList.Add(new Event(Event.ETypes.ActivateSirens, packet));
          break;
        case (int)Packet.BCodes.SilenceSirens:  // Silence sirens button pressed
          eventList.Add(new Event(Event.ETypes.SilenceSirens, packet));
          break;
        case (int)Packet.BCodes.Accepted:  // Accept button pressed
          eventList.Add(new Event(Event.ETypes.Accepted, packet));
          break;
        case (int)Packet.BCodes.Evacuation:  // Evacuation signal button pressed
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

      int eventCode = packet.buffer[Packet.idx_code];

      switch (eventCode)
        {
        case (int)Packet.ICodes.StatusCheck:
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
        case (int)Packet.ICodes.SlaveDisplay:
          // Extended acks echo the received extended data unchanged.
          SendAck(packet, Packet.AckCodes.SlaveRemoteDisplay, true, stream);
          break;
        // Remote display
        case (int)Packet.ICodes.MasterDisplay:
          SendAck(packet, Packet.AckCodes.RemoteDisplay, true, stream);
          break;
        // Auto search repeaters
        case (int)Packet.ICodes.Autosearch:
          SendAck(packet, Packet.AckCodes.AutosearchRepeater, false, stream);
          break;
          // Perform sound/visualization tests
        case (int)Packet.ICodes.Resync:
          SendAck(packet, Packet.AckCodes.OK, false, stream);
          break;
        case (int)Packet.ICodes.Reserved:
          SendAck(packet, Packet.AckCodes.OK, false, stream);
          break;
        case (int)Packet.ICodes.Fault:  // Fault event
          SendAck(packet, Packet.AckCodes.Fault, true, stream);
          eventList.Add(new Event(Event.ETypes.Fault, packet));
          break;
        case (int)Packet.ICodes.Disconnection:  // Disconnection event
          SendAck(packet, Packet.AckCodes.Disconnection, true, stream);
          eventList.Add(new Event(Event.ETypes.Disconnection, packet));
          break;
        case (int)Packet.ICodes.PreAlarm:  // Pre-alarm event
          SendAck(packet, Packet.AckCodes.PreAlarm, true, stream);
          eventList.Add(new Event(Event.ETypes.PreAlarm, packet));
          break;
        case (int)Packet.ICodes.Alarm:  // Alarm event
          SendAck(packet, Packet.AckCodes.Alarm, true, stream);
          eventList.Add(new Event(Event.ETypes.Alarm, packet));
          break;
        case (int)Packet.ICodes.ButtonAlarm:  // Button alarm event
          SendAck(packet, Packet.AckCodes.ButtonAlarm, true, stream);
          eventList.Add(new Event(Event.ETypes.ButtonAlarm, packet));
          break;
        case (int)Packet.ICodes.Connect: // Reload IP addresses and names
          SendAck(packet, Packet.AckCodes.OK, false, stream);
          break;
        case (int)Packet.ICodes.Disconnect: // Reload names and status info
          SendAck(packet, Packet.AckCodes.OK, false, stream);
          break;
        default:
          retVal = false;
          break;
        }
      return retVal;
      }

    /// <summary>
    /// Builds the reply in the shared ackPacket from the received header: sender and dest are
    /// swapped, the type becomes Ack and the code becomes ackCode. Only the basic CRC is
    /// recomputed. With sendExtended, the extended bytes, including their CRC, go back as received.
    /// Without it, the copied bytes 8-9 are overwritten by the new CRC. Returns false if the
    /// extended length does not fit either buffer, or if sending fails.
    /// </summary>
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
        int length = Packet.basicPacketSize + rx[Packet.idx_extSize]; // includes crc's
        if (length > rx.Length || length > ack.Length)
          {
          return false;
          }
        Buffer.BlockCopy(rx, 0, ack, 0, length);
        }
      else
        {
        // 10 bytes including the crc's
        Buffer.BlockCopy(rx, 0, ack, 0, Packet.basicPacketSize);
        ack[Packet.idx_extSize] = 0; // We are not sending any data in the optional field
        }

      ack[Packet.idx_sender] = rx[Packet.idx_dest]; // the receiver of rx sends the ack
      ack[Packet.idx_dest] = rx[Packet.idx_sender]; // to the sender of rx
      ack[Packet.idx_type] = (byte)Packet.MsgTypes.Ack;
      ack[Packet.idx_code] = (byte)ackCode;

      // Log the ACK if logging is enabled
      if (logMode >= LogModes.RxTx)
        {
        // Relies on enum order, so both RxTx and AllNet log sent acks. A clone is logged because
        // the next ack overwrites ackPacket's buffer.
        packetLog.Add(ackPacket.ReducedClone());
        }
      return ackPacket.Send(stream, true, false);
      }

    private void LogRxPacket(Packet packet)
      {
      // Destination 0xff counts as addressed to us, because it is addressed to every node.
      int type = packet.buffer[Packet.idx_type];
      int destination = packet.buffer[Packet.idx_dest];
      int eventCode = packet.buffer[Packet.idx_code];

      // Is the packet going to us or broadcast?
      bool directedAtMe = destination == 0xff || destination == myFireNetAddress;
      // Is the packet a status message?
      bool isStatusMessage = type == (int)Packet.MsgTypes.Individual && eventCode == (int)Packet.ICodes.StatusCheck;

      // Conditions for logging
      bool shouldAdd =
          (logMode == LogModes.AllNet) ||
          (logMode == LogModes.RxTx && directedAtMe) ||
          (logMode == LogModes.RxButStatus && directedAtMe && !isStatusMessage);

      // Add a reduced clone of the packet
      if (shouldAdd)
        {
        // The clone holds only the frame's own bytes, in a buffer separate from the received
        // packet.
        packetLog.Add(packet.ReducedClone());
        }
      }

    /// <summary>
    /// Clears only on a change from another mode to None. Setting None again leaves the log as it
    /// is.
    /// </summary>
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
