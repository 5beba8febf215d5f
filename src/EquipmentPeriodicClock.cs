/*
 * A repeating timer. Its first eligible tick only arms it, and an ineligible tick or a
 * non-positive interval disarms it.
 */
using UnityEngine;

namespace LabScavs
{
    public sealed class EquipmentPeriodicClock
    {
        double due = double.NaN;
        public void Reset() => due = double.NaN;
        public bool Tick(double now, double interval, bool eligible)
        {
            if (!eligible || interval <= 0) { Reset(); return false; }
            if (double.IsNaN(due)) { due = now + interval; return false; }
            if (now + 1e-8 < due) return false;
            // Reschedules from now, not from the old due time. Example: interval 2, armed at 0,
            // fired at 2.5, next due at 4.5.
            due = now + interval;
            return true;
        }
    }
}
