using System;

namespace AD300A
{
  /// <summary>
  /// A log of packets.
  /// Thread safe.
  /// Fixed size, when adding the oldest packets are overwritten.
  /// </summary>
  internal class PacketLog
    {
    /// <summary>
    /// Ring buffer: nextPosIdx is the slot the next Add writes, so the newest packet sits just
    /// before it.
    /// </summary>
    private Packet[] list = null;
    private int listSize = 0;
    private int nextPosIdx = 0;
    private int totalCount = 0;
    private int unreadCount = 0;
    private bool didLosePackets = false;
    private object accessLock = new Object();

    /// <summary>
    /// Create a new log.
    /// </summary>
    /// <param name="size">number of entries the log can store</param>
    public PacketLog(int size)
      {
      list = new Packet[size];
      listSize = size;
      }

    /// <summary>
    /// Add one packet.
    /// </summary>
    /// <param name="packet">the packet to add</param>
    public void Add(Packet packet)
      {
      lock (accessLock)
        {
        list[nextPosIdx] = packet;
        nextPosIdx++;
        if (nextPosIdx >= listSize)
          {
          nextPosIdx = 0;
          }
        // totalCount stops at listSize, the most the ring can hold.
        if (totalCount < listSize)
          {
          totalCount++;
          }
        // Once unreadCount reaches listSize, each Add overwrites a packet nobody has read, which
        // sets the loss flag.
        if (unreadCount < listSize)
          {
          unreadCount++;
          }
        else
          {
          didLosePackets = true;
          }
        }
      }

    /// <summary>
    /// Get the number of packets in the log.
    /// </summary>
    /// <returns>The number of packets in the log.</returns>
    public int GetTotalCount()
      {
      int count = 0;
      lock (accessLock)
        {
        count = totalCount;
        }
      return count;
      }

    /// <summary>
    /// Get the number of unread packets in the log. Oldest packets are overwritten 
    /// if the unread count is not reset.
    /// </summary>
    /// <returns>The number of unread packets in the log.</returns>
    public int GetUnreadCount()
      {
      int count = 0;
      lock (accessLock)
        {
        count = unreadCount;
        }
      return count;
      }

    /// <summary>
    /// Get all unread packets and reset the unread count.
    /// </summary>
    /// <returns>The packets.</returns>
    public Packet[] GetUnreadPackets()
      {
      Packet[] packets = null;
      lock (accessLock)
        {
        // Reading and resetting under one lock keeps an Add from landing between them and being
        // counted as already read.
        packets = GetPackets(unreadCount);
        unreadCount = 0;
        }
      return packets;
      }

    /// <summary>
    /// Find out if the log has overflowed and lost packets since 
    /// the last check.
    /// </summary>
    /// <returns>true if the log has overflowed and lost packets
    /// since the last check; otherwise false</returns>
    public bool DidLosePackets()
      {
      bool overflow = false;
      lock (accessLock)
        {
        overflow = didLosePackets;
        // Reset the stored value
        didLosePackets = false;
        }
      return overflow;
      }

    /// <summary>
    /// Clear the log.
    /// </summary>
    public void Clear()
      {
      lock (accessLock)
        {
        for (int i = 0; i < list.Length; i++)
          {
          // Dropping the references lets old packets be collected.
          list[i] = null;
          }
        nextPosIdx = 0;
        totalCount = 0;
        unreadCount = 0;
        didLosePackets = false;
        }
      }

    /// <summary>
    /// Get n packets from the log, starting with the most recent packet.
    /// </summary>
    /// <param name="n">The number of packets to get.</param>
    /// <returns>The packets.</returns>
    public Packet[] GetPackets(int n)
      {
      // Don't get more than has been stored
      if (n > listSize)
        {
        n = listSize;
        }

      // Unless n is capped here, slots never written come back as null.
      Packet[] packets = new Packet[n];
      // Packets are copied oldest to newest, ending with the most recent. With listSize 5,
      // nextPosIdx 2 and n 3: j = -1 + 5 = 4, so slots 4, 0, 1 are read.
      int j = nextPosIdx - n;
      if (j < 0)
        {
        j += listSize;
        }
      for (int i = 0; i < n; i++)
        {
        packets[i] = list[j];
        if (++j == listSize)
          {
          j = 0;
          }
        }
      return packets;
      }
    }
}
