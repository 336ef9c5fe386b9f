namespace Dratarel.SNav;

/// <summary>
/// Converts raw gyroscope (deg/s) + gravity-inclusive accelerometer (g) into
/// world-frame motion: a low-pass tilt filter isolates gravity so the vertical
/// axis can be identified, and the residual gravity-compensated
/// acceleration is projected onto the horizontal plane to get surge/sway in m/s².
/// </summary>
public sealed class NavMotionConverter
{
    /// <summary>Standard gravity in m/s², used to scale accelerometer readings given in g.</summary>
    public const double G = 9.80665;
    /// <summary>Whether the accelerometer's gravity reading points down; the readings are then negated.</summary>
    public bool GravityReadsDown { get; init; } = true;
    /// <summary>Low-pass time constant for the gravity estimate. Larger = slower tilt tracking = less motion leakage.</summary>
    public double GravityTimeConstantS { get; init; } = 1.0;

    private (double X, double Y, double Z)? gravity;
    private long lastMs;

    public void Reset() { gravity = null; }

    public NavMotionSample Convert(long timeMs, (double X, double Y, double Z) gyroDps, (double X, double Y, double Z) accelG)
    {
        // When GravityReadsDown is set, negating the readings makes the filtered gravity point up,
        // so the normalised vector below is the true vertical and fixes the sign of yaw.
        double sign = GravityReadsDown ? -1.0 : 1.0;
        (double X, double Y, double Z) a = (accelG.X * sign * G, accelG.Y * sign * G, accelG.Z * sign * G);

        // The first sample after construction or Reset seeds the filter with the raw reading
        // unsmoothed. lastMs is not read on that pass.
        var g = gravity ?? a;
        if (gravity.HasValue)
        {
            // Out-of-order timestamps give dt 0, leaving gravity unchanged; gaps longer than 1 s
            // count as 1 s. With a 1.0 s constant, 20 ms gives alpha ≈ 0.0196 and a 1 s gap gives
            // 0.5.
            double dt = Math.Clamp((timeMs - lastMs) / 1000.0, 0.0, 1.0);
            double alpha = dt / (GravityTimeConstantS + dt);
            g = (g.X + (a.X - g.X) * alpha, g.Y + (a.Y - g.Y) * alpha, g.Z + (a.Z - g.Z) * alpha);
        }
        gravity = g;
        lastMs = timeMs;

        double mag = Math.Sqrt(g.X * g.X + g.Y * g.Y + g.Z * g.Z);
        // A near-zero gravity estimate cannot define a vertical, so the sample reports no motion
        // instead of dividing by zero.
        if (mag < 1e-6) return new NavMotionSample(timeMs, 0.0, 0.0, 0.0);
        (double X, double Y, double Z) up = (g.X / mag, g.Y / mag, g.Z / mag);

        // Yaw rate: gyro projected onto the vertical axis.
        double yawRate = gyroDps.X * up.X + gyroDps.Y * up.Y + gyroDps.Z * up.Z;

        // Gravity-compensated linear acceleration.
        (double X, double Y, double Z) linear = (a.X - g.X, a.Y - g.Y, a.Z - g.Z);

        // Horizontal basis from the device X axis projected off vertical.
        double vertical = Dot(linear, up);
        (double X, double Y, double Z) horizontal = (linear.X - vertical * up.X, linear.Y - vertical * up.Y, linear.Z - vertical * up.Z);
        var forward = Flat((1.0, 0.0, 0.0), up);
        (double, double, double) right, fwd;
        // The projected length is the sine of the X axis's angle from vertical. Below 0.3 (about
        // 17.5°) the forward direction becomes unstable.
        if (Len(forward) >= 0.3)
        {
            fwd = Unit(forward);
            right = Cross(up, fwd);
        }
        else
        {
            // Degenerate: device X axis nearly vertical. Device Y becomes the fallback axis.
            right = Unit(Flat((0.0, 1.0, 0.0), up));
            // right × up keeps the same handedness as up × fwd above, so surge and sway signs
            // don't flip when the fallback takes over.
            fwd = Cross(right, up);
        }

        return new NavMotionSample(timeMs, yawRate, Dot(horizontal, fwd), Dot(horizontal, right));
    }

    private static double Dot((double X, double Y, double Z) a, (double X, double Y, double Z) b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    private static double Len((double X, double Y, double Z) a) => Math.Sqrt(Dot(a, a));
    private static (double X, double Y, double Z) Unit((double X, double Y, double Z) a) { var l = Len(a); return (a.X / l, a.Y / l, a.Z / l); }
    private static (double X, double Y, double Z) Flat((double X, double Y, double Z) v, (double X, double Y, double Z) up) { double d = Dot(v, up); return (v.X - d * up.X, v.Y - d * up.Y, v.Z - d * up.Z); }
    private static (double X, double Y, double Z) Cross((double X, double Y, double Z) a, (double X, double Y, double Z) b) => (a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
}
