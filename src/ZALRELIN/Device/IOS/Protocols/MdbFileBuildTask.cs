using System;
using ZALRELIN.Common;

namespace ZALRELIN.Device.IOS.Protocols
{
    /// <summary>
    /// Creates a new Manifest.db: the Manifest.db counterpart of MbdbFileBuildTask, which writes an mbdb without records.
    /// </summary>
    internal class MdbFileBuildTask : AsyncTask
    {
        private readonly AMDevice device;
        private readonly IMutableFileInfo manifestDbFileInfo;
        private readonly bool buildEmptydb;

        public MdbFileBuildTask(AMDevice device, IMutableFileInfo manifestDbFileInfo, bool buildEmptydb)
        {
            this.device = device;
            this.manifestDbFileInfo = manifestDbFileInfo;
            this.buildEmptydb = buildEmptydb;
        }

        protected override bool OnWork(object workUserState)
        {
            Loger.WriteLine(string.Format("Build Manifest.db Start ({0}, empty: {1})", this.device.UDID, this.buildEmptydb), LogLevel.Information);
            try
            {
                if (this.manifestDbFileInfo.Exists)
                {
                    this.manifestDbFileInfo.Delete();
                }
                // opening with create lays out the Files and Properties tables; no record is written
                using (BackupManifestSQLite db = new BackupManifestSQLite(this.manifestDbFileInfo.FullName, true))
                {
                    db.Clear();
                }
                Loger.WriteLine("Build Manifest.db Finished.", LogLevel.Information);
                return !this.IsCancelled;
            }
            catch (Exception ex)
            {
                Loger.WriteLine("Build Manifest.db Error: ", ex);
                this.manifestDbFileInfo.SafeDelete();
                throw;
            }
        }
    }
}
