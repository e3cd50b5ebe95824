/*
 * Reads and writes the Windows registry settings and the fsnameservers config file for a shared
 * file system client. Static readers take the DLC role, file system name, drive letter, install
 * dir and version from HKLM. CreateFileSystemClientParameters rebuilds the Fstab entry for one
 * drive letter. It then records that letter, the name and the DLC role in the vfs key.
 * GetSnfsSettingsKey, SetDlcNic and the Reset methods later use that record to find the entry
 * again. The fsnameservers methods find the file under the install dir's config folder and rewrite
 * it whole from the list GetFSServers reads.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Management;
using System.IO;
using System.Dynamic;
using System.Linq;

namespace IxmeZo.Utility.SnfsCommonUtil
{
    /// <summary>
    /// Static helpers sit beside instance methods, but the class has no instance fields, so every
    /// instance, m_self included, behaves the same.
    /// </summary>
    public class SnfsCommon
    {
        /// <summary>
        /// Opened through RegistryView.Registry64. The vfs, Fstab and FMF keys are opened through
        /// Registry.LocalMachine, whose view follows the bitness of the process.
        /// </summary>
        public static string SNFS_REGISTRY_LOCATION = @"Software\ADIC\CentraVision File System\1";
        public static string SNFS_CLIENT_FSTAB_KEY = @"Fstab";
        public static string SNFS_CLIENT_KEY = @"SYSTEM\CurrentControlSet\Services\Cvfs\Parameters";
        /// <summary>
        /// Built from the two fields above, which static initialization sets first because they
        /// come earlier in the text. Moved above them, it would join two nulls and give just a
        /// backslash. Each mount is a child of this key named by its drive letter and colon, such
        /// as Fstab\V:.
        /// </summary>
        public static string SNFS_CLIENT_PARAMS_KEY = SNFS_CLIENT_KEY + @"\" + SNFS_CLIENT_FSTAB_KEY;
        public static string SNFS_CLIENT_SVCS_KEY = @"SYSTEM\CurrentControlSet\Services\Cvfs";
        public static string VFS_REGISTRY_LOCATION = @"Software\IxmeZo Group\MAN\vfs";
        public static string MAN_REGISTRY_LOCATION = @"Software\IxmeZo Group\MAN";
        public static string GVG_REGISTRY_LOCATION = @"Software\IxmeZo Group";
        public static string SNFS_REGISTRY_ROOT_KEY = @"CvfsRoot";
        public static string SNFS_REGISTRY_REVISION_KEY = @"CvfsRevision";
        /// <summary>
        /// Appended after an underscore in GenerateDiskLabelPrefix.
        /// </summary>
        public const string STR_SNFS_DISK = "K2Disk";
        public static string SNFS_MODE_KEY = @"Software\IxmeZo Group\FMF";
        /// <summary>
        /// Added to the Fsname values only when the major version is 6.
        /// </summary>
        public static string SNFS_CLUSTER_NAME = @"@_cluster0/_addom0";

        /// <summary>
        /// Shared instance made by the static constructor. ResetDlcServer calls
        /// WriteFSNameserversFile through it.
        /// </summary>
        private static SnfsCommon m_self = null;
        /// <summary>
        /// One logger shared by every method, static and instance alike.
        /// </summary>
        private static Logger m_log = null;

        /// <summary>
        /// Written as the only server line of fsnameservers by ResetDlcServer.
        /// </summary>
        private static string LOOPBACK_ADDR = "192.168.200.200";

        /// <summary>
        /// Name of the DWORD value in the vfs key that holds the role. The constants below give its
        /// values: 0 for none, 1 for client, 2 for server.
        /// </summary>
        private static string DLC_KEY = "DLC";
        private static int DLC_NOTDLC = 0;
        private static int DLC_CLIENT = 1;
        private static int DLC_SERVER = 2;

        public SnfsCommon() { }

        /// <summary>
        /// Runs once, before any static member is first used, so m_log is ready before any method
        /// can log.
        /// </summary>
        static SnfsCommon()
        {
            m_log = new Logger("SnfsCommon");
            m_self = new SnfsCommon();
        }

        // Determine if the system is currently a DLC server.
        // This is a registry setting.
        public static bool IsDlcServer()
        {
            try
            {
                // The key is asked for with write access although it is only read. A caller
                // without write rights therefore gets an exception here, and the catch below turns
                // it into false.
                RegistryKey vfsKey = Registry.LocalMachine.OpenSubKey(VFS_REGISTRY_LOCATION, true);
                if (vfsKey != null)
                {
                    // The default is DLC_NOTDLC, so a missing value reads as not DLC. A non-DWORD
                    // value makes the cast throw, and the catch turns that into false.
                    return (int)vfsKey.GetValue(DLC_KEY, DLC_NOTDLC) == DLC_SERVER;
                }
            }
            catch { }
            return false;
        }

        // Determine if the system is currently a DLC client.
        // This is a registry setting.
        public static bool IsDlcClient()
        {
            try
            {
                RegistryKey vfsKey = Registry.LocalMachine.OpenSubKey(VFS_REGISTRY_LOCATION, true);
                if (vfsKey != null)
                {
                    // Reads the same DWORD as IsDlcServer, so at most one of the two can return
                    // true.
                    return (int)vfsKey.GetValue(DLC_KEY, DLC_NOTDLC) == DLC_CLIENT;
                }
            }
            catch { }
            return false;
        }

        // Return the file system name
        public static string GetFileSystemName()
        {
            try
            {
                RegistryKey vfsKey = Registry.LocalMachine.OpenSubKey(VFS_REGISTRY_LOCATION, true);
                if (vfsKey != null)
                {
                    // Written by CreateFileSystemClientParameters without the cluster suffix. A
                    // non-string value makes the cast throw, and the method falls through to an
                    // empty result.
                    string fsName = (string)vfsKey.GetValue("0FILESYSTEMNAME");
                    if (fsName != null)
                        return fsName;
                }
            }
            catch { }

            // Also returned when the vfs key or the value is missing.
            return string.Empty;
        }

        /// <summary>
        /// Returns the stored name only when usePreviousName is true and a name exists. Otherwise
        /// the name is built from the machine name: for a machine HOST1 it is "gvfs_host1".
        /// </summary>
        public static string GenerateFileSystemName(bool usePreviousName)
        {
            try
            {
                if (usePreviousName)
                {
                    RegistryKey vfsKey = Registry.LocalMachine.OpenSubKey(VFS_REGISTRY_LOCATION, true);
                    if (vfsKey != null)
                    {
                        string fsName = (string)vfsKey.GetValue("0FILESYSTEMNAME");
                        if (fsName != null)
                            return fsName;
                    }
                }

            }
            catch { }

            return "gvfs_" + System.Environment.MachineName.ToLower();
        }

        /// <summary>
        /// Example: for "gvfs_host1" the prefix is first "gvfs_host1_" plus STR_SNFS_DISK. Removing
        /// the first "gvfs_" then gives "host1_" plus STR_SNFS_DISK. A stored name without "gvfs_"
        /// is kept whole.
        /// </summary>
        public static string GenerateDiskLabelPrefix(bool useCurrentFsName)
        {
            string prefix = GenerateFileSystemName(useCurrentFsName) + "_" + STR_SNFS_DISK;

            int index = prefix.IndexOf("gvfs_");
            if (index >= 0)
            {
                prefix = prefix.Remove(index, "gvfs_".Length);
            }

            return prefix;
        }

        public static string GetDriveLetter()
        {
            try
            {
                RegistryKey vfsKey = Registry.LocalMachine.OpenSubKey(VFS_REGISTRY_LOCATION, true);
                if (vfsKey != null)
                {
                    // The "0" value holds the mount point as written by
                    // CreateFileSystemClientParameters, such as "V:", and only its first character
                    // is returned. An empty stored string makes Substring throw, which yields an
                    // empty result.
                    String strDriveLetter = (string)vfsKey.GetValue("0");
                    if (strDriveLetter != null)
                        return strDriveLetter.Substring(0, 1);
                }
            }
            catch { }

            return string.Empty;
        }

        // Return the installed SNFS install dir
        public static String GetSnfsInstallDir()
        {
            // The 64-bit view lets a 32-bit process still see the native key. Unlike the vfs
            // readers, this method has no try/catch, so registry errors and a non-string value
            // reach the caller.
            RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

            localKey = localKey.OpenSubKey(SNFS_REGISTRY_LOCATION);
            if (localKey != null)
            {
                string snfsRoot = (string)localKey.GetValue(SNFS_REGISTRY_ROOT_KEY);
                if (snfsRoot != null)
                {
                    return snfsRoot;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns false with an empty array only when GetLogicalDrives throws. Otherwise the
        /// result is the letters not used by any logical drive.
        /// </summary>
        public static bool GetAvailableDriveLetters(out string[] driveLetters)
        {
            string[] localDrives = null;
            try
            {
                localDrives = System.Environment.GetLogicalDrives();
            }
            catch (Exception ex)
            {
                m_log.Write("Error while getting logical drives: " + ex.Message);
                driveLetters = new string[0];
                return false;
            }

            StringCollection availableDriveLetters = new StringCollection();
            
            // All 26 letters, in order, so the result stays alphabetical. With drives C and D
            // present it is A, B, E through Z.
            availableDriveLetters.AddRange(new string[] { "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L", "M", "N"
                , "O", "P", "Q", "R", "S", "T", "U", "V", "W", "X", "Y", "Z" });

            for (int i = 0; i < localDrives.Length; ++i)
            {
                string driveLetter = localDrives[i];
                // A root such as "C:\" is reduced to "C" before it is removed from the list.
                driveLetter = driveLetter.Substring(0, 1);
                availableDriveLetters.Remove(driveLetter);
            }

            driveLetters = new string[availableDriveLetters.Count];
            availableDriveLetters.CopyTo(driveLetters, 0);

            return true;
        }

        /// <summary>
        /// Returns an empty string when either key or the CvfsRevision value is missing. The using
        /// blocks close both keys.
        /// </summary>
        public static String GetSnfsVersion()
        {
            string snfsVer = string.Empty;

            using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                if (localKey != null)
                {
                    using (RegistryKey adicKey = localKey.OpenSubKey(SNFS_REGISTRY_LOCATION))
                    {
                        if (adicKey != null)
                        {
                            snfsVer = adicKey.GetValue(SNFS_REGISTRY_REVISION_KEY, snfsVer) as string;
                        }
                    }
                }
            }

            return snfsVer;
        }

        public static int GetSnfsMajorVersionNumber()
        {
            int versionNumber;
            // Parses only the text before the first dot, so "6.4.0" gives 6. An empty version
            // splits to a single empty string, which fails to parse and gives 0.
            if (!Int32.TryParse(GetSnfsVersion().Split('.')[0], out versionNumber))
            {
                //Failed to parse int from string. Eject!
                versionNumber = 0;
                m_log.Write("Failed to parse SNFS major version number.");
            }

            return versionNumber;
        }

        /// <summary>
        /// Creates the registry files for SNFS.
        /// </summary>
        /// <param name="SnfsType">The type of SNFS.</param>
        /// <param name="driveLetter">The drive letter. Ex: 'V' or 'V:'</param>
        /// 
        /// <param name="fileSystemName">Now require a fileSystemName since it is
        ///                               a unique part of the path
        ///                               for the sleeper thread</param>
        public bool CreateFileSystemClientParameters(SnfsDeviceTypeEnum SnfsType, string driveLetter, string fileSystemName)
        {
            // Only major versions 4 and 6 build an entry. Any other version, including 0 from a
            // failed parse, logs and returns false before the registry is touched.
            int snfsMajorVersion = GetSnfsMajorVersionNumber();
            switch (snfsMajorVersion)
            {
                case 4:
                case 6:
                    // Add the cluster name for version 6. Needed for multiple network card support.
                    string finalFSName = fileSystemName + (snfsMajorVersion == 6 ? SNFS_CLUSTER_NAME : "");

                    // Accepts a letter with or without a colon and keeps its case: "V" becomes
                    // "V:", "v:" stays "v:". Anything else, such as "V:\" or "VV", is rejected
                    // before any write.
                    string finalDriveLetter = "";
                    if (driveLetter.Length == 1 && Char.IsLetter(driveLetter[0]))
                    {
                        finalDriveLetter = driveLetter + ":";
                    }
                    else if (driveLetter.Length == 2 && Char.IsLetter(driveLetter[0]) && driveLetter[1] == ':')
                    {
                        finalDriveLetter = driveLetter;
                    }
                    else
                    {
                        m_log.Write("Invalid drive letter '" + driveLetter + "'. Must consist one letter and an optional semicolon.");
                        return false;
                    }

                    // Makes sure the group, MAN and vfs keys exist, so the vfs open further down
                    // finds a key. Its result is not checked here. A failure shows up later as a
                    // null key, which the general catch turns into false.
                    CheckRegistryPath();
                    RegistryKey regFstab = null;
                    RegistryKey regParms = null;
                    RegistryKey regSnfsSettings = null;
                    RegistryKey regVfs = null;

                    try
                    {
                        // If the key is missing, OpenSubKey returns null and the next SetValue
                        // throws, which lands in the general catch.
                        RegistryKey localKey =RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                        localKey = localKey.OpenSubKey(SNFS_REGISTRY_LOCATION, true);
                        localKey.SetValue("NotifyDeskTop", 0u, RegistryValueKind.DWord);// Disable desktop notifications

                        /// Create K2_Edit/K2_Client registry settings for SNFS
                        regParms = Registry.LocalMachine.OpenSubKey(SNFS_CLIENT_KEY, true);
                        // An int passed without a kind is stored as a DWORD. If the service
                        // Parameters key is missing, regParms is null and the method ends in the
                        // general catch.
                        regParms.SetValue("OemID", 0x74577600);

                        // Opens Fstab if it exists, or creates it.
                        regFstab = regParms.CreateSubKey(SNFS_CLIENT_FSTAB_KEY);

                        // Preserve the NIC setting, whether it was configured on this computer or promoted from a DLC client
                        string macAddr = string.Empty;
                        // This read must come before the Fstab subtree is deleted below. The
                        // settings key resolves to Fstab\<letter>: from the drive letter still
                        // stored in the vfs key, so the Nics key being preserved lives inside the
                        // tree that gets wiped. With no drive letter stored yet there is no
                        // previous NIC to preserve.
                        string settingsKey = SnfsCommon.GetSnfsSettingsKey();
                        RegistryKey nicsKey = settingsKey == string.Empty ? null : Registry.LocalMachine.OpenSubKey(settingsKey + "\\Nics", true);
                        if (nicsKey != null)
                        {
                            // FirstOrDefault gives null when Nics has no subkeys, so macAddr is
                            // empty only when no Nics key was found at all.
                            macAddr = nicsKey.GetSubKeyNames().FirstOrDefault();
                        }

                        // Clears every device entry under Fstab, so only the new drive letter
                        // remains. An earlier W: entry, for example, is removed when V: is
                        // written.
                        foreach (string strDeviceKey in regFstab.GetSubKeyNames())
                        {
                            regFstab.DeleteSubKeyTree(strDeviceKey);
                        }

                        //K2Servers default are DlcServer = false and DlcClient = false so leave bit flags at 0.
                        uint dlcServerState = 0;
                        // The names cross the types. The bit 31 value set for DlcClient goes into
                        // MountOptions, and the bit 0 value set for DlcServer goes into
                        // MountOptions2. ResetDlcClient and ResetDlcServer clear those same bits.
                        uint dlcClientState = 0;
                        if (SnfsType == SnfsDeviceTypeEnum.DlcClient)
                            dlcServerState = 0x80000000; // bit 31
                        else if (SnfsType == SnfsDeviceTypeEnum.DlcServer)
                            dlcClientState = 1;  // bit 0

                        // Opens or creates the entry for the normalised letter, such as Fstab\V:.
                        // Every value below goes under it.
                        regSnfsSettings = regFstab.CreateSubKey(finalDriveLetter);
                        regSnfsSettings.SetValue("AioThreads", 32);
                        regSnfsSettings.SetValue("AttrFlushSecs", 30);
                        regSnfsSettings.SetValue("BufferCacheMax", 0);
                        regSnfsSettings.SetValue("BufferCacheMin", 0);
                        regSnfsSettings.SetValue("BufCacheAutoDmaRdLen", 0x80001);
                        regSnfsSettings.SetValue("BufCacheAutoDmaWrtLen", 0x80001);
                        regSnfsSettings.SetValue("BufCacheReadAhead", 0);
                        regSnfsSettings.SetValue("BufferCacheCap", 512);
                        regSnfsSettings.SetValue("CacheBufSize", 0x80000);
                        regSnfsSettings.SetValue("CacheHighWaterMark", 0);
                        regSnfsSettings.SetValue("CacheHoldSecs", 0);
                        regSnfsSettings.SetValue("CacheLowWaterMark", 0);
                        regSnfsSettings.SetValue("CacheMax", 0);
                        // Both values take finalFSName, which carries the cluster suffix on
                        // version 6. The vfs "0FILESYSTEMNAME" value later takes the bare
                        // fileSystemName.
                        regSnfsSettings.SetValue("FsDisplayName", finalFSName);
                        regSnfsSettings.SetValue("Fsname", finalFSName);
                        regSnfsSettings.SetValue("MaxNPPoolMBs", 64);
                        regSnfsSettings.SetValue("MntPoint", finalDriveLetter);
                        regSnfsSettings.SetValue("MountRetrans", 1);
                        // RegistryValueKind.DWord is passed because a uint given without a kind
                        // would be stored as a string. The value is 1 only for DlcServer and 0
                        // otherwise.
                        regSnfsSettings.SetValue("MountOptions2", 0x00000000u | dlcClientState, RegistryValueKind.DWord);
                        regSnfsSettings.SetValue("NrtioTokenHold", 60);
                        regSnfsSettings.SetValue("ReTrans", 12);
                        regSnfsSettings.SetValue("SysLogLevel", 6);
                        regSnfsSettings.SetValue("Timeout", 50);
                        regSnfsSettings.SetValue("DirCacheSize", 10485760);
                        regSnfsSettings.SetValue("BufCacheIods", 0x00000000);
                        // The standalone mask ignores the DLC bit. The other types OR in
                        // dlcServerState, whose cast to int is negative when bit 31 is set.
                        // Example: on version 6 a DlcClient gets 0x04e42080 | 0x80000000 =
                        // 0x84e42080.
                        if (SnfsType == SnfsDeviceTypeEnum.K2Standalone)
                            regSnfsSettings.SetValue("MountOptions", 0x00640080, RegistryValueKind.DWord);
                        else if (snfsMajorVersion == 4)
                            regSnfsSettings.SetValue("MountOptions", 0x00646080 | (int)dlcServerState, RegistryValueKind.DWord);
                        else
                            regSnfsSettings.SetValue("MountOptions", 0x04e42080 | (int)dlcServerState, RegistryValueKind.DWord);

                        // Server and DLC server get 48 threads. The SAN, I/O appliance, shared
                        // storage and DLC clients get 24. Every other device type gets 12.
                        if ((SnfsType == SnfsDeviceTypeEnum.K2Server) || (SnfsType == SnfsDeviceTypeEnum.DlcServer))
                            regSnfsSettings.SetValue("Threads", 48);
                        else if ((SnfsType == SnfsDeviceTypeEnum.K2SanClient) || (SnfsType == SnfsDeviceTypeEnum.StratusIOAppliance) || (SnfsType == SnfsDeviceTypeEnum.GVIOSharedStorageClient) || (SnfsType == SnfsDeviceTypeEnum.DlcClient))
                            regSnfsSettings.SetValue("Threads", 24);
                        else
                            regSnfsSettings.SetValue("Threads", 12);

                        // A missing FMF key or FlushMode value reads as 0. A string value is
                        // parsed by Convert.ToInt32, and non-numeric text throws into the general
                        // catch. Modes other than 0 and 1 write no ShAttrFlushSecs.
                        RegistryKey fmfKey = Registry.LocalMachine.OpenSubKey(SNFS_MODE_KEY, true);
                        int flushMode = 0;
                        if (fmfKey != null)
                        {
                            if (fmfKey.GetValue("FlushMode") != null)
                                flushMode = Convert.ToInt32(fmfKey.GetValue("FlushMode"));
                        }

                        if (flushMode == 0)
                        {
                            // Write mode
                            regSnfsSettings.SetValue("ShAttrFlushSecs", 5);
                        }
                        else if (flushMode == 1)
                        {
                            // Nearline mode
                            regSnfsSettings.SetValue("ShAttrFlushSecs", 2);
                        }
                        // The vfs "0" value still holds the previous drive letter here, because the
                        // vfs values are only rewritten further down, so SetDlcNic is given the key
                        // of the new entry.
                        if ((SnfsType == SnfsDeviceTypeEnum.DlcClient) || (SnfsType == SnfsDeviceTypeEnum.DlcServer))
                        {
                            // Create a Nics that the DLC client will connect to: only xInch, no
                            // missionCritical.
                            regSnfsSettings.CreateSubKey("Nics");
                            // DLC types declare one proxy NIC, and every other type gets 0, as
                            // written below.
                            regSnfsSettings.SetValue("ProxyNumNics", 1);
                            // A Nics key with no subkeys left macAddr null, which passes this
                            // test. SetDlcNic then falls back to the control MAC. When no Nics key
                            // existed, macAddr is empty and no NIC is written here.
                            if (macAddr != string.Empty)
                            {
                                SetDlcNic(macAddr, SNFS_CLIENT_PARAMS_KEY + "\\" + finalDriveLetter);
                            }
                        }
                        else
                            regSnfsSettings.SetValue("ProxyNumNics", 0);

                        regSnfsSettings.SetValue("ProxyPath", 0);
                        regSnfsSettings.SetValue("RescanTimeout", 0);

                        // The ProxyGlobal child is created under the drive entry, beside Nics.
                        RegistryKey subParam = regSnfsSettings.CreateSubKey("ProxyGlobal");
                        subParam.SetValue("WindowSize", 0x40);
                        subParam.SetValue("Ndmons", 0x08);
                        subParam.SetValue("Sbufsize", 0x200);
                        subParam.SetValue("Sbufcount", 0x10);

                        /// Create VFS registry settings for SNFS Wrapper
                        regVfs = Registry.LocalMachine.OpenSubKey(VFS_REGISTRY_LOCATION, true);

                        // Mount point
                        regVfs.SetValue("0", finalDriveLetter);

                        // FS name
                        regVfs.SetValue("0FILESYSTEMNAME", fileSystemName);

                        // DLC(Data Light Client) settings
                        if (SnfsType == SnfsDeviceTypeEnum.DlcServer)
                            regVfs.SetValue(DLC_KEY, DLC_SERVER, RegistryValueKind.DWord);
                        else if (SnfsType == SnfsDeviceTypeEnum.DlcClient)
                            regVfs.SetValue(DLC_KEY, DLC_CLIENT, RegistryValueKind.DWord);
                        else
                            regVfs.SetValue(DLC_KEY, DLC_NOTDLC, RegistryValueKind.DWord);
                    }
                    catch (System.UnauthorizedAccessException e)
                    {
                        // SetValue on a key that was not opened writable, or a refused write, ends
                        // here. Values written before the failure stay in place. The Fstab entry
                        // may then exist while the vfs key still names the previous drive and
                        // role.
                        m_log.Write(e.Message);
                        return false;
                    }
                    catch (System.Exception e)
                    {
                        // A SecurityException from an open without rights, a null key or a failed
                        // conversion lands here. Any partial writes stay in place, as in the catch
                        // above.
                        m_log.Write("Failed to set the registry settings. " + e.Message);
                        return false;
                    }
                    finally
                    {
                        // Runs on success and after either catch returns. Each of these four keys
                        // may still be null if the failure came before it was opened.
                        if (regSnfsSettings != null)
                            regSnfsSettings.Close();
                        if (regFstab != null)
                            regFstab.Close();
                        if (regParms != null)
                            regParms.Close();
                        if (regVfs != null)
                            regVfs.Close();
                    }
                    // Leads to the return of true after the switch.
                    break;
                // These labels share the default block, so the message names three versions, but
                // every version other than 4 and 6 also reaches it.
                case 5:
                case 3:
                case 2:
                default:
                    {
                        m_log.Write($"SNFS versions 5.x, 3.x, and 2.x are not supported in this release. SNFS release {snfsMajorVersion}.x installed.");
                    }
                    return false;
            }

            return true;
        }


        public bool SetDlcClient(string driveLetter = "", string fileSystemName = "")
        {
            // The stored name is read before CreateFileSystemClientParameters rewrites the vfs
            // key, so an existing name is kept.
            fileSystemName = string.IsNullOrEmpty(fileSystemName) ? GenerateFileSystemName(true) : fileSystemName;
            string finalDriveLetter = string.IsNullOrEmpty(driveLetter) ? "V:" : driveLetter;
            return CreateFileSystemClientParameters(SnfsDeviceTypeEnum.DlcClient, finalDriveLetter, fileSystemName);
        }

        //for use during DLC server setup
        public bool SetDlcServer(string macAddress = "")
        {
            // Always mounts at V:, under the stored name or a generated one.
            string fileSystemName = GenerateFileSystemName(true);
            string driveLetter = "V:";

            if (!CreateFileSystemClientParameters(SnfsDeviceTypeEnum.DlcServer, driveLetter, fileSystemName))
            {
                return false;
            }

            // Runs after the vfs drive letter has been rewritten, so SetDlcNic finds the Fstab\V:
            // entry just created. An empty macAddress makes it use the control MAC. A NIC already
            // preserved under a different name stays beside the new one in Nics.
            if (!SetDlcNic(macAddress))
            {
                return false;
            }

            return true;
        }

        //For use when reloading from multiple NIC card registry settings where to DLC configuration registry values need to be set to 0
        public bool ResetDlcServer()
        {
            // After loading this file system as a DLC server, but before reloading the settings from the 
            // control machine, the registry need to be cleared of the DLC server settings (namely bit 0 in MountOptions2)
            // and the NIC subkey.
            try
            {
                // Follows the vfs drive letter, so it acts on the entry of the last
                // CreateFileSystemClientParameters call.
                RegistryKey key = Registry.LocalMachine.OpenSubKey(GetSnfsSettingsKey(), true);
                if (key != null)
                {
                    Object regVal = key.GetValue("MountOptions2");
                    if (regVal != null)
                    {
                        // Unboxing needs a DWORD, which arrives boxed as int. A string or QWORD
                        // value throws, and the catch returns false.
                        uint val = (uint)(int)regVal;
                        val &= 0xe; // clear bit 0
                        key.SetValue("MountOptions2", val, RegistryValueKind.DWord);
                        // DeleteSubKeyTree throws when Nics is missing. The method then returns
                        // false even though MountOptions2 has already been rewritten.
                        key.DeleteSubKeyTree("Nics");
                        return true;
                    }
                }
                // Reached only when the settings key or its MountOptions2 value is missing. The
                // nameservers file is then rewritten with LOOPBACK_ADDR alone, and the method
                // still returns false.
                m_self.WriteFSNameserversFile(LOOPBACK_ADDR, string.Empty);
            }
            catch (System.Exception e)
            {
                m_log.Write("Could not reset DLC server settings. " + e.ToString());
            }
            return false;
        }

        //For use when reloading from multiple NIC card registry settings where to DLC configuration registry values need to be set to 0
        public bool ResetDlcClient()
        {
            // After loading this file system as a DLC client, but before reloading the settings from the 
            // control machine, the registry need to be cleared of the DLC Client settings (namely bit 31 in MountOptions)
            // and the NIC subkey.
            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(GetSnfsSettingsKey(), true);
                if (key != null)
                {
                    Object regVal = key.GetValue("MountOptions");
                    if (regVal != null)
                    {
                        // Needs a DWORD value, as in ResetDlcServer.
                        uint val = (uint)(int)regVal;
                        val &= 0x7fffffff; // ~(bit 31)
                        // With bit 31 cleared the value fits in an int again. For example,
                        // 0x84e42080 becomes 0x04e42080.
                        key.SetValue("MountOptions", (int)val, RegistryValueKind.DWord);
                        // Like ResetDlcServer, a missing Nics key throws after MountOptions has
                        // been written, and the method returns false. The fsnameservers file is
                        // left as it is.
                        key.DeleteSubKeyTree("Nics");
                        return true;
                    }
                }
            }
            catch (System.Exception e)
            {
                m_log.Write("Could not reset DLC server settings. " + e.ToString());
            }
            return false;
        }

        /// <summary>
        /// Opens the files which contains the list of snfs servers and loads the information into the fsServers variable
        ///
        /// </summary>
        /// <param name="fsServers">List of current servers</param>
        public bool GetFSServers(ref System.Collections.ArrayList fsServers)
        {
            string serverName;

            try
            {
                // A missing file returns false and leaves the caller's list unchanged.
                string fsServerFile = GetFsNameServersFilePath();
                if (fsServerFile != string.Empty)
                {
                    StreamReader serversFile = File.OpenText(fsServerFile);
                    // Names are appended to whatever the list already holds, so calling twice with
                    // the same list repeats every entry. Blank lines are skipped.
                    while ((serverName = serversFile.ReadLine()) != null)
                    {
                        if ((serverName != string.Empty) && (serverName != System.Environment.NewLine))
                        {
                            fsServers.Add(serverName);
                        }
                    }
                    serversFile.Close();
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                m_log.Write("GetFSServers() " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// This will write the fsservers file with 2 entries.
        /// </summary>
        /// <param name="fsServer1">Name of first server</param>
        /// <param name="fsServer2">Name of second server</param>
        public bool WriteFSNameserversFile(string fsServer1, string fsServer2)
        {
            try
            {
                // CreateText replaces any existing file. With no install dir in the registry, the
                // path becomes \config\fsnameservers on the root of the current drive.
                StreamWriter fsServers = File.CreateText(GetSnfsInstallDir() + "\\config\\fsnameservers");
                fsServers.WriteLine(fsServer1);
                // The first server is always written, even when empty. The second is written only
                // when it has text.
                if (fsServer2 != null && fsServer2 != string.Empty)
                {
                    fsServers.WriteLine(fsServer2);
                }
                fsServers.Close();
            }
            catch (Exception e)
            {
                m_log.Write("WriteFSNameserversFile() " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// This will add server to the fsnamsservers file.
        /// </summary>
        /// <param name="serverName">Name of server that should be added in fsnameservers file</param>
        public bool AddFSServer(string serverName)
        {
            try
            {
                // A missing file goes to the else branch, which creates the file with serverName
                // as its only line.
                string fsServerFile = GetFsNameServersFilePath();
                if (fsServerFile != string.Empty)
                {
                    StreamReader file = File.OpenText(fsServerFile);
                    bool bServerNameFound = false;
                    bool bLocalhostFound = false;

                    String currentfsServerName = file.ReadLine();
                    // The scan stops at end of file or at the first empty line, so names after a
                    // blank line are not compared.
                    while ((currentfsServerName != null) && (currentfsServerName.Length > 0))
                    {
                        // A "localhost" line counts as this machine only when serverName is the
                        // machine's own name. Example: on HOST1, a file holding "localhost" and
                        // "srv2", adding "host1" becomes "srv2" then "host1".
                        if (currentfsServerName.Trim().ToLower().Equals("localhost") && serverName.Trim().ToLower().Equals(System.Environment.MachineName.ToLower()))
                        {
                            bLocalhostFound = true;
                            currentfsServerName = file.ReadLine();
                            continue;
                        }

                        // Matching trims and ignores case. A match leaves the file untouched.
                        if (currentfsServerName.Trim().ToLower().Equals(serverName.Trim().ToLower()))
                        {
                            bServerNameFound = true;
                            break;
                        }
                        currentfsServerName = file.ReadLine();
                    }
                    file.Close();

                    if (bServerNameFound == false)
                    {
                        ArrayList fsServers = new ArrayList();
                        // The full list is read again after the reader is closed. It has to be
                        // read before CreateText, because CreateText empties the file.
                        GetFSServers(ref fsServers);
                        StreamWriter fsServersFile = File.CreateText(fsServerFile);
                        foreach (string sFsServer in fsServers)
                        {
                            // Localhost lines are dropped only when this machine's name is being
                            // added and a localhost line was seen.
                            if (!(sFsServer.Trim().ToLower().Equals("localhost") && bLocalhostFound))
                            {
                                fsServersFile.WriteLine(sFsServer);
                            }
                        }

                        // The new name is appended last, exactly as passed, without trimming.
                        fsServersFile.WriteLine(serverName);
                        fsServersFile.Close();
                    }
                }
                else
                {
                    StreamWriter fsServersFile = File.CreateText(GetSnfsInstallDir() + "\\config\\fsnameservers");
                    fsServersFile.WriteLine(serverName);
                    fsServersFile.Close();
                }
            }
            catch (Exception e)
            {
                m_log.Write("AddFSServer() " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// This will remove a server from the fsnameservers servers.
        /// </summary>
        /// <param name="serverName">The NetBios name of the server being removed. A different alias can be used here as long
        /// as it matches the alias being added to the file.</param>
        public bool RemoveFSServer(string serverName)
        {
            try
            {
                string fsServerFile = GetFsNameServersFilePath();
                if (fsServerFile != string.Empty)
                {
                    ArrayList fsServers = new ArrayList();
                    GetFSServers(ref fsServers);
                    // The temp file sits beside fsnameservers in the install dir's config folder.
                    string tempFile = GetSnfsInstallDir() + "\\config\\temp.txt";
                    StreamWriter objWrite = File.CreateText(tempFile);
                    bool removeFlag = false;

                    foreach (string fsServer in fsServers)
                    {
                        // Every line whose trimmed text matches serverName, ignoring case, is left
                        // out, so duplicates go together.
                        if (fsServer.Trim().ToLower() != serverName.Trim().ToLower())
                        {
                            objWrite.WriteLine(fsServer);
                            removeFlag = true;
                        }
                    }

                    objWrite.Close();

                    // The temp file replaces the original only when at least one line was kept.
                    // The final delete removes the temp file when it was not moved.
                    if (removeFlag == true)
                    {
                        File.Delete(fsServerFile);
                        File.Move(tempFile, fsServerFile);
                    }
                    File.Delete(tempFile);
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                m_log.Write("RemoveFSServer() " + e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// This will edit the servername in the fsnameservers file.
        /// </summary>
        /// <param name="oldName">The exact name of the server to be replaced</param>
        /// <param name="newName">The name of the new server</param>
        public bool ModifyFSServer(string oldName, string newName)
        {
            try
            {
                string fsServerFile = GetFsNameServersFilePath();
                if (fsServerFile != string.Empty)
                {
                    ArrayList fsServers = new ArrayList();
                    GetFSServers(ref fsServers);
                    string tempFile = GetSnfsInstallDir() + "\\config\\temp.txt";
                    StreamWriter objWrite = File.CreateText(tempFile);
                    bool removeFlag = false;

                    foreach (string fsServer in fsServers)
                    {
                        // Matching trims and ignores case, and every matching line becomes
                        // newName. Other lines are copied as they were.
                        if (fsServer.Trim().ToLower() == oldName.Trim().ToLower())
                        {
                            objWrite.WriteLine(newName);
                            removeFlag = true;
                        }
                        else
                        {
                            objWrite.WriteLine(fsServer);
                            removeFlag = true;
                        }
                    }

                    objWrite.Close();

                    // removeFlag is set for every line copied, so the file is replaced whenever
                    // the list had at least one line. An empty list leaves the original untouched
                    // and the temp file behind.
                    if (removeFlag == true)
                    {
                        File.Delete(fsServerFile);
                        File.Move(tempFile, fsServerFile);
                        // After Move the temp file no longer exists, and deleting a missing file
                        // does nothing.
                        File.Delete(tempFile);
                    }
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                m_log.Write("ModifyFSServer() " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// This will Delete the fsnameservers file.
        /// </summary>
        public bool DeleteFsNameServersFile()
        {
            try
            {
                // An empty path from a missing file fails the Exists check, so nothing is deleted
                // and the method still returns true.
                string fsServerFile = GetFsNameServersFilePath();
                if (File.Exists(fsServerFile))
                    File.Delete(fsServerFile);
            }
            catch (Exception e)
            {
                m_log.Write("Failed to delete fsnameservers file. " + e.Message);
                return false;
            }
            return true;
        }

        ///Thsi function returns the fully qualified name of the file system name servers file if it exissts
        ///otherwise it returns an empty string
        private static string GetFsNameServersFilePath()
        {
            // Callers treat the empty result as "file missing" and branch on it.
            string fsServerFile = GetSnfsInstallDir() + "\\config\\fsnameservers";
            if (File.Exists(fsServerFile))
            {
                return fsServerFile;
            }

            return string.Empty;
        }

        // Construct the registry path of the K2 or Non-K2 service based on the drive letter in its registry
        // Function returns String.Empty if it fails
        private static string GetSnfsSettingsKey()
        {
            try
            {
                // Example: a stored "V:" gives "V", and the key becomes SNFS_CLIENT_PARAMS_KEY +
                // "\V:". With no stored drive letter the result is empty.
                string driveLetter = GetDriveLetter();
                if (driveLetter != string.Empty)
                {
                    return SNFS_CLIENT_PARAMS_KEY + "\\" + driveLetter + ":";
                }
            }
            catch { }

            return string.Empty;
        }

        // Create a 'Nics' sub key containing the Mac addresses of the control NIC and the mission critical NIC
        // under the given settings key, or else under the one of the stored drive letter
        private static bool SetDlcNic(String macAddress = "", string settingsKey = null)
        {
            try
            {
                // A null settingsKey falls back to the entry of the stored drive letter.
                // CreateFileSystemClientParameters passes the new entry's key, because the vfs
                // letter there is still the previous one.
                RegistryKey regSnfsSettings = Registry.LocalMachine.OpenSubKey(settingsKey ?? GetSnfsSettingsKey(), true);
                m_log.Write("Nic " + regSnfsSettings);
                if (regSnfsSettings != null)
                {
                    RegistryKey nicsKey = regSnfsSettings.CreateSubKey("Nics");
                    if (nicsKey != null)
                    {
                        string controlMAC;

                        // Only xinch MAC is needed for DLC
                        if (string.IsNullOrEmpty(macAddress))
                            controlMAC = NetworkHelper.GetControlMacAddr().Replace(":", "").ToLower();
                        else
                            controlMAC = macAddress;

                        // The MAC becomes the name of an empty subkey. CreateSubKey also opens an
                        // existing one, so repeating a MAC adds nothing. Any exception returns
                        // false.
                        if (nicsKey.CreateSubKey(controlMAC) != null)
                            return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Ensures the group, MAN and vfs keys exist, in that order, each one under the one before.
        /// </summary>
        private bool CheckRegistryPath()
        {
            try
            {
                RegistryKey gvgKey = Registry.LocalMachine.OpenSubKey(GVG_REGISTRY_LOCATION, true);
                if (gvgKey == null)
                {
                    m_log.Write("Could not open GVG registry key. Creating.", Logger.EventSeverity.EventInformation);
                    gvgKey = Registry.LocalMachine.CreateSubKey(GVG_REGISTRY_LOCATION);
                    if (gvgKey == null)
                    {
                        m_log.Write("Could not create GVG registry key: " + GVG_REGISTRY_LOCATION);
                        return false;
                    }
                }

                RegistryKey manKey = Registry.LocalMachine.OpenSubKey(MAN_REGISTRY_LOCATION, true);
                if (manKey == null)
                {
                    m_log.Write("Could not open MAN registry key. Creating.", Logger.EventSeverity.EventInformation);
                    // The group key is opened again with write access, so MAN can be created under
                    // it.
                    gvgKey = Registry.LocalMachine.OpenSubKey(GVG_REGISTRY_LOCATION, true);
                    if (gvgKey == null)
                    {
                        m_log.Write("Could not open GVG registry key: " + GVG_REGISTRY_LOCATION);
                        return false;
                    }
                    manKey = gvgKey.CreateSubKey("MAN");
                    if (manKey == null)
                    {
                        m_log.Write("Could not create MAN registry key: " + MAN_REGISTRY_LOCATION);
                        return false;
                    }
                }

                // vfs is opened read-only just to test that it exists. Creation goes through
                // manKey, which is writable.
                RegistryKey vfsKey = manKey.OpenSubKey("vfs");
                if (vfsKey == null)
                {
                    m_log.Write("Could not open vfs registry key. Creating.", Logger.EventSeverity.EventInformation);
                    vfsKey = manKey.CreateSubKey("vfs");
                    if (vfsKey == null)
                    {
                        m_log.Write("Could not create vfs registry key: " + VFS_REGISTRY_LOCATION);
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                m_log.Write("Error checking registry path. " + e.ToString());
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Holds one network adapter's index, MAC, IP, subnet mask and DHCP flag.
    /// </summary>
    struct NWAdapter
    {
        public UInt32 adapterIdx;
        public String mac;
        public String ip;
        public String subnetmask;
        public bool bDHCPEnabled;
    }

    /// <summary>
    /// Chooses the Threads, MountOptions, DLC and Nics settings in
    /// CreateFileSystemClientParameters.
    /// </summary>
    public enum SnfsDeviceTypeEnum
    {
        K2Server,
        K2Standalone,
        K2SanClient,
        GenericClient,
        /// <summary>
        /// DlcServer and DlcClient are the only values that set a DLC role, a DLC mount bit and a
        /// Nics key.
        /// </summary>
        DlcServer,
        DlcClient,
        StratusServer,
        StratusIOAppliance,
        GVIOSharedStorageClient
    }
}
