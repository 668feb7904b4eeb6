namespace ZALRELIN.Models
{
    /// <summary>
    /// Driver settings of BaseConfig.
    /// </summary>
    public class DriversConfig
    {
        private readonly string appleServicePath;

        internal DriversConfig(string appleServicePath)
        {
            this.appleServicePath = appleServicePath;
        }

        /// <summary>
        /// Path of the Apple mobile-device service program (ZALRELIN_APPLE_SERVICE_PATH).
        /// </summary>
        public string AppleServicePath
        {
            get
            {
                return this.appleServicePath;
            }
        }
    }
}
