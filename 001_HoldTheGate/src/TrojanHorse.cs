/*
 * Moves a shared objective along the line between the two gates according to which side has more
 * living fighters near it. Reaching either end latches ReachedGate and stops further movement.
 */
using System;

namespace HoldTheGate
{
    public sealed class TrojanHorse
    {
        public const double Radius = 8.0;
        public const double SpeedPerUnit = 0.004;
        public const double MaxSpeed = 0.03;

        public double Pos;                  // −1 = olympus gate, +1 = hades gate
        public Side ReachedGate;

        public void Step(double dt, Arena a)
        {
            if (ReachedGate != Side.None || dt <= 0) return;
            // The centre is the Hades citadel's X scaled by Pos, and fighters count if they are
            // within Radius of that point in the X-Z plane.
            double cx = Pos * a.CitadelOf(Side.Hades).X;
            int o = 0, h = 0;
            foreach (var f in a.Fighters)
            {
                if (!f.Alive) continue;
                double dx = f.X - cx;
                if (dx * dx + f.Z * f.Z > Radius * Radius) continue;
                if (f.Side == Side.Olympus) o++;
                else if (f.Side == Side.Hades) h++;
            }
            int diff = o - h;
            if (diff == 0) return;
            // The net majority sets the speed: 3 Olympus against 1 Hades moves 0.008 per second
            // toward +1, and eight or more extra fighters reach MaxSpeed.
            double speed = Math.Min(MaxSpeed, Math.Abs(diff) * SpeedPerUnit);
            Pos += (diff < 0 ? -1 : 1) * speed * dt;
            if (Pos <= -1) { Pos = -1; ReachedGate = Side.Olympus; }
            else if (Pos >= 1) { Pos = 1; ReachedGate = Side.Hades; }
        }
    }
}
