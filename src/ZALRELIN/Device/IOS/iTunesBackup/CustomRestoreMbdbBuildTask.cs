/*
 * Builds a reduced backup manifest for a selective restore. CustomRestoreFilter reads every record
 * of Manifest.mbdb, or of Manifest.db when the former is absent, and turns the chosen
 * CustomContentTypes flags into four things: add rules, delete rules, exact app domains and a list
 * of database file names. When it runs, it passes each matching record whose backing file exists
 * to the base class's AddSqliteRecord, AddFileRecord and AddDir, using FilterRecords as the
 * dictionary given to SetMbdbRecordProperties. All rules are built in the constructor, so the
 * selection is fixed at creation and OnWork only applies it. CustomRestoreMbdbBuildTask chains the
 * filter with iTunesBackupFilesBuildTask, which receives the filtered records.
 */
#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.IO;
using ZALRELIN.Common;
using ZALRELIN.Common.Data;
using ZALRELIN.Device.IOS.Protocols;

namespace ZALRELIN.Device.IOS.iTunesBackup
{
    /// <summary>
    /// 按类别过滤产生新的mbdb
    /// </summary>
    internal class CustomRestoreFilter : MbdbBuildTask
    {
        /// <summary>
        /// GetMbdbRecords replaces this whole dictionary with the manifest's file table. When
        /// neither manifest file exists it stays the empty dictionary made in the constructor, and
        /// OnWork then selects nothing.
        /// </summary>
        private Dictionary<string,MBFileRecord> Records = null;                 //源文件记录
        /// <summary>
        /// Cleared at the start of every OnWork and handed to SetMbdbRecordProperties before
        /// records are added; FilterRecords exposes this same instance.
        /// </summary>
        private Dictionary<string, MBFileRecord> filterRecords = null;          //过滤后的记录
        /// <summary>
        /// Each rule is a case-insensitive substring test. A record that matches any one of them
        /// becomes a candidate, unless a delete rule vetoes it.
        /// </summary>
        private List<FilterRule> AddFiltersList = null;                         //增加过滤器
        /// <summary>
        /// One matching rule removes a record from the domain/add branch only. The rules are not
        /// scoped to the content type that created them, so they apply to records of every domain.
        /// </summary>
        private List<FilterRule> DelFiltersList = null;                         //删除过滤器
        /// <summary>
        /// IsFilterSqliteDB compares these entries case-insensitively with both the device-side
        /// file name and the local backup file name. The same entry can appear twice, for example
        /// when Photos and Location are both selected.
        /// </summary>
        private List<string> DBNameList = null;                                 //数据源文件列表
        /// <summary>
        /// Used as a set: only the keys are looked up, by exact and case-sensitive match, and every
        /// value is an empty string.
        /// </summary>
        private Dictionary<string, string> DicAppDomain = null;                 //AppDomain列表
        private string       ManifestPath = null;                               //Manifest.mbdb/Manifest.db文件路径
        private string       BackupPath = null;
        private CustomContentTypes Kinds = CustomContentTypes.None;             //还原备份内类别
        /// <summary>
        /// Set to true whenever Manifest.mbdb is absent, even when Manifest.db is missing too. It
        /// decides whether the purplebuddy records are kept, whether the Library/Reminders rule is
        /// added and whether the Notes OfflineCache rule is skipped.
        /// </summary>
        private bool bManifestDB = false;
        /// <summary>
        /// Each of these domain names is used twice: as a substring Domain add rule, and as an
        /// exact key in DicAppDomain.
        /// </summary>
        private static string WeChatAppDomain = "AppDomain-com.tencent.xin";
        private static string WeChatAppGroupDomain = "AppDomainGroup-group.com.tencent.xin";
        private static string ViberAppDomainName = "AppDomain-com.viber";
        private static string ViberAppDomainNameContainer = "AppDomainGroup-group.viber.share.container";
        private static string LineAppGroupDomain = "AppDomainGroup-group.com.linecorp.line";
        private static string LineAppDomain = "AppDomain-jp.naver.line";
        private static string LineDomainIntentsExtension = "AppDomainPlugin-jp.naver.line.IntentsExtension";
        private static string LineDomainScreenSharing = "AppDomainPlugin-jp.naver.line.ScreenSharing";
        private static string LineDomainShare = "AppDomainPlugin-jp.naver.line.Share";
        private static string LineDomainKeepAction = "AppDomainPlugin-jp.naver.line.KeepAction";
        private static string LineDomainNotificationContentExtension = "AppDomainPlugin-jp.naver.line.NotificationContentExtension";
        private static string LineDomainGroupsharelinecorp = "AppDomainGroup-group.share.com.linecorp.line";
        private static string WhatsAppAppDomain = "AppDomain-net.whatsapp.WhatsApp";
        private static string WhatsAppGroupDomain = "AppDomainGroup-group.net.whatsapp.WhatsApp.shared";
        private static string WhatsAppBusinessAppDomain = "AppDomain-net.whatsapp.WhatsAppSMB";
        private static string WhatsAppBusinessGroupDomain = "AppDomainGroup-group.net.whatsapp.WhatsAppSMB.shared";
        private static string KikAppGroupDomain = "AppDomainGroup-group.com.kik.chat";
        private static string KikAppDomain = "AppDomain-com.kik.chat";

        /// <summary>
        /// 类构造
        /// </summary>
        /// <param name="BackupPath">备份路径</param>
        /// <param name="Kinds">备份类型</param>
        /// <param name="completed">完成委托</param>
        /// <param name="userState">用户数据</param>
        public CustomRestoreFilter(string BackupPath, CustomContentTypes Kinds, SyncCompletedHandler completed, object userState)
            : base(new MutableDirectoryInfo(BackupPath), completed, userState)
        {
            this.Kinds = Kinds;
            this.Records = new Dictionary<string, MBFileRecord>();
            this.filterRecords = new Dictionary<string, MBFileRecord>();
            this.AddFiltersList = new List<FilterRule>();
            this.DelFiltersList = new List<FilterRule>();
            this.DBNameList = new List<string>();
            this.DicAppDomain = new Dictionary<string, string>();
            // Init reads the manifest and fills the rule lists immediately, so BackupPath and
            // every collection above must be assigned before it is called.
            this.BackupPath = BackupPath;
            this.Init();
        }

        /// <summary>
        /// 初始化过滤规则,通过该接口获取记录再调用基类的创建mbdb接口
        /// </summary>
        /// <returns></returns>
        private void Init()
        {
            bManifestDB = false;
            // Manifest.mbdb is preferred. The fallback to Manifest.db sets bManifestDB without
            // checking that Manifest.db exists.
            this.ManifestPath = Path.Combine(this.BackupPath, "Manifest.mbdb");
            if (!File.Exists(this.ManifestPath))
            {
                this.ManifestPath = Path.Combine(this.BackupPath, "Manifest.db");
                bManifestDB = true;
            }
            // The order matters. GetMbdbRecords needs ManifestPath, and InitCustomContent reads
            // the bManifestDB value set above. InitAppDomain clears DicAppDomain but not the rule
            // lists or DBNameList, so a second call would duplicate the rules.
            this.GetMbdbRecords();
            this.InitAppDomain();
            this.InitCustomContent();
        }

        /// <summary>
        /// 线程函数及过滤记录函数
        /// </summary>
        /// <param name="userstate">线程参数</param>
        /// <returns>是否执行成功</returns>
        protected override bool OnWork(object userstate)
        {
            // Clearing first means a repeated run does not keep records from an earlier pass.
            this.filterRecords.Clear();
            // The base class receives the manifest kind and the output dictionary before
            // GetFilterMbdbRecord adds any record.
            this.SetMbdbRecordProperties(bManifestDB,this.filterRecords);
            this.GetFilterMbdbRecord();
            return true;
        }

        /// <summary>
        /// 检查备份中的文件是否存在
        /// </summary>
        /// <param name="record"></param>
        /// <returns>true-存在，false-不存在</returns>
        private bool IsBackupFileExist(MBFileRecord record)
        {
            // Starts as true so that folders count as present without any disk check. Any
            // exception from the path lookup or the existence test is logged and treated as a
            // missing file.
            bool ret = true;
            try
            {
                if (record.FileType != MbdbFileType.Folder && !File.Exists(this.GetLocalBackupFilePath(record.Key)))
                {
                    ret = false;
                    Loger.WriteLine(string.Format("Domain: {0} --- Path: {1} is not exsit", record.Domain, record.Path), LogLevel.Warning);
                }
            }
            catch (Exception ex)
            {
                Loger.WriteLine("IsBackupFileExist failed: ",ex);
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// 获取Manifest.mbdb(Manifest.db)中所有记录
        /// </summary>
        private void GetMbdbRecords()
        {
            // When the chosen manifest path does not exist, Records is left as it was, which after
            // construction is an empty dictionary.
            if (File.Exists(ManifestPath))
            {
                Records.Clear();
                using (var mbdbDB = BackupManifestDB.Create(ManifestPath, false))
                {
                    // The Files reference is taken while the manifest is open, and the dictionary
                    // it refers to is kept after the using block disposes the manifest object.
                    this.Records = mbdbDB.Files;
                }
            }
        }

        /// <summary>
        /// 获取过滤后的记录
        /// </summary>
        private void GetFilterMbdbRecord()
        {
            if (Records != null && Records.Count > 0)
            {
                foreach (var item in this.Records)
                {
                    // Because && binds tighter than ||, this reads IsPurplebuddy ||
                    // IsFilterSqliteDB || ((IsNeedDomain || IsAdd) && !IsDel), so delete rules
                    // veto only the domain/add branch. For example, with Line selected a
                    // Line.sqlite record is vetoed by the ".sqlite" delete rule. It is still kept,
                    // because its name is in DBNameList and it opens as SQLite.
                    if (IsPurplebuddy(item.Value) || IsFilterSqliteDB(this.GetLocalBackupFilePath(item.Value.Key), item.Value.Path) || (IsNeedDomain(item.Value.Domain) || IsAdd(item.Value)) && !IsDel(item.Value))
                    {
                        // A record whose local backup file is missing is skipped entirely,
                        // including the AddDir call.
                        if (IsBackupFileExist(item.Value))
                        {
                            MBFileRecord temprecord = item.Value;
                            bool bEncrypted = false;
                            // The SQLite branch needs four things: a non-folder record, a DB-list
                            // match, a path that is not a -wal or -shm companion, and
                            // IsEncryptedDB returning false while setting bEncrypted to true.
                            // Short-circuiting means IsEncryptedDB runs only when the earlier
                            // tests pass. Every other non-folder record goes to AddFileRecord.
                            if (temprecord.FileType != MbdbFileType.Folder
                                && IsFilterSqliteDB(GetLocalBackupFilePath(temprecord.Key), temprecord.Path)
                                && (!temprecord.Path.EndsWith("-wal")
                                && !temprecord.Path.EndsWith("-shm")) && !SqliteHelper.IsEncryptedDB(GetLocalBackupFilePath(temprecord.Key), out bEncrypted) && bEncrypted)
                            {
                                // The last argument is true exactly when the record carries a
                                // non-empty DataHash.
                                AddSqliteRecord(temprecord.Domain, temprecord.Key, temprecord.Path, string.IsNullOrEmpty(temprecord.DataHash) ? false : true);
                            }
                            else if (temprecord.FileType != MbdbFileType.Folder)
                            {
                                Loger.WriteLine("AddFileRecord: " + temprecord.Key + @", Path:" + temprecord.Path, LogLevel.Warning);
                                // This is the same identifier as the MDMFile add rule, but here it
                                // is compared with FileId, whereas rules compare against Key.
                                // Matching records get Flags, NeedFlags and GroupId overwritten
                                // before they are added.
                                if (temprecord.FileId.Equals("1e6c0783f9b33d00b152067a0661c8fc8841073f", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    temprecord.Flags = 0;
                                    temprecord.NeedFlags = true;
                                    temprecord.GroupId = -2;
                                }
                                AddFileRecord(temprecord, true);
                            }

                            // Runs for every kept record, folders included, each time with a new
                            // empty dictionary.
                            AddDir(temprecord.Domain,temprecord.Path, new Dictionary<string, string>());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 检测是有有PC标识记录，有返回TRUE
        /// </summary>
        /// <param name="record"></param>
        /// <returns></returns>
        private bool IsPurplebuddy(MBFileRecord record)
        {
            bool ret = false;
            // Applies only to Manifest.db backups. It keeps the HomeDomain root (null or empty
            // path), Library, Library/Preferences and any path containing
            // com.apple.purplebuddy.plist, whatever Kinds holds. Because of the operator order in
            // GetFilterMbdbRecord, these records also bypass delete rules.
            if (bManifestDB && record.Domain == "HomeDomain")
            {
                if (string.IsNullOrEmpty(record.Path) || record.Path == "Library" || record.Path == "Library/Preferences" || record.Path.Contains("com.apple.purplebuddy.plist"))
                {
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// 检查AppDomain是否需要过滤获取
        /// </summary>
        /// <param name="domain">AppDomain</param>
        /// <returns></returns>
        private bool IsNeedDomain(string domain)
        {
            string str = String.Empty;
            // An exact dictionary key lookup, unlike the substring Domain rules; the value read
            // into str is discarded.
            return this.DicAppDomain.TryGetValue(domain,out str);
        }

        /// <summary>
        /// 创建过滤规则
        /// </summary>
        /// <param name="type">匹配类型</param>
        /// <param name="value">匹配字符串</param>
        /// <param name="kind">过滤筛选方式</param>
        private void CreateFilterRule(FilterType type,string value,FilterKind kind)
        {
            FilterRule rule = new FilterRule();
            rule.type = type;
            rule.value = value;
            rule.kind = kind;
            // Kinds other than Add and Del are dropped silently. The rule's kind field repeats
            // what membership in one of the two lists already decides.
            if (kind == FilterKind.Add)
            {
                this.AddFiltersList.Add(rule);
            }
            else if (kind == FilterKind.Del)
            {
                this.DelFiltersList.Add(rule);
            }
        }

        /// <summary>
        /// 创建过滤规则
        /// </summary>
        /// <param name="type"></param>
        /// <param name="values"></param>
        /// <param name="kind"></param>
        private void CreateFilterRule(FilterType type, string[] values, FilterKind kind)
        {
            // A null or empty array adds no rules.
            if (values != null && values.Length > 0)
            {
                foreach (var item in values)
                {
                    CreateFilterRule(type, item, kind);
                }
            }
        }

        /// <summary>
        /// 初始化自定义还原文件记录
        /// </summary>
        private void InitCustomContent()
        {
            // Each selected flag adds rules and, for most flags, DBNameList names. FileID rules
            // test Key and RelativePath rules test Path, both by case-insensitive substring. The
            // flags are checked independently, so any combination adds the union of their rules.
            if ((this.Kinds & CustomContentTypes.Contacts) == CustomContentTypes.Contacts)
            {
                CreateFilterRule(FilterType.FileID, new string[] { @"31bb7ba8914766d4ba40d6dfb6113c8b614be442" }, FilterKind.Add);
                this.DBNameList.Add(@"31bb7ba8914766d4ba40d6dfb6113c8b614be442");
            }
            if ((this.Kinds & CustomContentTypes.Messages) == CustomContentTypes.Messages)
            {
                // Being a substring test, "Library/SMS" also matches every deeper path, such as
                // "Library/SMS/Attachments/..."; the database name added below lets the message
                // database also qualify through IsFilterSqliteDB.
                CreateFilterRule(FilterType.RelativePath, new string[]{ @"Library/SMS"}, FilterKind.Add);
                this.DBNameList.Add(@"3d0d7e5fb2ce288813306e4d4636395e047a3d28");
            }  
            if ((this.Kinds & CustomContentTypes.CallLogs) == CustomContentTypes.CallLogs)
            {
                CreateFilterRule(FilterType.RelativePath, new string[] { @"Library/CallHistoryDB", @"Library/CallHistory" }, FilterKind.Add);
                this.DBNameList.Add(@"5a4935c78a5255723f707230a451d79c540d2741");
                this.DBNameList.Add(@"2b2b0084a1bc3a5ac8c27afdf14afb42c61a19ca");
            }
            // Either Calendar or Reminders adds the Library/Calendar rule. IsFilterSqliteDB also
            // keeps every existing Library/Reminders path whenever Reminders is set, whatever the
            // manifest kind.
            if ((this.Kinds & CustomContentTypes.Calendar) == CustomContentTypes.Calendar || (this.Kinds & CustomContentTypes.Reminders) == CustomContentTypes.Reminders)
            {
                CreateFilterRule(FilterType.RelativePath, new string[] { @"Library/Calendar" }, FilterKind.Add);
                this.DBNameList.Add(@"2041457d5fe04d39d0ab481178355df6781e6858");
                this.DBNameList.Add(@"22b5fb3c3890cfc5cee685c923922e8ebe8ee9fd");
            }
            // The Library/Reminders add rule is created only for Manifest.db backups.
            if ((this.Kinds & CustomContentTypes.Reminders) == CustomContentTypes.Reminders && bManifestDB)
            {
                CreateFilterRule(FilterType.RelativePath, new string[] { @"Library/Reminders" }, FilterKind.Add);
            }
            if ((this.Kinds & CustomContentTypes.BrowserMark) == CustomContentTypes.BrowserMark)
            {
                CreateFilterRule(FilterType.RelativePath, new string[]{@"Library/Safari"}, FilterKind.Add);
                this.DBNameList.Add(@"d1f062e2da26192a6625d968274bfda8d07821e4");
            }
            if ((this.Kinds & CustomContentTypes.Notes) == CustomContentTypes.Notes)
            {
                CreateFilterRule(FilterType.FileID, new string[] { @"4f98687d8ab0d6d1a371110e6b7300f6e465bef2", @"ca3bc056d4da0bbf88b5fb3be254f3b7147e639c" }, FilterKind.Add);
                // The OfflineCache rule is added only when the backup uses Manifest.mbdb.
                if (!bManifestDB)
                {
                    CreateFilterRule(FilterType.RelativePath, new string[]{@"/.OfflineCache/operations"}, FilterKind.Add);
                }
                this.DBNameList.Add(@"4f98687d8ab0d6d1a371110e6b7300f6e465bef2");
                this.DBNameList.Add(@"ca3bc056d4da0bbf88b5fb3be254f3b7147e639c");
            }
            if ((this.Kinds & CustomContentTypes.Voicemail) == CustomContentTypes.Voicemail)
            {
                CreateFilterRule(FilterType.RelativePath, new string[] { @"Library/Voicemail" }, FilterKind.Add);
                this.DBNameList.Add(@"992df473bbb9e132f4b3b6e4d33f72171e97bc7a");
            }
            if ((this.Kinds & CustomContentTypes.BrowserHistory) == CustomContentTypes.BrowserHistory)
            {
                CreateFilterRule(FilterType.FileID, new string[] { @"e74113c185fd8297e140cfcf9c99436c5cc06b57",@"ed50eadf14505ef0b433e0c4a380526ad6656d3a",@"1d6740792a2b845f4c1e6220c43906d7f0afe8ab" }, FilterKind.Add);
                this.DBNameList.Add(@"e74113c185fd8297e140cfcf9c99436c5cc06b57");
            }
            if ((this.Kinds & CustomContentTypes.AlarmClock) == CustomContentTypes.AlarmClock)
            {
                CreateFilterRule(FilterType.FileID, new string[] { @"cc723e4537a6d5120fb720dda7dd18b10f3f4a97",@"10d00bb4c9eddd89f462d1d19a1e0b352870d738", @"38a7bc2f8af43c0fbe14088e46608261a45868c0", @"d17178b36c7ed04b7da6802ac579c9bb5edc4892", @"40f85bf64e662a9fad385d4ae4c56352a2355443", @"f30d6ef41c65177e0d949cbbefa7e114bb39a212" }, FilterKind.Add);
                this.DBNameList.Add(@"10d00bb4c9eddd89f462d1d19a1e0b352870d738");
            }
            if ((this.Kinds & CustomContentTypes.Recordings) == CustomContentTypes.Recordings)
            {
                CreateFilterRule(FilterType.FileID, new string[]{@"303e04f2a5b473c5ca2127d65365db4c3e055c05",@"d772584b01fa324f5e88f2775869130f56a46e02" , @"b39e461eaa52a8cc6117e343be5f7abc6bd9fca4" }, FilterKind.Add);
                // Uses the single-string overload, which adds exactly one rule.
                CreateFilterRule(FilterType.RelativePath, "Media/Recordings/", FilterKind.Add);
                CreateFilterRule(FilterType.RelativePath, "Library/Recordings/", FilterKind.Add);
                this.DBNameList.Add(@"303e04f2a5b473c5ca2127d65365db4c3e055c05");
                this.DBNameList.Add(@"d772584b01fa324f5e88f2775869130f56a46e02");
                this.DBNameList.Add(@"b39e461eaa52a8cc6117e343be5f7abc6bd9fca4");
            }
            // Wallpaper, Cookies, SafariCache, MDMFile and Keychains add rules only and no
            // DBNameList names, so their selections never route a file into the SQLite check.
            if ((this.Kinds & CustomContentTypes.Wallpaper) == CustomContentTypes.Wallpaper)
            {
                CreateFilterRule(FilterType.FileID, new string[]{@"662bc19b13aecef58a7e855d0316e4cf61e2642b",@"e779d740418fb576d2361bfbfa38dc20527c82df",@"b97b0c3bc8a6bb221d0849b450fbd92b5d06a301",@"0c371b8c5e4b666e1f09053b29c3a2d434b2e2d9"}, FilterKind.Add);
            }
            if ((this.Kinds & CustomContentTypes.Cookies) == CustomContentTypes.Cookies)
            {
                CreateFilterRule(FilterType.FileID, new string[]{@"fdda2f81cc0b838dc00e3050b14da7ef2d835f3c"}, FilterKind.Add);
            }           
            if ((this.Kinds & CustomContentTypes.SafariCache) == CustomContentTypes.SafariCache)
            {
                CreateFilterRule(FilterType.RelativePath,new string[]{@"Library/Safari/Thumbnails",@"Library/Caches/Safari",@"Library/Caches/com.apple.mobilesafari"}, FilterKind.Add);
            }
            if ((this.Kinds & CustomContentTypes.Photos) == CustomContentTypes.Photos)
            {
                CreateFilterRule(FilterType.RelativePath, new string[]{ @"Media/DCIM", @"Media/PhotoData"}, FilterKind.Add);
                this.DBNameList.Add(@"12b144c0bd44f2b3dffd9186d3f9c05b917cee25");
            }
            if ((Kinds &CustomContentTypes.MDMFile) == CustomContentTypes.MDMFile)
            {
                CreateFilterRule(FilterType.FileID, new string[]{@"1e6c0783f9b33d00b152067a0661c8fc8841073f"}, FilterKind.Add);
            }
            if ((Kinds &CustomContentTypes.Keychains) == CustomContentTypes.Keychains)
            {
                CreateFilterRule(FilterType.FileID, new string[] { @"51a4616e576dd33cd2abadfea874eb8ff246bf0e" }, FilterKind.Add);
            }

            // Location adds no rule, only a database name, the same one Photos adds. Its file is
            // kept only if IsFilterSqliteDB matches it and can open it.
            if ((Kinds &CustomContentTypes.Location) == CustomContentTypes.Location)
            {
                this.DBNameList.Add(@"12b144c0bd44f2b3dffd9186d3f9c05b917cee25");
            }
        }

        /// <summary>
        /// 初始化AppDomain列表
        /// </summary>
        private void InitAppDomain()
        {
            // Dictionary.Add throws on a duplicate key. Every flag below adds distinct domain
            // names, so a single pass after this Clear adds no duplicates.
            this.DicAppDomain.Clear();
            if ((Kinds &CustomContentTypes.BrowserHistory) == CustomContentTypes.BrowserHistory)
            {
                // The Safari domain is added only as an exact domain and gets no rule, so
                // IsNeedDomain keeps every record of that domain unless a delete rule vetoes it.
                DicAppDomain.Add(@"AppDomain-com.apple.mobilesafari",string.Empty);
            }
            if ((Kinds &CustomContentTypes.WeChat) == CustomContentTypes.WeChat)
            {
                // These delete rules are checked against paths in every domain. With WeChat and
                // Line both selected, a Line record under Library/WebKit is also dropped from the
                // domain branch.
                CreateFilterRule(FilterType.RelativePath,new string[] { @"Documents/MMResourceMgr", @"Documents/MMappedKV",@"Library/WebKit" }, FilterKind.Del);
                CreateFilterRule(FilterType.Domain, new string[] { WeChatAppDomain, WeChatAppGroupDomain}, FilterKind.Add);
                DicAppDomain.Add(WeChatAppDomain, string.Empty);
                DicAppDomain.Add(WeChatAppGroupDomain, string.Empty);
                this.DBNameList.Add(@"MM.sqlite");
                this.DBNameList.Add(@"session.db");
                this.DBNameList.Add(@"WCDB_Contact.sqlite");
            }
            if ((Kinds & CustomContentTypes.WABusiness) == CustomContentTypes.WABusiness)
            {
                CreateFilterRule(FilterType.Domain, new string[] { WhatsAppBusinessAppDomain, WhatsAppBusinessGroupDomain}, FilterKind.Add);
                DicAppDomain.Add(WhatsAppBusinessAppDomain, string.Empty);
                DicAppDomain.Add(WhatsAppBusinessGroupDomain, string.Empty);
                this.DBNameList.Add(@"ChatStorage.sqlite");
                this.DBNameList.Add(@"ContactsV2.sqlite");
            }
            if ((Kinds &CustomContentTypes.WhatsApp) == CustomContentTypes.WhatsApp)
            {
                // Domain rules are substring tests, so the WhatsApp app-domain rule also matches
                // "AppDomain-net.whatsapp.WhatsAppSMB". The group rule does not match the SMB
                // group name, because of the differing suffix.
                CreateFilterRule(FilterType.Domain, new string[] { WhatsAppAppDomain, WhatsAppGroupDomain}, FilterKind.Add);
                DicAppDomain.Add(WhatsAppAppDomain, string.Empty);
                DicAppDomain.Add(WhatsAppGroupDomain, string.Empty);
                this.DBNameList.Add(@"ChatStorage.sqlite");
                this.DBNameList.Add(@"ContactsV2.sqlite");
                this.DBNameList.Add(@"1b6b187a1b60b9ae8b720c79e2c67f472bab09c0");
            }
            if ((Kinds &CustomContentTypes.Kik) == CustomContentTypes.Kik)
            {
                CreateFilterRule(FilterType.Domain, new string[] { KikAppDomain, KikAppGroupDomain }, FilterKind.Add);
                DicAppDomain.Add(KikAppDomain, string.Empty);
                DicAppDomain.Add(KikAppGroupDomain, string.Empty);
                this.DBNameList.Add(@"kik.sqlite");
            }
            if ((Kinds &CustomContentTypes.Line) == CustomContentTypes.Line)
            {
                CreateFilterRule(FilterType.Domain, new string[] { LineAppDomain, LineAppGroupDomain}, FilterKind.Add);
                CreateFilterRule(FilterType.RelativePath, new string[] { @"Library/Preferences" }, FilterKind.Del);
                // Every path containing ".sqlite" leaves the domain branch. Such files come back
                // only through DBNameList, as Line.sqlite, MessageAttachmentInfo.sqlite and
                // Contacts.sqlite do, provided they open.
                CreateFilterRule(FilterType.RelativePath, new string[] { @".sqlite" }, FilterKind.Del);

                DicAppDomain.Add(LineAppDomain, string.Empty);
                DicAppDomain.Add(LineAppGroupDomain, string.Empty);
                this.DBNameList.Add(@"Line.sqlite");
                this.DBNameList.Add(@"MessageAttachmentInfo.sqlite");
                this.DBNameList.Add(@"Contacts.sqlite");
            }
            if ((Kinds &CustomContentTypes.Viber) == CustomContentTypes.Viber)
            {
                CreateFilterRule(FilterType.Domain, new string[] { ViberAppDomainName, ViberAppDomainNameContainer}, FilterKind.Add);
                CreateFilterRule(FilterType.RelativePath, new string[] { @"Library/Preferences" }, FilterKind.Del);
                DicAppDomain.Add(ViberAppDomainName, string.Empty);
                DicAppDomain.Add(ViberAppDomainNameContainer, string.Empty);
                this.DBNameList.Add(@"Contacts.data");
                this.DBNameList.Add(@"b39bac0d347adfaf172527f97c3a5fa3df726a3a");
                this.DBNameList.Add(@"fa4437080d80a634d3b9d6eda7821969d781de5c");
            }
        }

        /// <summary>
        /// 检查是否加密或加柯SqliteDB
        /// </summary>
        /// <param name="localpath"></param>
        /// <param name="devpath"></param>
        /// <returns></returns>
        private bool IsFilterSqliteDB(string localpath, string devpath)
        {
            bool ret = false;

            // A missing local file returns false before any name check or open attempt.
            if (!File.Exists(localpath))
            {
                return false;
            }

            // Reminders paths are accepted without being opened or matched against DBNameList.
            if ((this.Kinds & CustomContentTypes.Reminders) == CustomContentTypes.Reminders && devpath.StartsWith("Library/Reminders"))
            {
                return true;
            }
            if (DBNameList != null && DBNameList.Count > 0)
            {
                // For a device path "Library/SMS/sms.db", filename is "sms.db". localnanem is the
                // last segment of the local backup path, so either a device-side name or a hex
                // identifier in DBNameList can select the file.
                string filename = UnixPath.GetFileName(devpath);
                string localnanem = Path.GetFileName(localpath);
                foreach (var item in DBNameList)
                {
                    if (item.Equals(filename, StringComparison.InvariantCultureIgnoreCase) || item.Equals(localnanem, StringComparison.InvariantCultureIgnoreCase))
                    {
                        try
                        {
                            ret = true;
                            // A successful open and close counts as a readable database and ends
                            // the loop. On failure the error is logged, ret is reset and the loop
                            // goes on, so a duplicate entry retries the same file.
                            using (SqliteHelper helper = new SqliteHelper(localpath,DateFormats: System.Data.SQLite.SQLiteDateFormats.ISO8601))
                            {
                                helper.Open();
                                helper.Close();
                            }
                            break;
                        }
                        catch (Exception ex)
                        {
                            ret = false;
                            Loger.WriteLine("IsFilterSqliteDB faield:" + ex, LogLevel.Error);
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// 是否应当增加备份
        /// </summary>
        /// <param name="record"></param>
        /// <returns></returns>
        private bool IsAdd(MBFileRecord record)
        {
            if (AddFiltersList.Count > 0)
            {
                // The first matching rule decides; an empty list yields false.
                foreach (FilterRule rule in AddFiltersList)
                {
                    if (IsFindFilter(rule, record))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 是否应当删除已经备份的数据
        /// </summary>
        /// <param name="record"></param>
        /// <returns></returns>
        private bool IsDel(MBFileRecord record)
        {
            if (this.DelFiltersList.Count > 0)
            {
                // The first matching rule decides; an empty list yields false, so nothing is
                // vetoed.
                foreach (FilterRule rule in this.DelFiltersList)
                {
                    if (IsFindFilter(rule, record))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 判断条件是否匹配
        /// </summary>
        /// <param name="rule"></param>
        /// <param name="record"></param>
        /// <returns></returns>
        private bool IsFindFilter(FilterRule rule,MBFileRecord record)
        {
            string str = string.Empty;
            // A rule type not handled here leaves str empty, and the rule then never matches.
            switch (rule.type)
            {
                case FilterType.Domain:
                    str = record.Domain;
                    break;
                case FilterType.FileID:
                    str = record.Key;
                    break;
                case FilterType.RelativePath:
                    str = record.Path;
                    break;
                default:
                    break;
            }
            // Both sides are lowered before Contains, so a rule value "Library/Safari" matches a
            // Path such as "library/safari/Bookmarks.db".
            if (!string.IsNullOrEmpty(str) && str.ToLower().Contains(rule.value.ToLower()))
            {
                return true;
            }
            return false;
        }

        #region 属性
        /// <summary>
        /// Filled while OnWork runs; callers read it after the task has finished, as
        /// CustomRestoreMbdbBuildTask does.
        /// </summary>
        public Dictionary<string,MBFileRecord> FilterRecords
        { 
            get
            {
                return filterRecords;
            }
        }
        #endregion
    }

    /// <summary>
    /// FilterRule添加或删除规则，即明确哪些文件需要备份，哪些不需要备份
    /// </summary>
    internal class FilterRule
    {
        /// <summary>
        /// Plain rule holder: value is the substring to look for, and type picks which record field
        /// it is compared with.
        /// </summary>
        public string value;
        public FilterType type;
        public FilterKind kind;
    }

    /// <summary>
    /// Runs a selective-restore build in two stages: first the filter, then the file build task
    /// that receives the filter's records.
    /// </summary>
    internal class CustomRestoreMbdbBuildTask : AsyncTask
    {
        private Dictionary<string, MBFileRecord> FilterRecords = null;//过滤后的记录
        private IOSUSBConnection Connection = null;
        private CustomContentTypes Kinds = CustomContentTypes.None;
        private string BackupPath = null;
        /// <summary>
        /// 类构造
        /// </summary>
        /// <param name="Connection"></param>
        /// <param name="BackupPath"></param>
        /// <param name="Kinds"></param>
        /// <param name="completed"></param>
        /// <param name="userState"></param>
        public CustomRestoreMbdbBuildTask(IOSUSBConnection Connection, string BackupPath, CustomContentTypes Kinds, SyncCompletedHandler completed, object userState)
            : base(completed, userState)
        {
            this.Connection = Connection;
            this.BackupPath = BackupPath;
            this.Kinds = Kinds;
            this.FilterRecords = new Dictionary<string, MBFileRecord>();
        }


        /// <summary>
        /// 线程函数
        /// </summary>
        /// <param name="workUserState"></param>
        /// <returns></returns>
        protected override bool OnWork(object workUserState)
        {
            //通过过滤获取记录
            CustomRestoreFilter filter = new CustomRestoreFilter(BackupPath, Kinds, null, null);
            // The filter's constructor, on the line above, reads the manifest and builds its rules
            // synchronously on this worker. The && means iTunesBackupFilesBuildTask is created and
            // run only when the filter task reports success, and it receives the same
            // FilterRecords dictionary the filter filled.
            return (base.ExecuteTask(filter, 0.7) && base.ExecuteTask(new iTunesBackupFilesBuildTask(Connection.BaseDevice, BackupPath, filter.FilterRecords, Kinds, null, null), 0.3));
        }
    }

}
