namespace Launcher.Code.Utils
{
    using System;

    public static class CommonUtil
    {
        public static string GetProgress_MB(long progress, long total)
        {
            double p_ = (double)progress / 1048576;
            p_ = Math.Ceiling(p_ * 1000);
            p_ /= 1000;

            double t_ = (double)total / 1048576;
            t_ = Math.Floor(t_ * 1000);
            t_ /= 1000;

            return $"{p_:0.000}M/{t_:0.000}M";
        }
    }
}
