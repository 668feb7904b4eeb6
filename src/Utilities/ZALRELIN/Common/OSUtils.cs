using System;

namespace ZALRELIN.Common
{
    public static class OSUtils
    {
        public static bool IsWindows
        {
            get
            {
                return OperatingSystem.IsWindows();
            }
        }

        public static bool IsMacOSX
        {
            get
            {
                return OperatingSystem.IsMacOS();
            }
        }

        public static bool IsAndroid
        {
            get
            {
                return OperatingSystem.IsAndroid();
            }
        }
    }
}
