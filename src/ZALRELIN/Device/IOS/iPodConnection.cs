/*
 * Decides whether a USB-attached iOS device connection can go ahead and waits for its device node
 * to start. It also works out the recovery-mode identity of a device: product type, hardware
 * model, board and chip IDs, ECID and serial number. iPodConnection builds readiness flags from
 * the device node and an expected interface. Before it waits, it clears a child node that is
 * flagged for removal. RecoveryModeInfo parses tagged fields out of the node's serial number
 * string and can replace its static lookup table with a loaded product list. It then matches board
 * and chip IDs against that table, and otherwise falls back to the owner's hardware model, which
 * is matched against the table again.
 */
#region Using Directives

using System;
using System.Collections.Generic;

using ZALRELIN.Common;
using ZALRELIN.Device.Connection;
using ZALRELIN.Device.Connection.IOS;
using ZALRELIN.Device.Interop;
using ZALRELIN.Transfers;
using ZALRELIN.Device.IOS.Protocols;
using ZALRELIN.Device.UPT;
using System.VirtualFileStorage;
using ZALRELIN.Device.IOS.VirtualFS;
using System.Diagnostics;
using System.Globalization;
using ZALRELIN.Serialization;

#endregion Using Directives

namespace ZALRELIN.Device.IOS
{
	/// <summary>
	/// Summary description for iPodConnection.
	/// </summary>
	class iPodConnection : USBDeviceConnection
	{
		public iPodConnection( USBDeviceBaseInfo usbBaseInfo )
            : base( usbBaseInfo )
		{
		}

        /// <summary>
        /// Builds a flag set describing how far the connection can proceed; any mode other than
        /// Normal gets Noway with no flags at all.
        /// </summary>
        public override DeviceConnectPrepareStatus ConnectPrepareCheck()
        {
            if (Mode == DeviceConnectionMode.Normal)
            {
                // Starts from an empty flag set so each check below can OR its flag in
                // independently.
                DeviceConnectPrepareStatus retValue = 0;

                // find out iPod expected interface
                IDeviceNodeInfo expectNode = DeviceInfo.FindExpectInterface();
                // A null result means no expected interface node exists, so neither driver flag
                // can be set.
                if (expectNode != null)
                {
                    retValue |= DeviceConnectPrepareStatus.HasIntegrityDriver;

                    // IsDriverReady needs both the device node and the expected interface node to
                    // be Started; for example, a found interface whose device node is still
                    // stopped yields HasIntegrityDriver | ReadyForDriverInstall |
                    // ReadyForConnected.
                    if (DeviceInfo.DeviceNode.Status == DeviceNodeStatus.Started &&
                        expectNode.Status == DeviceNodeStatus.Started)
                    {
                        retValue |= DeviceConnectPrepareStatus.IsDriverReady;
                    }
                }

                // In Normal mode these two flags are added whatever the driver state is, so a
                // device with no expected interface still reports ReadyForDriverInstall |
                // ReadyForConnected.
                retValue |= DeviceConnectPrepareStatus.ReadyForDriverInstall | DeviceConnectPrepareStatus.ReadyForConnected;

                return retValue;
            }

            return DeviceConnectPrepareStatus.Noway;
        }

        /// <summary>
        /// True only when the node's class, subclass and protocol IDs all equal these exact values;
        /// any one mismatch returns false.
        /// </summary>
        public bool IsStoreDevice(IDeviceNodeInfo node)
        {
            return node.ClassId == 0x08 && node.SubClassId == 0x06 && node.ProtocolId == 0x50;
        }

        /// <summary>
        /// Kills every running process whose name matches, by process ID; if none match, the loop
        /// does nothing and only the scan is logged.
        /// </summary>
        public void CloseProcessByName(string processname)
        {
            Loger.WriteLine("Start Scan process: " + processname, LogLevel.Full);
            Process[] procs = Process.GetProcessesByName(processname);
            foreach (Process p in procs)
            {
                Loger.WriteLine("Kill process: " + p.ProcessName, LogLevel.Full);
                // Close the old process
                DriverInstallerUtils.KillProcess(p.Id);
            }
        }

        /// <summary>
        /// Returns true only if the device node reaches Started; the expectState, wndOwner and
        /// options arguments do not affect the result.
        /// </summary>
        protected override bool DoWaitReady( IAsyncTaskExecution task, WaitReadyState expectState, IntPtr wndOwner, ConnectionOptions options )
        {
            // after upgrade IE9, sometimes the service process not killed when driver
            // installation performed
            DeviceNodeInfo node;

            node = DeviceInfo.DeviceNode;

            // Handles at most one child: the first one that is both marked WillBeRemoved and
            // passes IsStoreDevice.
            foreach (IDeviceNodeInfo child in node.Children)
            {
                if (child.Status == DeviceNodeStatus.WillBeRemoved && IsStoreDevice(child))
                {
                    // The named process is ended before the child's driver is uninstalled, then
                    // the loop pauses for a second and refreshes the node so that its Status
                    // reflects the change before polling.
                    CloseProcessByName("iPodService");
                    DriverInstallerUtils.UninstallDriver(child.Id);
                    task.Sleep(1000);
                    node.Refresh(true);
                    break;
                }
            }

			// Polls every 10 ms and stops as soon as the node is Started or DeviceHelper reports
			// no pending install events for this device; the 500 is passed through unchanged.
			while ( node.Status != DeviceNodeStatus.Started 
				&& DeviceHelper.IsPendingInstallEvents( this.DeviceInfo.Id, 500 ) )
			{
                task.Sleep(10);
			}

			// If polling stopped because no install events were pending, this reports whatever
			// state the node is in at that moment.
			return ( node.Status == DeviceNodeStatus.Started );		
		}
        
	}

    /// <summary>
    /// Holds identity values for a device; most of them come from its serial number string when the
    /// owner is not in Normal working mode.
    /// </summary>
    class RecoveryModeInfo : ZALRELIN.Device.IOS.IRecoveryModeInfo
    {
        /// <summary>
        /// Order matters: fields are parsed first, Load then refreshes the table, and only after
        /// that is the table searched by board and chip ID.
        /// </summary>
        public RecoveryModeInfo(IOSUSBConnection owner)
        {
            this.owner = owner;

            DeviceNodeInfo node = owner.DeviceInfo.DeviceNode;

            // In Normal mode, or with no device node, nothing is parsed and all values stay at
            // their defaults until the fallback below.
            if (node != null && owner.DeviceInfo.WorkingMode != DeviceWorkingMode.Normal)
            {
                Loger.WriteLine("Device is not Normal", LogLevel.Info);

                ParseValues(node.SerialNumber);
                Load();
                Loger.WriteLine("Device After load, and chipid is: " + chipId, LogLevel.Info);
                // A chipId of 0 means the CPID field was missing or failed to parse, so the table
                // search is skipped.
                if (chipId != 0)
                {
                    // try match product type from recovery list
                    foreach (recv_device rec in irecv_devices)
                    {
                        // The first entry whose board ID and chip ID both match wins; for example,
                        // board 4 with chip 0x8960 picks the "iPad4,5" row's values only if no
                        // earlier row has the same pair.
                        if (rec.BoardId == boardId && rec.ChipId == chipId)
                        {
                            productType = rec.ProductType;
                            hardwareModel = rec.HardwareModel;
                            Loger.WriteLine("HardwareModel is: " + hardwareModel, LogLevel.Info);
                            break;
                        }
                    }
                }
            }
            Loger.WriteLine("start check hardwareModel: " + hardwareModel, LogLevel.Info);
            // try get hardware model
            if (string.IsNullOrEmpty(hardwareModel))
            {
                HardwareModel = owner.BaseDevice.Info.HardwareModel;
            }
        }

        /// <summary>
        /// Replaces the shared static table with the product list only when that list is non-null
        /// and non-empty; otherwise the built-in table stays in use.
        /// </summary>
        private void Load()
        {
            if (!loaded)
            {
                try
                {
                    NSArray ps = ProductTypeModelConverter.GetRecoveryHardwareList();

                    if ((ps != null) && (ps.Count > 0))
                    {
                        List<recv_device> rs = new List<recv_device>();

                        foreach (NSDictionary p in ps)
                        {
                            rs.Add(new recv_device(p));
                        }

                        // irecv_devices is static, so this replacement affects every instance,
                        // while loaded is per instance, so each new instance loads the list again.
                        irecv_devices = rs;
                        loaded = true;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception while fetching or converting the list is logged and swallowed,
                    // leaving the previous table and loaded still false.
                    Loger.Error("Parse Recovery hardware list error:", ex);
                }
            }
        }

        #region variables and types

        /// <summary>
        /// Built-in lookup table, searched in order by board plus chip ID or by hardware model.
        /// Some product types appear on several rows with different hardware models and chip IDs.
        /// </summary>
        static ICollection<recv_device> irecv_devices = new recv_device[]
        {
            // iPhone
            new recv_device("iPhone1,1", "m68ap", 0, 0x8900),
            new recv_device("iPhone1,2", "n82ap", 4, 0x8900),
            new recv_device("iPhone2,1", "n88ap", 0, 0x8920), 
            new recv_device("iPhone3,1", "n90ap", 0, 0x8930), 
            new recv_device("iPhone3,2", "n90bap", 4, 0x8930),
            new recv_device("iPhone3,3", "n92ap", 6, 0x8930),
            new recv_device("iPhone4,1", "n94ap", 8, 0x8940),
            new recv_device("iPhone5,1", "n41ap", 0, 0x8950),
            new recv_device("iPhone5,2", "n42ap", 2, 0x8950),
            new recv_device("iPhone5,3", "n48ap", 10, 0x8950),
	        new recv_device("iPhone5,4", "n49ap", 14, 0x8950),
            new recv_device("iPhone6,1", "n51ap", 0, 0x8960),
            new recv_device("iPhone6,2", "n53ap", 2, 0x8960),
            new recv_device("iPhone7,1", "n56ap", 4, 0x7000),
            new recv_device("iPhone7,2", "n61ap", 6, 0x7000),
            new recv_device("iPhone8,1", "n71ap", 4, 0x8000),
            new recv_device("iPhone8,1", "n71map", 4, 0x8003),
            new recv_device("iPhone8,2", "n66ap", 6, 0x8000),
            new recv_device("iPhone8,2", "n66map", 6, 0x8003),
            new recv_device("iPhone8,4", "n69ap", 2, 0x8003), // iPhoneSE
            new recv_device("iPhone8,4", "n69uap", 2, 0x8000), // iPhoneSE
            new recv_device("iPhone9,1", "d10ap", 8, 0x8010),
            new recv_device("iPhone9,2", "d11ap", 10, 0x8010),
            new recv_device("iPhone9,3", "d101ap", 12, 0x8010),
            new recv_device("iPhone9,4", "d111ap", 14, 0x8010),
            new recv_device("iPhone10,1", "d20ap", 2, 0x8015),
            new recv_device("iPhone10,2", "d21ap", 4, 0x8015),
            new recv_device("iPhone10,3", "d22ap", 6, 0x8015),
            new recv_device("iPhone10,4", "d201ap", 10, 0x8015),
            new recv_device("iPhone10,5", "d211ap", 12, 0x8015),
            new recv_device("iPhone10,6", "d221ap", 14, 0x8015),
            new recv_device("iPhone11,2", "d321ap", 14, 0x8020),
            new recv_device("iPhone11,4", "d331ap", 10, 0x8020),
            new recv_device("iPhone11,6", "d331pap", 26, 0x8020),
            new recv_device("iPhone11,8", "n841ap", 12, 0x8020),

            // iPod touch
            new recv_device("iPod1,1", "n45ap", 2, 0x8900),
            new recv_device("iPod2,1", "n72ap", 0, 0x8720),
            new recv_device("iPod3,1", "n18ap", 2, 0x8922),
            new recv_device("iPod4,1", "n81ap", 8, 0x8930),
            new recv_device("iPod5,1", "n78ap", 0, 0x8942),
            new recv_device("iPod7,1", "n102ap", 16, 0x7000),

            // iPad
            new recv_device("iPad1,1", "k48ap", 2, 0x8930),
            new recv_device("iPad2,1", "k93ap", 4, 0x8940),
            new recv_device("iPad2,2", "k94ap", 6, 0x8940),
            new recv_device("iPad2,3", "k95ap", 2, 0x8940),
            new recv_device("iPad2,4", "k93aap", 6, 0x8942),
            new recv_device("iPad2,5", "p105ap", 10, 0x8942),
            new recv_device("iPad2,6", "p106ap", 12, 0x8942),
            new recv_device("iPad2,7", "p107ap", 14, 0x8942),
            new recv_device("iPad3,1", "j1ap", 0, 0x8945),
            new recv_device("iPad3,2", "j2ap", 2, 0x8945),
            new recv_device("iPad3,3", "j2aap", 4, 0x8945),
            new recv_device("iPad3,4", "p101ap", 0, 0x8955),
            new recv_device("iPad3,5", "p102ap", 2, 0x8955),
            new recv_device("iPad3,6", "p103ap", 4, 0x8955),
            new recv_device("iPad4,1", "j71ap", 16, 0x8960),
            new recv_device("iPad4,2", "j72ap", 18, 0x8960),
            new recv_device("iPad4,4", "j85ap", 10, 0x8960),
            new recv_device("iPad4,5", "j86ap", 12, 0x8960),
            new recv_device("iPad4,6", "j87ap", 14, 0x8960),
            new recv_device("iPad4,7", "j85map", 50, 0x8960),
            new recv_device("iPad4,8", "j86map", 52, 0x8960),
            new recv_device("iPad4,9", "j87map", 54, 0x8960),
            new recv_device("iPad5,1", "j96ap", 8, 0x7000),
            new recv_device("iPad5,2", "j97ap", 10, 0x7000),
            new recv_device("iPad5,3", "j81ap", 6, 0x7001),
            new recv_device("iPad5,4", "j82ap", 2, 0x7001),
            new recv_device("iPad6,3", "j127ap", 8, 0x8001),
            new recv_device("iPad6,4", "j128ap", 10, 0x8001),
            new recv_device("iPad6,7", "j98aap", 16, 0x8001),
            new recv_device("iPad6,8", "j99aap", 18, 0x8001),
            new recv_device("iPad6,11", "j71sap", 16, 0x8000), 
            new recv_device("iPad6,11", "j71tap", 16, 0x8003),
            new recv_device("iPad6,12", "j72sap", 18, 0x8000), 
            new recv_device("iPad6,12", "j72tap", 18, 0x8003), 
            new recv_device("iPad7,1", "j120ap", 12, 0x8011),
            new recv_device("iPad7,2", "j121ap", 14, 0x8011),
            new recv_device("iPad7,3", "j207ap", 4, 0x8011),
            new recv_device("iPad7,4", "j208ap", 6, 0x8011),
            new recv_device("iPad7,5", "j71bap", 24, 0x8010),
            new recv_device("iPad7,6", "j72bap", 26, 0x8010),

            // AppleTV
            new recv_device("AppleTV2,1", "k66ap", 16, 0x8930),
            new recv_device("AppleTV3,1", "j33ap", 8, 0x8942),
            new recv_device("AppleTV3,2", "j33iap", 0, 0x8947),
            new recv_device("AppleTV5,3", "j42dap", 52, 0x7000),
            new recv_device("AppleTV6,2", "j105aap", 2, 0x8011),
        };
        

        /// <summary>
        /// One lookup row tying a product type to a hardware model and its board and chip IDs.
        /// </summary>
        struct recv_device
        {
            public string ProductType;
            public string HardwareModel;
            public int BoardId;
            public int ChipId;

            public recv_device(string productType, string hardwareModel, int boardId, int chipId)
            {
                ProductType = productType;
                HardwareModel = hardwareModel;
                BoardId = boardId;
                ChipId = chipId;
            }

            /// <summary>
            /// A missing key yields an empty string or 0; the chip ID is read from the key
            /// "ChipID".
            /// </summary>
            public recv_device(NSDictionary dict)
            {
                ProductType = dict.TryGetValue( "ProductType", string.Empty );
                HardwareModel = dict.TryGetValue( "HardwareModel", string.Empty );
                BoardId = dict.TryGetValue( "BoardId", 0 );
                ChipId = dict.TryGetValue( "ChipID", 0 );
            }
        }

        private IOSUSBConnection owner;
        private string productType = string.Empty;
        private string hardwareModel = string.Empty;
        private string model;
        private string serialNumber;
        private string uniqueDeviceID = string.Empty;
        private int boardId = 0;
        private int chipId = 0;
        private long uniqueChipID = 0;

        /// <summary>
        /// Per-instance flag that is set only after a successful table load.
        /// </summary>
        private bool loaded;

        #endregion //variables and types
                                        
        /// <summary>
        /// Matches the tag case-insensitively at the start of the token and returns the rest with
        /// all leading '[' and trailing ']' characters removed; for example, "bdid:[0E]" with tag
        /// "BDID:" gives "0E".
        /// </summary>
        private bool CheckParseValue(string str, string name, out string value)
        {
            bool ret = str.StartsWith(name, StringComparison.InvariantCultureIgnoreCase);

            if (ret)
            {
		        // The tag length is removed before trimming, so only the brackets around the value
		        // are stripped.
		        value = str.Substring(name.Length).TrimStart( '[' ).TrimEnd( ']' );
                    
            }
	        else
            {
		        value = string.Empty;
            }

            return ret;
        }
    
        /// <summary>
        /// Splits the string on single spaces and fills each field whose tag it recognises; unknown
        /// tokens are ignored, and a repeated tag overwrites the earlier value.
        /// </summary>
        private void ParseValues(string id)
        {
            // ECID is reset first so that a string without an ECID token leaves 0 rather than a
            // stale value.
            uniqueChipID = 0;

            string[] values = id.Split( ' ' );

            foreach ( string value in values )
            {
                string str;

                if (CheckParseValue(value, "ECID:", out str))
                {
			        // Values are parsed as hexadecimal, so "CPID:8960" becomes 35168; if parsing
			        // fails, TryParse writes 0 to the field.
			        long.TryParse(str, NumberStyles.AllowHexSpecifier | NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uniqueChipID);
                    Loger.WriteLine("ECID Id: " + uniqueChipID, LogLevel.Info);

                }
                else if (CheckParseValue(value, "BDID:", out str))
                {
			        int.TryParse(str, NumberStyles.AllowHexSpecifier | NumberStyles.HexNumber, CultureInfo.InvariantCulture, out boardId);
                    Loger.WriteLine("BoardId Id: " + boardId, LogLevel.Info);
                }
                else if (CheckParseValue(value, "CPID:", out str))
                {
			        int.TryParse(str, NumberStyles.AllowHexSpecifier | NumberStyles.HexNumber, CultureInfo.InvariantCulture, out chipId);
                    Loger.WriteLine("Chip Id: " + chipId, LogLevel.Info);
                }
                else if (CheckParseValue(value, "SRNM:", out str))
                {
			        // The value has already had its outer brackets trimmed; DeQuoted is applied to
			        // it a second time.
			        serialNumber = StringUtils.DeQuoted(str, '[', ']');
                }
            }
        }

        /// <summary>
        /// Fills productType, boardId and chipId from the first table row whose hardware model
        /// equals the current one, ignoring case; with no match or an empty model, nothing changes.
        /// </summary>
        void MatchFromHardwareModel()
        {
            if (!string.IsNullOrEmpty(hardwareModel))
            {
                foreach (recv_device rec in irecv_devices)
                {
                    if (string.Equals(rec.HardwareModel, hardwareModel, StringComparison.OrdinalIgnoreCase))
                    {
                        productType = rec.ProductType;
                        boardId = rec.BoardId;
                        chipId = rec.ChipId;
                        break;
                    }
                }
            }
        }
        
        #region IRecoveryModeInfo 成员

        public string ProductType
        {
            get
            {
                return productType;
            }
            set
            {
                productType = value;
            }
        }

        /// <summary>
        /// Derived lazily from productType and cached; once a non-null model is cached, later
        /// productType changes do not update it.
        /// </summary>
        public string Model
        {
            get
            {
                if (model == null)
                {
                    model = ProductTypeModelConverter.ModelFromProductType(productType);
                }

                return model;
            }
            set
            {
                model = value;
            }
        }

        public string HardwareModel
        {
            get
            {
                return hardwareModel;
            }
            set
            {
                // The table match runs only when the value actually changes, so setting the same
                // hardware model again leaves any hand-set IDs untouched.
                if (value != hardwareModel)
                {
                    hardwareModel = value;

                    MatchFromHardwareModel();
                }
            }
        }

        public string SerialNumber
        {
            get
            {
                return serialNumber;
            }
            set
            {
                serialNumber = value;
            }
        }

        public string UniqueDeviceID
        {
            get
            {
                return uniqueDeviceID;
            }
            set
            {
                uniqueDeviceID = value;
            }
        }

        public int BoardId
        {
            get
            {
                return boardId;
            }
            set
            {
                boardId = value;
            }
        }

        public int ChipId
        {
            get
            {
                return chipId;
            }
            set
            {
                chipId = value;
            }
        }

        public long UniqueChipID
        {
            get
            {
                return uniqueChipID;
            }
            set
            {
                uniqueChipID = value;
            }
        }

        #endregion
    }
}
