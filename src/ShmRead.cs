/*
 * Read-only snapshot that pairs a list of positions and a list of closes with the time At they
 * were read; the lists are stored by reference, not copied.
 */
using System;
using System.Collections.Generic;

namespace CopyTradeMonitor
{
    public class ShmRead
    {
        public readonly List<ShmPosition> PosList;
        public readonly List<ShmClose> Closes;
        public readonly DateTime At;
        public ShmRead(List<ShmPosition> posList, List<ShmClose> closes, DateTime at)
        { PosList = posList; Closes = closes; At = at; }
    }
}
