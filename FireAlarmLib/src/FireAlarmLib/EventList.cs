/*
 * Keeps the most recent events in a fixed-size ring buffer. The monitor thread adds events and
 * callers read them, and every access goes through one lock. Alongside the ring it tracks how many
 * slots are filled, how many events arrived since the last read, and how many since the last Reset
 * event; each count stops at the buffer size. Every read returns events oldest first and marks all
 * of them as read.
 */
namespace AD300A
{
    class EventList
    {
        Event[] list = null;
        int listSize = 0;
        /// <summary>
        /// The slot the next Add writes to; it is also one past the newest event, which GetEvents
        /// counts back from.
        /// </summary>
        int nextPosIdx = 0;
        int totalCount = 0;
        int unreadCount = 0;
        int resetCount = 0;
        bool didLoseEvents = false;
        object accessLock = new object();

        public EventList(int size) {
            list = new Event[size];
            listSize = size;
        }

        public void Add(Event evt)
        {
            lock (accessLock)
            {
                list[nextPosIdx] = evt;

                nextPosIdx++;
                if (nextPosIdx >= listSize)
                    nextPosIdx = 0;

                if (totalCount < listSize)
                    totalCount++;

                // When unreadCount already equals the size, this Add overwrites an event nobody
                // has read. The loss flag then stays raised until DidLoseEvents reports and clears
                // it.
                if (unreadCount < listSize)
                    unreadCount++;
                else
                    didLoseEvents = true;

                // A Reset event restarts the count at 1, so GetEventsFromReset includes the Reset
                // itself.
                if (evt.etype == Event.ETypes.Reset) {
                    resetCount = 1;
                } else if (resetCount < listSize) {
                    resetCount++;
                }
            }
        }

        public int GetTotalCount()
        {
            int count = 0;
            lock (accessLock)
            {
                count = totalCount;
            }
            return count;
        }

        public int GetUnreadCount()
        {
            int count = 0;
            lock (accessLock)
            {
                count = unreadCount;
            }
            return count;
        }

        public int GetResetCount()
        {
            int count = 0;
            lock (accessLock) {
                count = resetCount;
            }
            return count;
        }

        public bool DidLoseEvents()
        {
            bool state = false;
            lock (accessLock)
            {
                state = didLoseEvents;
                didLoseEvents = false;
            }
            return state;
        }

        public Event[]GetAllEvents()
        {
            Event[] evts = null;
            lock (accessLock)
            {
                evts = GetEvents(totalCount);
                unreadCount = 0;
            }
            return evts;
        }

        public Event[] GetUnreadEvents()
        {
            Event[] evts = null;
            lock (accessLock)
            {
                evts = GetEvents(unreadCount);
                unreadCount = 0;
            }
            return evts;
        }

        public Event[] GetEventsFromReset()
        {
            Event[] evts = null;
            lock (accessLock)
            {
                evts = GetEvents(resetCount);
                unreadCount = 0;
            }
            return evts;
        }

        private Event[] GetEvents(int n)
        {
            if (n > listSize)
                n = listSize;

            Event[] evts = new Event[n];

            // Starts n slots behind the write position and wraps: size 5, nextPosIdx 2 and n 4
            // give start 3 and read slots 3, 4, 0, 1.
            int pos = nextPosIdx - n;
            if (pos < 0)
                pos += listSize;
            
            for (int i = 0; i < n; i++)
            {
                evts[i] = list[pos];
                pos++;
                if (pos >= listSize)
                    pos = 0;
            }

            return evts;
        }
    }
}
