using System;

namespace Lorrotia.Core.Characters
{
    /// <summary>One of a character's numeric stats, such as Health, with a limit it cannot rise above.</summary>
    public sealed class Vital
    {
        public int Current { get; set; }
        public int Max { get; set; }

        /// <summary>
        /// This constructor does no clamping, and the public setters do none either.
        /// </summary>
        public Vital() { }

        /// <summary>A bar with Current held in range.</summary>
        public Vital(int current, int max)
        {
            // A negative max becomes 0, so the clamp below always has min no greater than max. For
            // example, Vital(30, 20) gives 20 of 20.
            Max = Math.Max(0, max);
            Current = Math.Clamp(current, 0, Max);
        }

        /// <summary>How full the bar is, between 0 and 1.</summary>
        public float Fraction => Max <= 0 ? 0f : (float)Current / Max;

        /// <summary>
        /// Changes Current by delta, staying within 0..Max.
        /// Returns the amount actually gained or lost -- less than requested
        /// if the bar ran into an end, and zero if it was already there.
        /// </summary>
        public int Adjust(int delta)
        {
            int before = Current;
            Current = Math.Clamp(Current + delta, 0, Max);
            // For example, Current 15, Max 20 and delta +10 gives Current 20 and returns 5.
            return Current - before;
        }
    }
}
