using System;

namespace ZALRELIN.Common
{
    public class Network
    {
        private static readonly Network instance = new Network();

        private Network()
        {
        }

        public static Network Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// True on macOS 11 (Big Sur) and later.
        /// </summary>
        public bool MacOSBigSurMode
        {
            get
            {
                return OperatingSystem.IsMacOSVersionAtLeast(11);
            }
        }
    }
}
