/*
 * Holds the metadata of one backup entry (a file, folder or symlink: domain, relative path, owner,
 * mode, times, size, inode, protection class and an optional SHA-1 digest) and turns it into a
 * binary keyed-archive property list of class MBFile. The static factories fill in the fields and
 * take inode numbers from one shared static counter, and UpdateFileInfo refreshes the size, times
 * and digest from a file. There are two ways to serialize a record. GetProperties builds the
 * archive by hand through GetPropertiesDict and GetPropObjects. GetProperties2 hands the record to
 * NSKeyedArchiver, which calls back into EncodeWithCoder, and InitWithCoder reads such an archive
 * back into the fields.
 */
using System;
using System.Text;
using System.Security.Cryptography;

using ZALRELIN.Serialization;
using ZALRELIN.Common;

namespace ZALRELIN.Device.IOS.Protocols
{
    public class MBFileRecord : INSCoderable
    {
        public MBFileRecord()
        {
        }
        /// <summary>
        /// Shared by every factory method: each new record pre-increments it, so starting from 0
        /// the first record gets inode 1 and later records get 2, 3 and so on.
        /// </summary>
        internal static uint maxinode;
        public long Position;
        public int Recordlen;
        public string Key;
        public string Domain;
        public string Path;
        public string LinkTarget;
        /// <summary>
        /// Raw digest bytes. When this is null, DataHash is empty, and that emptiness decides
        /// whether the property builders emit a Digest entry at all.
        /// </summary>
        public byte[] hashData;
        public string alwaysNull;
        public ushort Mode;
        public MbdbFileType FileType;
        /// <summary>
        /// Written out as the Flags key by EncodeWithCoder and filled from that key by
        /// InitWithCoder. The separate Flags field below is used only by the hand-built archive.
        /// </summary>
        public int alwaysZero;
        public uint inode;
        public uint UserId;
        public int GroupId;
        public DateTime TimeModified;
        public DateTime TimeAccess;
        public DateTime TimeCreated;
        public long FileLength;
        public MbdbProtectionClass ProtectionClass;
        public byte PropertyCount;
        /// <summary>
        /// Chooses how GetPropObjects stores the digest: as an NSMutableData object with its own
        /// class entry when true, or as bare bytes when false. Changing it shifts the object
        /// indexes.
        /// </summary>
        internal bool NeedNSData;
        /// <summary>
        /// When true, both GetProperties and GetProperties2 return null unless GetProperties2 has
        /// precomputed bytes in byproperties to return.
        /// </summary>
        internal bool propertiesIsNull = false;
        /// <summary>
        /// Precomputed archive bytes. GetProperties2 returns them unchanged and skips encoding.
        /// </summary>
        public byte[] byproperties;
        public Property[] Properties;

        public string FullName
        {
            get
            {
                return BaseBackupTask.GetDomainFullPath(this.Domain, this.Path);
            }
        }

        public string DataHash
        {
            get
            {
                // Hex text of the digest, or an empty string when there is none. Several branches
                // below test this for emptiness instead of testing hashData.
                return hashData!=null ? hashData.ToHexString() : string.Empty;
            }
        }

        /// <summary>
        /// Returns false only when a hash was wanted and the provider returned null. A missing file
        /// leaves the record untouched and still returns true.
        /// </summary>
        public bool UpdateFileInfo(IFileInfo fileInfo, bool needHash)
        {
            bool ret = true;
            this.NeedNSData = needHash;
            if (fileInfo.Exists)
            {
                this.FileLength = fileInfo.Length;
                this.TimeCreated = DateTime.Now;
                this.TimeAccess = DateTime.Now;
                this.TimeModified = DateTime.Now;
                // Rehashes when the record already had a digest, so a stale one is not kept, or
                // when the caller asks for one. The single | evaluates both sides, which has no
                // side effect here.
                if (!string.IsNullOrEmpty(this.DataHash) | needHash)
                {
                    this.hashData = fileInfo.GetProvider().ComputeSHA1();
                    if (this.hashData == null)
                    {
                        ret = false;
                    }
                }
            }
            return ret;
        }

        public override string ToString()
        {
            return this.Domain + ' ' + this.Path;
        }

        public string FileId
        {
            get
            {
                return this.Key;
            }
        }

        public FileSystemType Type
        {
            get
            {
                return MbdbFileTypeHelper.ToFileType(this.FileType);
            }
        }

        /// <summary>
        /// Extra attribute bytes. Only CreateCameraPhoto and InitWithCoder set them, and
        /// EncodeWithCoder writes them only when they are non-null.
        /// </summary>
        private byte[] ExtendedAttributes;
        /// <summary>
        /// Returns byproperties if set. Otherwise it archives this object through NSKeyedArchiver,
        /// which reaches EncodeWithCoder. It returns null when propertiesIsNull is set or Domain is
        /// empty.
        /// </summary>
        public byte[] GetProperties2()
        {
            byte[] data = null;
            if (this.byproperties != null)
            {
                return this.byproperties;
            }
            else
            {
                if (!this.propertiesIsNull && !string.IsNullOrEmpty(this.Domain))
                {
                    NSKeyedArchiver archiver = new NSKeyedArchiver();
                    archiver.EncodeObject(this, "root");
                    data = archiver.GetBytes(NSPropertyListFormat.Binary);
                }
            }


            return data;
        }

        /// <summary>
        /// Builds the same kind of archive by hand rather than through EncodeWithCoder, with the
        /// same null conditions as GetProperties2 but without the byproperties shortcut.
        /// </summary>
        public byte[] GetProperties()
        {
            byte[] data = null;
            if (!this.propertiesIsNull && !string.IsNullOrEmpty(this.Domain))
            {
                data = this.GetPropertiesDict().GetBytes(NSPropertyListFormat.Binary);
            }

            return data;
        }

        /// <summary>
        /// Wraps the object table in the keyed-archive envelope. $top.root is UID 1, which points
        /// at the info dictionary, the second entry of $objects.
        /// </summary>
        public NSDictionary GetPropertiesDict()
        {
            NSDictionary pDict = new NSDictionary();
            pDict.Add("root", new NSUID(1));
            NSDictionary bDict = new NSDictionary();
            bDict.Add("$archiver", "NSKeyedArchiver");
            bDict.Add("$objects", this.GetPropObjects());
            bDict.Add("$top", pDict);
            bDict.Add("$version", 100000);
            return bDict;
        }

        /// <summary>
        /// Builds the $objects table. Every NSUID in it is an index into this array, so the order
        /// of the Add calls below must match the UIDs chosen here.
        /// </summary>
        private NSArray GetPropObjects()
        {
            // fileClass is the index where the MBFile class dictionary ends up. For a file with a
            // digest and NeedNSData the table is $null, info, path, data, NSMutableData class,
            // MBFile, which gives 5. Without NeedNSData it is $null, info, path, bytes, MBFile,
            // which gives 4. A file with no digest, or a folder, gives $null, info, path, MBFile,
            // which gives 3.
            int fileClass = 4;
            switch (this.FileType)
            {
                case MbdbFileType.File:
                    if (!string.IsNullOrEmpty(this.DataHash))
                    {
                        if (this.NeedNSData)
                        {
                            fileClass = 5;
                        }
                        else
                        {
                            fileClass = 4;
                        }
                    }
                    else
                    {
                        fileClass = 3;
                    }
                    break;
                case MbdbFileType.Symlink:
                    // A symlink with a target gets one extra entry, the target at index 3, so its
                    // MBFile entry moves to index 4.
                    fileClass = this.LinkTarget != null ? 4 : 3;
                    break;
                case MbdbFileType.Folder:
                    fileClass = 3;
                    break;
            }

            NSUID mbclass = new NSUID(fileClass);
            // Index 3 holds either the digest object or the link target, whichever this record
            // adds after the path. Index 2 is always the path.
            NSUID digestOrTarget = new NSUID(3);
            NSUID fullpath = new NSUID(2);
            NSDictionary info = new NSDictionary();
            info.Add("$class", mbclass);
            // Times are stored as whole seconds since 1970, cast to uint.
            info.Add("Birth", (uint)this.TimeCreated.ToEpoch1970());
            // Digest is keyed only for files that have a hash, and Target only for symlinks with a
            // non-null target, matching the extra entry added to the table below.
            if (!string.IsNullOrEmpty(this.DataHash) || this.FileType == MbdbFileType.Symlink)
            {
                if (this.FileType == MbdbFileType.File)
                {
                    info.Add("Digest", digestOrTarget);
                }
                else if (this.FileType == MbdbFileType.Symlink && this.LinkTarget != null)
                {
                    info.Add("Target", digestOrTarget);
                }
            }
            // Flags is emitted only on request and takes the public Flags field, not alwaysZero.
            if (NeedFlags)
            {
                info.Add("Flags", Flags);
            }
            info.Add("GroupID", this.GroupId);
            info.Add("InodeNumber", this.inode);
            info.Add("LastModified", (uint)TimeModified.ToEpoch1970());
            // LastStatusChange is filled from TimeAccess in both serializers.
            info.Add("LastStatusChange", (uint)TimeAccess.ToEpoch1970());
            info.Add("Mode", Mode);
            info.Add("ProtectionClass", (int)ProtectionClass);
            info.Add("RelativePath", fullpath);
            info.Add("Size", this.FileLength);
            info.Add("UserID", this.UserId);

            NSArray mbclasses = new NSArray();
            mbclasses.Add("MBFile");
            mbclasses.Add("NSObject");
            NSDictionary mbfile = new NSDictionary();
            mbfile.Add("$classes", mbclasses);
            mbfile.Add("$classname", "MBFile");

            // Index 0 is the $null placeholder, index 1 the info dictionary and index 2 the path.
            // Any digest or target entries come next, and the class dictionary goes last.
            NSArray objects = new NSArray();
            objects.Add("$null");
            objects.Add(info);
            objects.Add(this.Path);
            switch (this.FileType)
            {
                case MbdbFileType.File:
                    if (!string.IsNullOrEmpty(DataHash))
                    {
                        if (NeedNSData)
                        {
                            // $class UID 4 points at the NSMutableData class dictionary that is
                            // added right after this one.
                            NSDictionary DataInfo = new NSDictionary();
                            DataInfo.Add("$class", new NSUID(4));
                            DataInfo.Add("NS.data", StringUtils.ToBinHex(this.DataHash));
                            objects.Add(DataInfo);

                            NSDictionary mutableData = new NSDictionary();
                            NSArray nsmutables = new NSArray();
                            nsmutables.Add("NSMutableData");
                            nsmutables.Add("NSData");
                            nsmutables.Add("NSObject");
                            mutableData.Add("$classes", nsmutables);
                            mutableData.Add("$classname", "NSMutableData");
                            objects.Add(mutableData);
                        }
                        else
                        {
                            // Without NeedNSData the digest bytes sit directly in the table, and
                            // the Digest UID 3 refers to them.
                            objects.Add(StringUtils.ToBinHex(this.DataHash));
                        }
                    }
                    break;
                case MbdbFileType.Symlink:
                    objects.Add(this.LinkTarget);
                    break;
            }

            // Added last, so its index equals the fileClass chosen at the top of the method.
            objects.Add(mbfile);

            return objects;
        }

        internal static MBFileRecord CreateCameraPhoto(string domain, string path, CameraDB.PhotoInfo photo, string dbRebuildUuid)
        {
            // Builds a file record for a photo with fixed owner, mode and protection class. Its
            // attribute bytes come from GetPhotoPropertyData and are emitted only through
            // EncodeWithCoder, that is through GetProperties2.
            return new MBFileRecord()
            {
                Key = BackupService.GetBackupFileId(domain, path),
                FileLength = photo.filesize,
                TimeCreated = photo.TimeCreated,
                TimeAccess = photo.TimeAccess,
                TimeModified = photo.TimeCreated,
                UserId = 501u,
                GroupId = 501,
                FileType = MbdbFileType.File,
                Domain = domain,
                Path = path,
                Mode = 33188,
                ProtectionClass = MbdbProtectionClass.AccessAfterFirstUserAuth,
                inode = ++maxinode,
                ExtendedAttributes = GetPhotoPropertyData(photo, dbRebuildUuid),
            };
        }



        /// <summary>
        /// Maps photo fields to named byte values and serializes the dictionary with ToPlist. Small
        /// integers become little-endian ushorts, text becomes UTF-8, and each date is wrapped in
        /// its own nested property list.
        /// </summary>
        private static byte[] GetPhotoPropertyData(CameraDB.PhotoInfo photo, string dbRebuildUuid)
        {
            NSDictionary root = new NSDictionary();
            // key : com.apple.assetsd.assetType - assets.type short
            root.Add("com.apple.assetsd.assetType", LEBitConverter.GetBytes((ushort)photo.assetype));
            // key : com.apple.assetsd.avalanche.type - asstes.kind short
            root.Add("com.apple.assetsd.avalanche.type", LEBitConverter.GetBytes((ushort)0));
            // key : com.apple.assetsd.UUID - assets.uuid GUID(16 bit)
            root.Add("com.apple.assetsd.UUID", CameraDB.GuidFrom(photo.uid).GetBytes());
            // key : com.apple.assetsd.dbRebuildUuid
            if (!string.IsNullOrEmpty(dbRebuildUuid))
            {
                root.Add("com.apple.assetsd.dbRebuildUuid", Encoding.UTF8.GetBytes(dbRebuildUuid));
            }
            // key : com.apple.assetsd.originalFilename - assets.originalfilename string
            if (!string.IsNullOrEmpty(photo.originfilename))
            {
                root.Add("com.apple.assetsd.originalFilename", Encoding.UTF8.GetBytes(photo.originfilename));
            }
            // key : com.apple.assetsd.addedDate - sssets.addedtime double
            root.Add("com.apple.assetsd.addedDate", new NSPropertyList(new NSDate(photo.addedtime)).ToPlist());
            // key : com.apple.assetsd.customCreationDate - assets.createdtime Double
            root.Add("com.apple.assetsd.customCreationDate", new NSPropertyList(new NSDate(photo.createdtime)).ToPlist());
            // key : com.apple.assetsd.trashed - assets.trashed short
            root.Add("com.apple.assetsd.trashed", LEBitConverter.GetBytes((ushort)photo.trashed));
            // These entries are optional: a null location, an empty string or a zero timezone
            // offset leaves the key out completely instead of writing an empty value.
            if (photo.locationdata != null)
            {
                // key : com.apple.assetsd.customLocation
                root.Add("com.apple.assetsd.customLocation", photo.locationdata);
            }

            if (!string.IsNullOrEmpty(photo.globaluid))
            {
                // key : com.apple.assetsd.publicGlobalUUID
                root.Add("com.apple.assetsd.publicGlobalUUID", Encoding.UTF8.GetBytes(photo.globaluid));
            }
            if (!string.IsNullOrEmpty(photo.timezonename))
            {
                // key : com.apple.assetsd.timeZoneName
                root.Add("com.apple.assetsd.timeZoneName", Encoding.UTF8.GetBytes(photo.timezonename));
            }
            if (!string.IsNullOrEmpty(photo.cloudassetguid))
            {
                // key : com.apple.assetsd.cloudAsset.UUID
                root.Add("com.apple.assetsd.cloudAsset.UUID", Encoding.UTF8.GetBytes(photo.cloudassetguid));
            }
            if (photo.timezoneoffset != 0)
            {
                // key : com.apple.assetsd.timeZoneOffset
                root.Add("com.apple.assetsd.timeZoneOffset", LEBitConverter.GetBytes(photo.timezoneoffset));
            }
            if (!string.IsNullOrEmpty(photo.creatorbundleid))
            {
                // key : com.apple.assetsd.creatorBundleID
                root.Add("com.apple.assetsd.creatorBundleID", Encoding.UTF8.GetBytes(photo.creatorbundleid));
            }
            // key : com.apple.assetsd.favorite - assets.favorit short
            root.Add("com.apple.assetsd.favorite", LEBitConverter.GetBytes((ushort)0));
            // key : com.apple.assetsd.grouping.state
            root.Add("com.apple.assetsd.grouping.state", Convert.FromBase64String("AAAAAAAAAAA="));
            // key : com.apple.assetsd.hidden - 0
            root.Add("com.apple.assetsd.hidden", LEBitConverter.GetBytes((ushort)0));
            // key : com.apple.assetsd.videoComplementVisibility
            root.Add("com.apple.assetsd.videoComplementVisibility", LEBitConverter.GetBytes((ushort)0));

            // The result becomes the record's ExtendedAttributes through the initializer in
            // CreateCameraPhoto.
            return root.ToPlist();
        }

        /// <summary>
        /// Hashes the file only when needDataHash is true, because the new record has no digest yet
        /// for UpdateFileInfo to refresh. If hashing fails, hashData stays null and the record is
        /// serialized as a file without a digest.
        /// </summary>
        public static MBFileRecord CreateFile(IFileInfo fileInfo, string key, string domain, string path, bool needDataHash)
        {
            MBFileRecord record = new MBFileRecord();
            record.NeedNSData = needDataHash;
            // grab file info
            record.UpdateFileInfo(fileInfo, needDataHash);

            // With no key given, the id is derived from domain and path.
            if (string.IsNullOrEmpty(key))
            {
                key = BackupService.GetBackupFileId(domain, path);
            }
            record.Key = key;
            // These lines overwrite the times set by UpdateFileInfo, so all three stamps are the
            // current time whatever the file's own dates are.
            record.TimeCreated = DateTime.Now;
            record.TimeAccess = DateTime.Now;
            record.TimeModified = DateTime.Now;
            record.UserId = 501u;
            record.GroupId = 501;
            record.FileType = MbdbFileType.File;
            record.Domain = domain;
            record.Path = path;
            record.Mode = 33188;
            record.ProtectionClass = MbdbProtectionClass.AccessAfterFirstUserAuth;
            record.inode = ++maxinode;

            return record;
        }

        /// <summary>
        /// Builds a file record from explicit values without touching the file system. It never
        /// computes a digest, so DataHash stays empty and the archive uses the three-entry file
        /// layout.
        /// </summary>
        public static MBFileRecord CreateFile(string domain, string path, DateTime accessTime, DateTime modifyTime, DateTime createTime, ulong fileSize, MbdbProtectionClass protectionClass, int propertyCount)
        {
            return new MBFileRecord()
            {
                FileLength = (long)fileSize,
                TimeCreated = createTime,
                TimeAccess = accessTime,
                TimeModified = modifyTime,
                Key = BackupService.GetBackupFileId(domain, path),
                UserId = 501u,
                GroupId = 501,
                FileType = MbdbFileType.File,
                Domain = domain,
                Path = path,
                Mode = 33188,
                ProtectionClass = protectionClass,
                inode = ++maxinode,
            };
        }
        /// <summary>
        /// A null dirInfo is allowed; the record then gets current times. Size is 0 and the type is
        /// Folder, so GetPropObjects gives it class index 3.
        /// </summary>
        public static MBFileRecord CreateDir(IDirectoryInfo dirInfo, string key, string domain, string path)
        {
            MBFileRecord record = new MBFileRecord();
            record.FileLength = 0;
            if (dirInfo != null)
            {
                record.TimeCreated = dirInfo.CreationTime;
                record.TimeAccess = dirInfo.LastAccessTime;
                record.TimeModified = dirInfo.LastWriteTime;
            }
            else
            {
                // One captured value keeps the three stamps identical, where separate DateTime.Now
                // calls could differ.
                DateTime current = DateTime.Now;
                record.TimeModified = current;
                record.TimeAccess = current;
                record.TimeCreated = current;
            }
            if (string.IsNullOrEmpty(key))
            {
                key = BackupService.GetBackupFileId(domain, path);
            }
            record.Key = key;
            record.UserId = 501u;
            record.GroupId = 501;
            record.FileType = MbdbFileType.Folder;
            record.Domain = domain;
            record.Path = path;
            record.Mode = 16877;
            record.ProtectionClass = MbdbProtectionClass.Normal;
            record.inode = ++maxinode;

            return record;
        }

        public string ClassName
        {
            get
            {
                return "MBFile";
            }
        }

        /// <summary>
        /// NSKeyedArchiver calls this from GetProperties2. Keys and value types are written here
        /// independently of GetPropObjects, so a change to one serializer does not reach the other.
        /// </summary>
        public void EncodeWithCoder(INSCoder coder)
        {            
            long time = (long)TimeModified.ToEpoch1970();
            long birthTime = (long)TimeCreated.ToEpoch1970();
            long lastTime = (long)TimeAccess.ToEpoch1970();
            // An access time that converts to 0 is replaced by the modified time plus one second;
            // for example, LastModified 1000 gives LastStatusChange 1001.
            if (lastTime == 0)
            {
                lastTime = time + 1;
            }
            coder.EncodeInt64(time, "LastModified");
            coder.EncodeInt(alwaysZero, "Flags");
            coder.EncodeString(Path, "RelativePath");
            coder.EncodeInt(GroupId, "GroupID");
            coder.EncodeInt64(lastTime, "LastStatusChange");
            coder.EncodeInt64(birthTime, "Birth");
            coder.EncodeInt64(FileLength, "Size");
            coder.EncodeInt64(inode, "InodeNumber");
            coder.EncodeInt(Mode, "Mode");
            coder.EncodeInt((int)UserId, "UserID");
            // Digest is written only when bytes exist, and ExtendedAttributes likewise only when
            // set.
            if (this.hashData != null)
            {
                coder.EncodeBytes(this.hashData, "Digest");
            }
            coder.EncodeInt((int)ProtectionClass, "ProtectionClass");
            if (this.ExtendedAttributes != null)
            {
                coder.EncodeObject(new NSMutableData(this.ExtendedAttributes), "ExtendedAttributes");
            }
        }
        
        /// <summary>
        /// Reads back the keys EncodeWithCoder writes, defaulting missing numbers to 0 and a
        /// missing Digest to null. Domain and FileType are not among the keys, so the caller must
        /// set them.
        /// </summary>
        public void InitWithCoder(INSCoder decoder)
        {
            this.inode = (uint)decoder.DecodeInt64("InodeNumber", 0);
            this.Mode = (ushort)decoder.DecodeInt("Mode", 0);
            this.UserId = (uint)decoder.DecodeInt("UserID", 0);
            this.GroupId = decoder.DecodeInt("GroupID", 0);
            this.alwaysZero = decoder.DecodeInt("Flags", 0);
            this.ProtectionClass = (MbdbProtectionClass)decoder.DecodeInt("ProtectionClass", 0);
            this.FileLength = decoder.DecodeInt64("Size", 0);
            // The stored seconds since 1970 are converted back to DateTime, which reverses the
            // ToEpoch1970 conversion used when writing.
            this.TimeCreated = ((double)decoder.DecodeInt64("Birth", 0)).DateTimeFrom1970();
            this.TimeModified = ((double)decoder.DecodeInt64("LastModified", 0)).DateTimeFrom1970();
            this.TimeAccess = ((double)decoder.DecodeInt64("LastStatusChange", 0)).DateTimeFrom1970();
            this.Path = decoder.DecodeString("RelativePath");
            this.LinkTarget = decoder.DecodeString("Target");
            this.hashData = decoder.DecodeBytes("Digest", null);
            // ExtendedAttributes stays null when the archive has no such object.
            var eObj = decoder.DecodeObject<NSMutableData>("ExtendedAttributes");
            if (eObj != null)
                this.ExtendedAttributes = eObj.Value;
        }


        /// <summary>
        /// A name and value pair of raw bytes held in the Properties array.
        /// </summary>
        public struct Property
        {
            public string Name;
            public byte[] Value;
        }

        /// <summary>
        /// Written as the Flags key by GetPropObjects only when NeedFlags is true.
        /// </summary>
        public uint Flags;
        public bool NeedFlags;
    }

}
