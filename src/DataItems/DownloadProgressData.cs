/*
 * Carries a download's progress and speed and formats each for display.
 */
namespace AIDesktopTools.DataItems
{
    public class DownloadProgressData
    {
        public double progress { get; set; }
        public double speed { get; set; }
        public string tag { get; set; } = "";

        public string GetSpeedString()
        {
            // speed is read as KB/s and divided by 1024 per unit step, e.g. 2048 gives "2.00
            // MB/s".
            if (speed < 1024)
            {
                return $"{speed:F2} KB/s";
            }
            else if (speed < 1024 * 1024)
            {
                var speedInMB = speed / 1024;
                return $"{speedInMB:F2} MB/s";
            }
            else
            {
                var speedInGB = speed / (1024 * 1024);
                return $"{speedInGB:F2} GB/s";
            }
        }

        public string GetProgressString()
        {
            // progress is printed as given, so 45.5 becomes "45.50%".
            return $"{progress:F2}%";
        }

    }
}
