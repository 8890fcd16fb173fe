/*
 * Picks a quality level from 0 to 3 from measured frame times. Sample keeps a sliding window of
 * about three seconds of frame times, each capped at 250ms. Once the window is full, a mean above
 * DropAbove lowers the level. A mean below RaiseBelow, held for RaiseAfter seconds of frames,
 * raises it. Every change, and every Set, empties the window so the new level is judged on new
 * frames.
 */
using System.Collections.Generic;

namespace BelreLio.Kit.Core
{
    // Settled, not felt — the window's mean drives the level, never one frame.
    public sealed class AutoQuality
    {
        public const int Low = 0, Ultra = 3;
        public const double Window = 3.0;

        // Under 50fps for three seconds.
        public const double DropAbove = 0.020;
        // Over 70fps, twenty seconds running.
        public const double RaiseBelow = 1.0 / 70.0;
        public const double RaiseAfter = 20.0;

        public int Level { get; private set; }
        public double Average => _dts.Count > 0 ? _sum / _dts.Count : 0;

        private readonly Queue<double> _dts = new Queue<double>();
        private double _sum;
        /// <summary>
        /// Seconds of frames counted while the window's mean stays below RaiseBelow.
        /// </summary>
        private double _good;

        /// <summary>
        /// Starts at level 2 unless told otherwise, clamped to 0..3.
        /// </summary>
        public AutoQuality(int level = 2) => Level = Clamp(level);

        // Returns the level after taking one frame time.
        public int Sample(double dt)
        {
            // Zero or negative times are ignored.
            if (dt <= 0) return Level;
            if (dt > 0.25) dt = 0.25;        // a hitch contributes 250ms, not 2s, to the mean
            _dts.Enqueue(dt);
            _sum += dt;
            while (_sum - _dts.Peek() >= Window) _sum -= _dts.Dequeue();
            // After a start or reset, nothing changes until about three seconds of frames have
            // arrived. At 60fps that is about 180 frames.
            if (_sum < Window * 0.999) return Level;   // the window is not full yet

            var avg = Average;
            if (avg > DropAbove)
            {
                _good = 0;
                // At Low the level stays put, and the full window keeps sliding.
                if (Level > Low) { Level--; Reset(); }
            }
            else if (avg < RaiseBelow)
            {
                _good += dt;
                // A raise needs the window filled again (about 3s) plus 20 good seconds, so at
                // least 23s pass between raises. At Ultra the count keeps growing without effect.
                if (_good >= RaiseAfter && Level < Ultra)
                {
                    Level++;
                    Reset(); _good = 0;
                }
            }
            else _good = 0;                  // between the two — stay, and forget the streak

            return Level;
        }

        public void Set(int level)
        {
            Level = Clamp(level);
            Reset();
            _good = 0;
        }

        private void Reset()
        {
            _dts.Clear();
            _sum = 0;
        }

        private static int Clamp(int l) => l < Low ? Low : l > Ultra ? Ultra : l;
    }
}
