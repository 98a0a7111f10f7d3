/*
 * Formats byte counts as megabyte text for download progress.
 */
namespace Launcher.Code.Utils
{
    using System;

    public static class CommonUtil
    {
        public static string GetProgress_MB(long progress, long total)
        {
            double progressMB = (double)progress / 1048576;
            // Progress rounds up and total rounds down to three decimals, so one byte of 2 MiB
            // shows "0.001M/2.000M".
            progressMB = Math.Ceiling(progressMB * 1000);
            progressMB /= 1000;

            double totalMB = (double)total / 1048576;
            totalMB = Math.Floor(totalMB * 1000);
            totalMB /= 1000;

            return $"{progressMB:0.000}M/{totalMB:0.000}M";
        }
    }
}
