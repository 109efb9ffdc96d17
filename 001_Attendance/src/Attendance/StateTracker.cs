using System.Collections.Generic;

namespace Attendance
{
    public sealed class StateTracker
    {
        // Crowd counter per area, kept in memory only.
        private readonly Dictionary<int, (System.DateTime lastIncrementUtc, bool isOut, System.DateTime? outResetUtc)> crowds = new();

        // Last count time per door device, kept in memory only.
        private readonly Dictionary<int, System.DateTime> flow = new();

        // State per lamp; null means nothing has been sent yet.
        private bool?[] lamps = System.Array.Empty<bool?>();

        // Alert run per door.
        private readonly Dictionary<int, AlertEvent> redRuns = new();

        /// <summary>
        /// No initializer, so this stays null until Flames is set; readers must check for null.
        /// </summary>
        private global::Core.CellGrid[] flames;

        // Fire state per device, kept in memory only.
        private readonly Dictionary<int, global::Core.FireState> fires = new();

        /// <summary>
        /// Returns the live dictionary, not a copy, so callers edit the tracked state directly.
        /// </summary>
        public Dictionary<int, (System.DateTime lastIncrementUtc, bool isOut, System.DateTime? outResetUtc)> Crowds
        {
            get { return crowds; }
        }

        public Dictionary<int, System.DateTime> Flow
        {
            get { return flow; }
        }

        public bool?[] Lamps
        {
            get { return lamps; }
            // Replaces the whole array; a reference taken earlier from the getter keeps pointing
            // at the old one.
            set { lamps = value; }
        }

        public Dictionary<int, AlertEvent> RedRuns
        {
            get { return redRuns; }
        }

        public global::Core.CellGrid[] Flames
        {
            get { return flames; }
            set { flames = value; }
        }

        public Dictionary<int, global::Core.FireState> Fires
        {
            get { return fires; }
        }
    }
}
