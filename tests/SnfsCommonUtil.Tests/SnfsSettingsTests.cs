/*
 * Tests the static readers of the stored name and drive letter, the generated file system name and
 * disk label prefix, the install folder and version, and the free drive letter list. Most of the
 * cases cover CreateFileSystemClientParameters: what it writes to the V: entry and the VFS key for
 * each device type and revision, which drive letters and revisions it refuses without writing
 * anything, and how FlushMode sets ShAttrFlushSecs.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using Xunit;

namespace IxmeZo.Utility.SnfsCommonUtil.Tests
{
    // The stored settings, the generated names, the install, the free drive letters and the
    // file system client parameters.
    public class SnfsSettingsTests : SnfsFixture
    {
        [Fact]
        public void ReadsStoredFileSystemNameAndDriveLetter()
        {
            // The stored "W:" is returned as "W", without the colon.
            Vfs().SetValue("0", "W:");
            Vfs().SetValue("0FILESYSTEMNAME", "gvfs_a");

            Assert.Equal("gvfs_a", SnfsCommon.GetFileSystemName());
            Assert.Equal("W", SnfsCommon.GetDriveLetter());
        }

        [Fact]
        public void GeneratesNamesFromStoredNameOrHostName()
        {
            // The generated name is "gvfs_" plus the lower-case machine name; the prefix drops
            // those five characters and appends "_K2Disk", e.g. host EDIT1 gives "gvfs_edit1" and
            // "edit1_K2Disk".
            string hostName = "gvfs_" + Environment.MachineName.ToLower();
            Assert.Equal(hostName, SnfsCommon.GenerateFileSystemName(true));
            Assert.Equal(hostName.Substring(5) + "_K2Disk", SnfsCommon.GenerateDiskLabelPrefix(true));

            Vfs().SetValue("0FILESYSTEMNAME", "studio");
            Assert.Equal("studio", SnfsCommon.GenerateFileSystemName(true));
            // False ignores the stored name and uses the host name.
            Assert.Equal(hostName, SnfsCommon.GenerateFileSystemName(false));
            // The stored "studio" has no "gvfs_" start and is used whole in the prefix.
            Assert.Equal("studio_K2Disk", SnfsCommon.GenerateDiskLabelPrefix(true));
        }

        [Fact]
        public void ReadsInstallDirAndVersion()
        {
            Assert.Equal(m_installDir, SnfsCommon.GetSnfsInstallDir());
            Assert.Equal("6.1.0", SnfsCommon.GetSnfsVersion());
            // Revision "6.1.0" gives major version 6.
            Assert.Equal(6, SnfsCommon.GetSnfsMajorVersionNumber());
        }

        [Fact]
        public void ListsDriveLettersNotInUse()
        {
            string[] driveLetters;
            Assert.True(SnfsCommon.GetAvailableDriveLetters(out driveLetters));

            // Letters in use are the first characters of the logical drives; the expected list is
            // A to Z without them, in alphabetical order.
            string[] inUse = Environment.GetLogicalDrives().Select(d => d.Substring(0, 1)).ToArray();
            string[] expected = Enumerable.Range('A', 26).Select(c => ((char)c).ToString()).Except(inUse).ToArray();
            Assert.Equal(expected, driveLetters);
        }

        [Fact]
        public void WritesClientParametersOnFirstConfigurationAndReplacesEarlierEntries()
        {
            // "V" given without a colon is stored as "V:".
            Assert.True(m_snfs.CreateFileSystemClientParameters(SnfsDeviceTypeEnum.DlcClient, "V", "gvfs_x"));

            RegistryKey fstab = Fstab();
            // According to the rows below, for revision 6.1.0 the suffix is "@_cluster0/_addom0".
            Assert.Equal("gvfs_x" + SnfsCommon.SNFS_CLUSTER_NAME, fstab.GetValue("Fsname"));
            Assert.Equal("V:", fstab.GetValue("MntPoint"));
            Assert.Equal(unchecked((int)0x84e42080), fstab.GetValue("MountOptions"));
            Assert.Equal(5, fstab.GetValue("ShAttrFlushSecs"));
            Assert.Equal("V:", Vfs().GetValue("0"));
            Assert.Equal("gvfs_x", Vfs().GetValue("0FILESYSTEMNAME"));
            // A DLC client writes DLC 1.
            Assert.Equal(1, Vfs().GetValue("DLC"));

            Assert.True(m_snfs.CreateFileSystemClientParameters(SnfsDeviceTypeEnum.K2Server, "W:", "gvfs_x"));
            // The second call leaves only the W: entry, and the earlier V: entry is removed; the
            // comparer ignores the case of the name.
            Assert.Equal(new string[] { "W:" }, FstabEntries(), StringComparer.OrdinalIgnoreCase);
        }

        [Theory]
        [InlineData("VV")]
        [InlineData("")]
        [InlineData("1:")]
        public void RefusesBadDriveLetterWritingNothing(string driveLetter)
        {
            // "VV", "" and "1:" are all refused, and not even the VFS key is created.
            Assert.False(m_snfs.CreateFileSystemClientParameters(SnfsDeviceTypeEnum.K2Server, driveLetter, "gvfs_x"));
            Assert.Empty(FstabEntries());
            Assert.Null(Registry.LocalMachine.OpenSubKey(SnfsCommon.VFS_REGISTRY_LOCATION));
        }

        [Theory]
        [InlineData("5.0.1")]
        [InlineData("abc")]
        public void RefusesOtherVersionsWritingNothing(string revision)
        {
            Install(revision);

            // Unlike 6.1.0 and 4.7.2 in the rows below, these revisions make the call fail.
            Assert.False(m_snfs.CreateFileSystemClientParameters(SnfsDeviceTypeEnum.K2Server, "V", "gvfs_x"));
            Assert.Empty(FstabEntries());
            Assert.Null(Registry.LocalMachine.OpenSubKey(SnfsCommon.VFS_REGISTRY_LOCATION));
        }

        /// <summary>
        /// With 4.7.2 the Fsname has no cluster suffix; K2Server and DlcServer get the same mount
        /// options and 48 threads, and only DlcServer writes DLC 2 and MountOptions2 1.
        /// </summary>
        [Theory]
        [InlineData(SnfsDeviceTypeEnum.K2Server, "6.1.0", "gvfs_x@_cluster0/_addom0", 0x04e42080, 48, 0)]
        [InlineData(SnfsDeviceTypeEnum.K2SanClient, "4.7.2", "gvfs_x", 0x00646080, 24, 0)]
        [InlineData(SnfsDeviceTypeEnum.K2Standalone, "6.1.0", "gvfs_x@_cluster0/_addom0", 0x00640080, 12, 0)]
        [InlineData(SnfsDeviceTypeEnum.DlcServer, "6.1.0", "gvfs_x@_cluster0/_addom0", 0x04e42080, 48, 2)]
        public void WritesValuesForDeviceTypeAndVersion(SnfsDeviceTypeEnum deviceType, string revision, string fsname, int mountOptions, int threads, int dlc)
        {
            Install(revision);

            Assert.True(m_snfs.CreateFileSystemClientParameters(deviceType, "V:", "gvfs_x"));
            RegistryKey fstab = Fstab();
            Assert.Equal(fsname, fstab.GetValue("Fsname"));
            Assert.Equal(mountOptions, fstab.GetValue("MountOptions"));
            // Convert.ToInt32 turns a missing MountOptions2 (null) into 0, so rows that write no
            // value also pass.
            Assert.Equal(dlc == 2 ? 1 : 0, Convert.ToInt32(fstab.GetValue("MountOptions2")));
            Assert.Equal(threads, fstab.GetValue("Threads"));
            Assert.Equal(dlc, Vfs().GetValue("DLC"));
        }

        [Theory]
        [InlineData(0, 5)]
        [InlineData(1, 2)]
        [InlineData(7, null)]
        public void SetsShAttrFlushSecsFromFlushMode(int flushMode, object flushSecs)
        {
            // FlushMode 0 gives 5 seconds and 1 gives 2, while 7 writes no value, so GetValue
            // returns null.
            Registry.LocalMachine.CreateSubKey(SnfsCommon.SNFS_MODE_KEY).SetValue("FlushMode", flushMode);

            Assert.True(m_snfs.CreateFileSystemClientParameters(SnfsDeviceTypeEnum.K2Server, "V", "gvfs_x"));
            Assert.Equal(flushSecs, Fstab().GetValue("ShAttrFlushSecs"));
        }
    }
}
