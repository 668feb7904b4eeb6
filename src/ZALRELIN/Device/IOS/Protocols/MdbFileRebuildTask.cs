using System;
using System.Collections.Generic;
using ZALRELIN.Common;

namespace ZALRELIN.Device.IOS.Protocols
{
    /// <summary>
    /// Writes a new Manifest.db holding the given records: the Manifest.db counterpart of MbdbFileRebuildTask.
    /// </summary>
    internal class MdbFileRebuildTask : AsyncTask
    {
        private readonly IMutableFileInfo manifestDbFileInfo;
        private readonly ICollection<MBFileRecord> files;
        private readonly bool resortFiles;

        public MdbFileRebuildTask(IMutableFileInfo manifestDbFileInfo, ICollection<MBFileRecord> files, bool resortFiles)
        {
            this.manifestDbFileInfo = manifestDbFileInfo;
            this.files = files;
            this.resortFiles = resortFiles;
        }

        protected override bool OnWork(object workUserState)
        {
            Loger.Trace(string.Format("Rebuild Manifest.db Start, files:{0}", this.files.Count));
            IEnumerable<MBFileRecord> records = this.files;
            if (this.resortFiles)
            {
                List<MBFileRecord> sorted = new List<MBFileRecord>(this.files);
                sorted.Sort(DomainCompare);
                records = sorted;
            }

            try
            {
                if (this.manifestDbFileInfo.Exists)
                {
                    this.manifestDbFileInfo.Delete();
                }
                bool written;
                using (BackupManifestSQLite db = new BackupManifestSQLite(this.manifestDbFileInfo.FullName, true))
                {
                    written = db.UpdateItems(records);
                }
                Loger.Trace("Rebuild Manifest.db Finished.");
                return written && !this.IsCancelled;
            }
            catch (Exception ex)
            {
                Loger.WriteLine("Rebuild Manifest.db Error: ", ex);
                this.manifestDbFileInfo.SafeDelete();
                throw;
            }
        }

        private static int DomainCompare(MBFileRecord a, MBFileRecord b)
        {
            int result = string.CompareOrdinal(a.Domain, b.Domain);
            if (result == 0)
            {
                result = string.CompareOrdinal(a.Path, b.Path);
            }
            return result;
        }
    }
}
