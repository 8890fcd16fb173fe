/*
 * Chooses a rendering quality step from recent frame times, where higher steps are cheaper, up to
 * Lowest. Sample keeps a sliding window of about three seconds of frames. It drops one step when
 * the average frame is too slow and raises one step only after sustained calm. The window is
 * cleared after each change, so the next decision waits for a fresh full window.
 */
using System;
using System.Collections.Generic;

namespace HoldTheGate
{
    public sealed class QualitySteps
    {
        public const int Full = 0;
        public const int NoSsao = 1;
        public const int LightShadows = 2;
        public const int LowMsaa = 3;
        public const int Lowest = LowMsaa;

        public const double Window = 3.0;
        public const double DropAbove = 0.018;
        public const double RaiseBelow = 0.013;
        public const double RaiseAfter = 20.0;
        public const double MaxFrame = 0.25;

        public const double CalmLoadShare = 0.75;   // see _dropLoad

        private readonly Queue<double> _dts = new Queue<double>();
        private readonly Queue<double> _works = new Queue<double>();
        /// <summary>
        /// Load recorded when each step was entered by a drop, used to judge calm while at that
        /// step.
        /// </summary>
        private readonly int[] _dropLoad = new int[Lowest + 1];
        private double _sum, _workSum, _good;

        public int Step { get; private set; }

        public double Average { get { return _dts.Count == 0 ? 0 : _sum / _dts.Count; } }

        public int Sample(double dt) { return Sample(dt, -1, -1); }

        // work < 0 = this frame was not timed; load < 0 = unknown.
        public int Sample(double dt, double work, int load)
        {
            // Non-positive frames are ignored entirely.
            if (dt <= 0) return Step;
            if (dt > MaxFrame) dt = MaxFrame;    // stutter faking overload isn't overload

            _dts.Enqueue(dt);
            _sum += dt;
            _works.Enqueue(work);
            if (work >= 0) _workSum += work;
            // Evicts the oldest frames while the rest still span Window, so the retained frames
            // cover just over three seconds.
            while (_dts.Count > 0 && _sum - _dts.Peek() >= Window)
            {
                _sum -= _dts.Dequeue();
                double old = _works.Dequeue();
                if (old >= 0) _workSum -= old;
            }
            if (_sum < Window - 0.003) return Step;   // not a full window yet

            double avg = Average;
            // The test is strictly above: a 0.018 s average holds the step, while 0.02 s drops
            // one. At Lowest the step stays, but calm time still resets.
            if (avg > DropAbove)
            {
                _good = 0;
                if (Step < Lowest)
                {
                    Step++;
                    _dropLoad[Step] = load;           // load at the time of this drop
                    // Clearing forces a fresh full window before the next decision, so the step
                    // falls at most once per window.
                    Clear();
                }
            }
            else if (Calm(avg, load))
            {
                // Calm time accumulates only across consecutive calm frames, since any other frame
                // resets it; twenty seconds of it raises one step.
                _good += dt;
                if (_good >= RaiseAfter && Step > 0) { Step--; Clear(); _good = 0; }
            }
            else _good = 0;
            return Step;
        }

        // Calm: timed work below RaiseBelow when every frame in the window was timed;
        // otherwise load at most CalmLoadShare of the load at the drop; otherwise the wall average.
        private bool Calm(double wallAvg, int load)
        {
            if (_works.Count > 0 && _works.Count == CountWork())
                return _workSum / _works.Count < RaiseBelow;
            // For example, a drop recorded at load 100 counts as calm once the load is at most 75.
            if (load >= 0 && _dropLoad[Step] > 0)
                return load <= _dropLoad[Step] * CalmLoadShare;
            return wallAvg < RaiseBelow;
        }

        private int CountWork() { int n = 0; foreach (double w in _works) if (w >= 0) n++; return n; }

        // the starting step is clamped to Full..Lowest
        public void Reset(int step = Full)
        {
            Step = step < Full ? Full : step > Lowest ? Lowest : step;
            Clear();
            _good = 0;
            // Forgets recorded drop loads, so calm falls back to timing until the next drop.
            Array.Clear(_dropLoad, 0, _dropLoad.Length);
        }

        private void Clear() { _dts.Clear(); _works.Clear(); _sum = _workSum = 0; }
    }
}
