/*
 * Shared enums and one interface that give names to the numeric values of iOS device protocols:
 * data category flags, lockdown, backup and camera error codes, backup and restore option masks,
 * manifest file kinds and protection classes. Many members carry explicit numbers that must match
 * codes sent or received, so those values must stay as written. Flag enums are combined with
 * bitwise OR and tested with AND. IBackupManifestDB is the contract for reading, searching and
 * updating the MBFileRecord entries of a backup manifest. A second namespace holds the enums for a
 * location change.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ZALRELIN.Device.IOS.Protocols
{
	/// <summary>
	/// Each category from AddressBook to Recording has its own bit, 1 &lt;&lt; 0 through 1 &lt;&lt;
	/// 19, so a selection is an OR of members.
	/// </summary>
	[Flags]
	public enum AMDeviceResKey
	{
		None = 0x00000000,

		AddressBook = 1 << 0,
		SMS = 1 << 1,
		Photo = 1 << 2,

		Media = 1 << 3,
		Calendar = 1 << 4,
		CallHistory = 1 << 5,
		Camera = 1 << 6,
		Note = 1 << 7,
		Bookmark = 1 << 8,
		Voicemail = 1 << 9,
		Whatsapp = 1 << 10,

		BrowserHistory = 1 << 11,
		WeChat = 1 << 12,
		Preferences = 1 << 13,
		Wallpaper = 1 << 14,
		AlarmClock = 1 << 15,

		Kik = 1 << 16,
		Viber = 1 << 17,
		Line = 1 << 18,
		Recording = 1 << 19,
		/// <summary>
		/// 8192 equals 1 &lt;&lt; 13, the bit of Preferences, and Ringtone uses it too, so a value
		/// holding any one of these three tests true for all of them.
		/// </summary>
		BlockedCallList = 8192,
		Ringtone = 8192,
		/// <summary>
		/// UserDatabases and AllBackup are preset masks written as literals; they do not pick up a
		/// newly added category bit.
		/// </summary>
		UserDatabases = 947,

		AllBackup = 584627,
	};

	/// <summary>
	/// Plain sequential codes, not bits: 0x3 overlaps 0x1 and 0x2, so members must not be
	/// OR-combined.
	/// </summary>
	public enum AMDeviceSchedulerKey
	{
		Backup = 0x1,
		FileRelay = 0x2,
		AirTraffic = 0x3,
	};

	/// <summary>
	/// Each class is one bit from 0x1 to 0x100, so several can travel as one mask; ComVisible
	/// exposes the type to COM clients.
	/// </summary>
	[ComVisible( true )]
	[Flags]
	public enum AirSyncDataClass
	{
		None = 0x00000000,
		Media = 0x1,
		Photo = 0x2,
		Ringtone = 0x4,
		VoiceMemo = 0x8,
		Book = 0x10,
		MessagePart = 0x20,
		Application = 0x40,
		Keybag = 0x80,
		Data = 0x100,
	}

	/// <summary>
	/// Not a flag set: IsSystem is 0, so a bitwise test for it succeeds on any value.
	/// </summary>
	internal enum AppAttributes
	{
		IsSystem = 0x0,
		IsIllegal = 0x1,
	}

	public enum AppType
	{
		Any = 0,///任意类型
		User,///用户程序
		System///系统程序
	}

	/// <summary>
	/// Backed by uint because the codes exceed int.MaxValue. A member without a value takes the
	/// previous one plus one, e.g. BadHeader 3892314114 makes NoResources 3892314115, so inserting
	/// or removing a member shifts every later code up to the next explicit value.
	/// </summary>
	public enum LockdownErrorCode : uint
	{
		Success = 0,
		Undefined = 3892314113,
		BadHeader = 3892314114,
		NoResources,
		Read,
		Write,
		UnknownPacket,
		InvalidArgument,
		NotFound,
		IsDirectory,
		Permission,
		NotConnected,
		TimeOut,
		Overrun,
		EOF,
		Unsupported,
		FileExists,
		Busy,
		Crypto,
		InvalidResponse,
		MissingKey,
		MissingValue,
		GetProhibited,
		SetProhibited,
		RemoveProhibited,
		ImmutableValue,
		PasswordProtected,
		MissingHostID,
		InvalidHostID,
		SessionActive,
		SessionInactive,
		MissingSessionID,
		InvalidSessionID,
		MissingService,
		InvalidService,
		InvalidCheckin,
		CheckinTimeout,
		MissingPairRecord,
		InvalidActivationRecord,
		MissingActivationRecord,
		WrongDroid,
		SUVerification,
		SUPatch,
		SUFirmware,
		ProvisioningProfileNotValid,
		SendMessage,
		ReceiveMessage,
		MissingOptions,
		MissingImageType,
		DigestFailed,
		StartService,
		InvalidDiskImage,
		MissingDigest,
		Mux,
		/// <summary>
		/// The count restarts here at a fixed value; the members after it continue from 3892314166.
		/// </summary>
		ApplicationAlreadyInstalled = 3892314166,
		ApplicationMoveFailed,
		ApplicationSINFCaptureFailed,
		ApplicationSandboxFailed,
		ApplicationVerificationFailed,
		ArchiveDestructionFailed,
		BundleVerificationFailed,
		CarrierBundleCopyFailed,
		CarrierBundleDirectoryCreationFailed,
		CarrierBundleMissingSupportedSIMs,
		CommCenterNotificationFailed,
		ContainerCreationFailed,
		ContainerP0wnFailed,
		ContainerRemovalFailed,
		EmbeddedProfileInstallFailed,
		Error,
		ExecutableTwiddleFailed,
		ExistenceCheckFailed,
		InstallMapUpdateFailed,
		ManifestCaptureFailed,
		MapGenerationFailed,
		MissingBundleExecutable,
		MissingBundleIdentifier,
		MissingBundlePath,
		MissingContainer,
		NotificationFailed,
		PackageExtractionFailed,
		PackageInspectionFailed,
		PackageMoveFailed,
		PathConversionFailed,
		RestoreContainerFailed,
		SeatbeltProfileRemovalFailed,
		StageCreationFailed,
		SymlinkFailed,
		iTunesArtworkCaptureFailed,
		iTunesMetadataCaptureFailed,
		AlreadyArchived,
		ServiceLimit,
		InvalidPairRecord,
		ServiceProhibited,
		CheckinSetupFailed,
		CheckinConnectionFailed,
		CheckinReceiveFailed,
		CheckinResponseFailed,
		CheckinSendFailed,
		MuxCreateListener,
		MuxGetListener,
		MuxConnect,
		UnknownCommand,
		APIInternal,
		SavePairRecordFailed,
		CheckinOutOfMemory,
		DeviceTooNew,
		DeviceRefNoGood,
		CannotTranslate,
		MobileImageMounterMissingImageSignature,
		MobileImageMounterResponseCreationFailed,
		MobileImageMounterMissingImageType,
		MobileImageMounterMissingImagePath,
		MobileImageMounterImageMapLoadFailed,
		MobileImageMounterAlreadyMounted,
		MobileImageMounterImageMoveFailed,
		MobileImageMounterMountPathMissing,
		MobileImageMounterMountPathNotEmpty,
		MobileImageMounterImageMountFailed,
		MobileImageMounterTrustCacheLoadFailed,
		MobileImageMounterDigestFailed,
		MobileImageMounterDigestCreationFailed,
		MobileImageMounterImageVerificationFailed,
		MobileImageMounterImageInfoCreationFailed,
		MobileImageMounterImageMapStoreFailed,
		BonjourSetup,
		DeviceOSVersionTooLow,
		NoWifiSyncSupport,
		DeviceFamilyNotSupported,
		/// <summary>
		/// Another fixed restart after a gap in the numbering; PairingProhibited is 3892314242.
		/// </summary>
		EscrowLocked = 3892314241,
		PairingProhibited,
		ProhibitedBySupervision,
		DeviceDisconnected,
		TooBig,
		PackagePatchFailed,
		IncorrectArchitecture,
		PluginCopyFailed,
		BreadcrumbFailed,
		BreadcrumbUnlock,
		GeoJSONCaptureFailed,
		NewsstandArtworkCaptureFailed,
		MissingCommand,
		NotEntitled,
		MissingPackagePath,
		MissingContainerPath,
		MissingApplicationIdentifier,
		MissingAttributeValue,
		LookupFailed,
		DictCreationFailed,
		UserDeniedPairing = 3892314261,
		PairingDialogResponsePending,
		InstallProhibited,
		UninstallProhibited,
		FMiPProtected,
		MCProtected,
		MCChallengeRequired,
		MissingBundleVersion,
		/// <summary>
		/// These three are set one by one and lie outside the consecutive runs above.
		/// </summary>
		ProfileNotFound = 3892346901,
		EscrowFailure = 3892346902,
		Restored = 3992977409
	};

	public enum AppleMobileServiceType
	{
		Unknown = 0,
		Apple = 1,
		MobileGo = 2
	}

	#region BackupEnums

	/// <summary>
	/// Unknown is 0, so a default-initialised field reads as Unknown.
	/// </summary>
	public enum BackupFileType
	{
		//文件类型
		Unknown = 0,
		ManifestFile,
		RedirectedFile,
	}

	//matchtype
	public enum BackupPathMatchType
	{
		/// <summary>
		/// StartFuzzy is 0, so an unset match type behaves as StartFuzzy, not Exact.
		/// </summary>
		StartFuzzy = 0,
		EndFuzzy,
		Fuzzy,
		Exact
	}

	public enum BackupRestoreMode
	{
		Backup = 0,
		Restore = 1,
		ChangePassword = 2
	};
	#endregion

	#region hosteditenum
	/// <summary>
	/// Stored as one byte; the kinds use bits 1, 2 and 4, and All is their OR, 7, so a mask test
	/// against All accepts any kind.
	/// </summary>
	public enum MbdbFileType : byte
	{
		File = 1,  //file is a file
		Folder = 2,  //file is a folder
		Symlink = 4,  //file is a symlink
		All = 7  //for search
	}

	internal enum MbdbNode
	{
		Key = 0,
		Domain = 1,
		Path = 2
	}

	public enum NodeType
	{
		Dir = 0,
		CamerRollFile = 1,
		NoHashFile = 2,
		HashFile = 3
	}

	/// <summary>
	/// Mixes negative codes with positive ones. Some values repeat: ErrorSettingWillEncrypt and
	/// ErrorCopyingiTMSKVSdb are both 0x1, and NoBackupPassword and InvalidBackupPassword are both
	/// 0xCF, so a received number cannot tell those names apart.
	/// </summary>
	internal enum AppleBackupErrorCode
	{
		Unknown = 0,
		OnlyALockdownDeviceIdentifierIsSupported = -2,
		ErrorAttachingToDevice = -19,
		UUIDInvalid = -20,
		PasswordError = -31,    //the encryptePassword is wrong
		NoBackupExists = -32,
		DeviceIsLocked = -35,
		DiskIsFull = -36,
		FindMyiPhone = -37,
		ErrorSettingWillEncrypt = 0x1,
		NoSuchFile = 0x4,
		NewerOSVersion = 0xCB,
		ManifestReferencesFileNotInBackup = 0xCD,
		NoBackupPassword = 0xCF,
		DeviceLocked = 0xD0,
		ErrorCopyingiTMSKVSdb = 0x1,
		UnableOpenDB = 0x10,
		ErrorWritingKeychainBackup = 0x64,
		UnableToBackupUntilSetupIsFinished = 0xD4,
		MultipleErrorUploadingFiles = 0x68,
		CannotRemoveiTunesBackupEncryption = 0x16,
		InvalidBackupPassword = 0xCF
	};

	[Flags]
	public enum AppleBackupOptions
	{
		/// <summary>
		/// None and Default are both 0; the two other options are separate bits that can be
		/// combined.
		/// </summary>
		None = 0,
		Default = 0,
		ForceFullBackup = 8,
		BackupNotifySpringBoard = 16
	}

	/// <summary>
	/// Not a flag set; Settings is 0, so it cannot be combined with the other values.
	/// </summary>
	public enum AppleResetOptions
	{
		Settings = 0,
		EraseAllContentAndSettings = 1,
		NetworkSettings = 2
	};

	[Flags]
	public enum AppleRestoreOptions
	{
		None = 0,
		/// <summary>
		/// Default is 1 | 2 | 4 | 8 | 16 = 31; RestorePreserveCameraRoll, 32, is left out and has
		/// to be OR-ed in to be requested.
		/// </summary>
		Default = (RestoreSystemFiles | RestoreShouldReboot | RestoreDontCopyBackup | RestorePreserveSettings | RemoveItemsNotRestored),

		RestoreSystemFiles = 1,
		RestoreShouldReboot = 2,
		RestoreDontCopyBackup = 4,
		RestorePreserveSettings = 8,
		RemoveItemsNotRestored = 16,
		RestorePreserveCameraRoll = 32
	};

	/// <summary>
	/// Success is 0 and every failure is negative, counting down from -1 to -18.
	/// </summary>
	public enum CameraErrorCode
	{
		Success = 0,
		Failed = -1,         //FAILED= 	0xFFFFFFFF,
		Canceled = -2,
		NotConnected = -3,
		TimeOut = -4,
		NoFile = -5,         // no file input
		InvalidResponse = -6,
		Undefined = -7,
		ReadError = -8,
		WriteError = -9,
		MuxConnect = -10,//0xFFFFFFF6,
		BadHeader = -11,
		DeviceRefNoGood = -12,
		UnknownPacket = -13,
		Limit = -14,         //0xFFFFFFF2,
		NoInstallGuard = -15,
		NotAccessPhoto = -16,
		NotSysAccessPhoto = -17,
		Waiting = -18//0xFFFFFFEE,
	}

	public enum MobileDataSync
	{
		//sync tasks
		Contacts = 0,
		Bookmarks = 1,
		Calendars = 2,
		Notes = 3
	}
	#endregion

	/// <summary>
	/// Extends IDisposable, so an instance is disposed once its records are no longer needed.
	/// SearchItems takes its conditions through params, so it can be called with none.
	/// </summary>
	public interface IBackupManifestDB : IDisposable
	{
		bool Exists { get; }

		IEnumerable<MBFileRecord> GetItems(  );

		IEnumerable<MBFileRecord> SearchItems( params BackupSearchRole[] conditions );

		MBFileRecord GetItem( string fileId );

		Dictionary<string, MBFileRecord> Files { get; }

		bool UpdateItem( MBFileRecord record );

		bool UpdateItems( IEnumerable<MBFileRecord> records );

		bool DeleteItem( string fileId );

		void Clear();

		void BeginUpdate();

		void EndUpdate();
	}

	/// <summary>
	/// Stored as one byte; Link is 0, so a default value reads as Link.
	/// </summary>
	public enum MbdbProtectionClass : byte
	{
		Link = 0,
		Complete = 1,
		CompleteUnlessOpen = 2,
		AccessAfterFirstUserAuth = 3,
		Normal = 4,
		Recovery = 5
	}
}

namespace ZALRELIN.Device.IOS.Protocols.Location
{
	/// <summary>
	/// InDeveloper is 0, so it is the default value.
	/// </summary>
	public enum DeveloperDo
	{
		InDeveloper = 0,
		OutDeveloper = 1
	}

	/// <summary>
	/// Steps are numbered 0 to 6 in the listed order, ending with Completed.
	/// </summary>
	[Obfuscation]
	public enum MoveLocationStep
	{
		CheckDeveloperMode = 0,
		DownloadActiveFiles = 1,
		DecompressActiveFiles = 2,
		OpenDeveloperMode = 3,
		QuitDeveloperMode = 4,
		ModifyLocation = 5,
		Completed = 6,
	}
}
