/*
 * Tests reading, writing, adding, removing, renaming and deleting the name servers file in the
 * install folder's config folder. The add, remove and rename cases show that names match without
 * regard to case or surrounding spaces. Each test starts from a new install folder that holds no
 * name servers file.
 */
using System;
using System.Collections;
using System.IO;
using Xunit;

namespace IxmeZo.Utility.SnfsCommonUtil.Tests
{
    // The name servers file.
    public class NameServersTests : SnfsFixture
    {
        [Fact]
        public void ReadsNameServersSkippingEmptyLines()
        {
            ArrayList servers = new ArrayList();
            // With no file the read returns false and the list stays empty.
            Assert.False(m_snfs.GetFSServers(ref servers));

            // The empty middle line is skipped when read.
            WriteNameServers("srv1", "", "srv2");
            Assert.True(m_snfs.GetFSServers(ref servers));
            Assert.Equal(new object[] { "srv1", "srv2" }, servers.ToArray());
        }

        [Fact]
        public void WritesOneOrTwoNameServers()
        {
            Assert.True(m_snfs.WriteFSNameserversFile("srv1", "srv2"));
            Assert.Equal(new string[] { "srv1", "srv2" }, ReadNameServers());

            // An empty second server leaves a file with just one line.
            Assert.True(m_snfs.WriteFSNameserversFile("srv3", string.Empty));
            Assert.Equal(new string[] { "srv3" }, ReadNameServers());
        }

        [Fact]
        public void AddsNameServerCreatingFileAndSkippingDuplicates()
        {
            Assert.True(m_snfs.AddFSServer("srv1"));
            // " SRV1 " matches srv1 once trimmed and compared without case, so nothing is added,
            // but the call still returns true.
            Assert.True(m_snfs.AddFSServer(" SRV1 "));
            Assert.True(m_snfs.AddFSServer("srv2"));

            Assert.Equal(new string[] { "srv1", "srv2" }, ReadNameServers());
        }

        [Fact]
        public void AddingThisMachineDropsLocalhost()
        {
            WriteNameServers("localhost", "srv1");

            // Adding this machine's own name removes "localhost" and appends the name at the end.
            Assert.True(m_snfs.AddFSServer(Environment.MachineName));
            Assert.Equal(new string[] { "srv1", Environment.MachineName }, ReadNameServers());
        }

        [Fact]
        public void RemovesEveryMatchButNeverTheLastEntry()
        {
            // "SRV2" and " srv2" both match "srv2".
            WriteNameServers("srv1", "SRV2", "srv3", " srv2");

            Assert.True(m_snfs.RemoveFSServer("srv2"));
            Assert.Equal(new string[] { "srv1", "srv3" }, ReadNameServers());

            WriteNameServers("srv1");
            // Removing the only entry returns true but leaves the file as it was, and no temp.txt
            // is left in the config folder.
            Assert.True(m_snfs.RemoveFSServer("srv1"));
            Assert.Equal(new string[] { "srv1" }, ReadNameServers());
            Assert.False(File.Exists(Path.Combine(m_installDir, "config/temp.txt")));
        }

        [Fact]
        public void RenamesEveryMatch()
        {
            WriteNameServers("srv1", "SRV2", "srv3", " srv2");

            Assert.True(m_snfs.ModifyFSServer("srv2", "srv9"));
            // Each match is replaced where it stands, so the order of the lines is kept.
            Assert.Equal(new string[] { "srv1", "srv9", "srv3", "srv9" }, ReadNameServers());
        }

        [Fact]
        public void DeletesNameServersFile()
        {
            WriteNameServers("srv1");

            Assert.True(m_snfs.DeleteFsNameServersFile());
            Assert.False(File.Exists(Path.Combine(m_installDir, NAMESERVERS)));
            // Deleting again when the file is already gone still returns true.
            Assert.True(m_snfs.DeleteFsNameServersFile());
        }
    }
}
