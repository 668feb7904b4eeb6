/*
 * Holds one search rule for backup content: a domain with its match mode, the entry type sought,
 * an optional relative path and the allowed extensions.
 */
using ZALRELIN.Device.IOS.FileProtocol;

namespace ZALRELIN.Device.IOS.Protocols
{
    public class BackupSearchRole
    {
        public BackupSearchRole(string domain, MbdbFileType type, string relativePath, params string[] Extensions)
        {
            this.Domain = domain;
            this.SearchType = type;
            this.RelativePath = relativePath;
            this.Extensions = Extensions;
        }

        /// <summary>
        /// This form always searches for files and leaves RelativePath null; DomainMatchType keeps
        /// its Exact default only in the other constructor.
        /// </summary>
        public BackupSearchRole(string domain, BackupPathMatchType domainMatch, params string[] Extensions)
        {
            this.Domain = domain;
            this.DomainMatchType = domainMatch;
            this.SearchType = MbdbFileType.File;
            this.Extensions = Extensions;
        }
        public string Domain;
        public string RelativePath;
        public string[] Extensions;

        public MbdbFileType SearchType;
        public BackupPathMatchType DomainMatchType = BackupPathMatchType.Exact;
        public BackupPathMatchType PathMatchType;
    }
}
