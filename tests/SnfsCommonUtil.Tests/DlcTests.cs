/*
 * Tests how SnfsCommon reads the DLC role from the DLC value under the VFS key, and how setting up
 * and resetting a DLC client or server changes the client parameters entry, its Nics subkey and
 * the name servers file. Each test starts from the registry and install folder the base fixture
 * builds.
 */
using Microsoft.Win32;
using System;
using Xunit;

namespace IxmeZo.Utility.SnfsCommonUtil.Tests
{
    // The DLC role, and setting up and clearing the DLC client and server.
    public class DlcTests : SnfsFixture
    {
        [Fact]
        public void ReadsDlcRole()
        {
            // The value is written as a DWord: 2 reads as server, 1 as client and 0 as neither.
            Vfs().SetValue("DLC", 2, RegistryValueKind.DWord);
            Assert.True(SnfsCommon.IsDlcServer());
            Assert.False(SnfsCommon.IsDlcClient());

            Vfs().SetValue("DLC", 1, RegistryValueKind.DWord);
            Assert.False(SnfsCommon.IsDlcServer());
            Assert.True(SnfsCommon.IsDlcClient());

            Vfs().SetValue("DLC", 0, RegistryValueKind.DWord);
            Assert.False(SnfsCommon.IsDlcServer());
            Assert.False(SnfsCommon.IsDlcClient());
        }

        [Fact]
        public void MissingOrNonDwordRoleReadsAsNeither()
        {
            // Vfs() creates the key with no DLC value in it, so both reads find no role.
            Vfs().Close();
            Assert.False(SnfsCommon.IsDlcServer());
            Assert.False(SnfsCommon.IsDlcClient());

            // A string "1" is not a DWord and reads as neither role, though its text matches the
            // client value.
            Vfs().SetValue("DLC", "1");
            Assert.False(SnfsCommon.IsDlcServer());
            Assert.False(SnfsCommon.IsDlcClient());
        }

        [Fact]
        public void SetsUpDlcClient()
        {
            // With no argument SetDlcClient uses drive V, as the drive letter check and Fstab()
            // show.
            Assert.True(m_snfs.SetDlcClient());

            Assert.True(SnfsCommon.IsDlcClient());
            Assert.Equal("V", SnfsCommon.GetDriveLetter());
            // The stored name is the one generated from the host name, since false ignores any
            // stored name.
            Assert.Equal(SnfsCommon.GenerateFileSystemName(false), SnfsCommon.GetFileSystemName());
            // The unchecked cast is needed because 0x84e42080 has bit 31 set and is larger than
            // int.MaxValue; a DWord reads back as a signed int.
            Assert.Equal(unchecked((int)0x84e42080), Fstab().GetValue("MountOptions"));
        }

        [Fact]
        public void SetsUpDlcServerWithGivenMacAndKeepsItWhenSetUpAgain()
        {
            // The given MAC, written without separators, becomes the only subkey under Nics.
            Assert.True(m_snfs.SetDlcServer("02fc00000099"));
            Assert.True(SnfsCommon.IsDlcServer());
            Assert.Equal(new string[] { "02fc00000099" }, Fstab().OpenSubKey("Nics").GetSubKeyNames());

            // Configuring the same drive again as a DLC server keeps the existing Nics entry.
            Assert.True(m_snfs.CreateFileSystemClientParameters(SnfsDeviceTypeEnum.DlcServer, "V", "gvfs_x"));
            Assert.Equal(new string[] { "02fc00000099" }, Fstab().OpenSubKey("Nics").GetSubKeyNames());

            // On another drive letter the MAC moves to the new entry.
            Assert.True(m_snfs.SetDlcClient("W:"));
            Assert.Equal(new string[] { "02fc00000099" }, Registry.LocalMachine.OpenSubKey(SnfsCommon.SNFS_CLIENT_PARAMS_KEY + "\\W:\\Nics").GetSubKeyNames());
        }

        [Fact]
        public void SetsUpDlcServerWithControlNicMac()
        {
            Assert.True(m_snfs.SetDlcServer());

            // The expected subkey is the control adapter's MAC without colons and in lower case,
            // e.g. "02:FC:00:00:00:01" becomes "02fc00000001".
            string controlMac = NetworkHelper.GetControlMacAddr().Replace(":", "").ToLower();
            Assert.Equal(new string[] { controlMac }, Fstab().OpenSubKey("Nics").GetSubKeyNames());
        }

        [Fact]
        public void ResetDlcServerKeepsOnlyBitsOneToThree()
        {
            Assert.True(m_snfs.SetDlcServer("02fc00000099"));
            // 0x10F has bits 0 to 3 and bit 8 set.
            Registry.LocalMachine.OpenSubKey(SnfsCommon.SNFS_CLIENT_PARAMS_KEY + "\\V:", true).SetValue("MountOptions2", 0x10F, RegistryValueKind.DWord);

            Assert.True(m_snfs.ResetDlcServer());
            // 0x10F & 0xE = 0xE: bits 0 and 8 are cleared, bits 1 to 3 are kept, and the Nics
            // subkey is removed.
            Assert.Equal(0xE, Fstab().GetValue("MountOptions2"));
            Assert.Null(Fstab().OpenSubKey("Nics"));
        }

        [Fact]
        public void ResetDlcServerWithNoSettingsWritesLoopbackNameServer()
        {
            WriteNameServers("srv1", "srv2");

            // With no DLC server set up the reset returns false, yet it still replaces both name
            // servers with the single address 192.168.200.200.
            Assert.False(m_snfs.ResetDlcServer());
            Assert.Equal(new string[] { "192.168.200.200" }, ReadNameServers());
        }

        [Fact]
        public void ResetDlcClientClearsOnlyBit31()
        {
            Assert.True(m_snfs.SetDlcClient());

            Assert.True(m_snfs.ResetDlcClient());
            // 0x84e42080 with bit 31 cleared is 0x04e42080; every other bit stays as it was.
            Assert.Equal(0x04e42080, Fstab().GetValue("MountOptions"));
            Assert.Null(Fstab().OpenSubKey("Nics"));
        }
    }
}
