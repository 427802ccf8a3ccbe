/*
 * Sizes storage and paces uploads from a per-camera rate: PlannedBytes scales a daily byte
 * estimate by cameras, days and a 15% margin, and DelayForBatch turns a batch size into a wait.
 */
namespace Branebex.Agent.Core;

public static class BandwidthPolicy
{
    public const int TargetBitsPerSecondPerCamera = 500_000;
    public const long EstimatedBytesPerCameraDay = 5_400_000_000L;
    public const double PlanningOverhead = 1.15;

    public static long PlannedBytes(int cameraCount, int days)
    {
        return (long)Math.Ceiling(EstimatedBytesPerCameraDay * Math.Max(0, cameraCount) * Math.Max(0, days) * PlanningOverhead);
    }

    public static TimeSpan DelayForBatch(long bytes, int cameraCount)
    {
        if (bytes <= 0 || cameraCount <= 0)
        {
            return TimeSpan.FromSeconds(1);
        }

        // E.g. 1,000,000 bytes for 2 cameras gives 125,000 bytes/s, so 8,000 ms, inside the
        // 750–60,000 ms clamp.
        double targetBytesPerSecond = TargetBitsPerSecondPerCamera / 8.0 * cameraCount;
        double milliseconds = Math.Ceiling(bytes / targetBytesPerSecond * 1_000);
        return TimeSpan.FromMilliseconds(Math.Clamp(milliseconds, 750, 60_000));
    }
}
