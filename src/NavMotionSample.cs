namespace Dratarel.SNav;

/// <summary>
/// One gyro/accelerometer sample for the streaming endpoint: the time in milliseconds,
/// the yaw rate in degrees per second, and the acceleration along the device's x and y axes.
/// </summary>
public record struct NavMotionSample(long TimeMs, double YawRateDps, double AccelX, double AccelY);
