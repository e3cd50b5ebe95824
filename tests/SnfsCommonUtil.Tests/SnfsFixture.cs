/*
 * Base class for the SnfsCommon tests. xUnit builds a new instance for each test, so the
 * constructor first deletes the keys the library and installer write, then records a new temporary
 * install folder with revision 6.1.0, creates the client key and the config folder, and Dispose
 * deletes the folder afterwards. Under Mono the registry is kept in files under
 * MONO_REGISTRY_PATH, which the static constructor points at a random temporary folder unless it
 * is already set. The helpers open the VFS key and the V: client parameters entry, list the
 * entries, and read and write the name servers file.
 */
using Microsoft.Win32;
using System;
using System.IO;
using Xunit;

// The tests share one registry store, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxmeZo.Utility.SnfsCommonUtil.Tests
{
    /// <summary>
    /// Gives each test a registry holding only what the SNFS client installer leaves, with a
    /// new install folder, revision "6.1.0" unless the test installs another one.
    /// </summary>
    public abstract class SnfsFixture : IDisposable
    {
        /// <summary>
        /// The path is relative to the install folder.
        /// </summary>
        protected const string NAMESERVERS = "config/fsnameservers";
        protected SnfsCommon m_snfs = new SnfsCommon();
        /// <summary>
        /// Only a name at this point; the constructor creates its config folder.
        /// </summary>
        protected string m_installDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        static SnfsFixture()
        {
            // Never the machine's own registry store, whatever the test command sets.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH")))
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        }

        protected SnfsFixture()
        {
            // Passing false makes DeleteSubKeyTree skip keys that are absent instead of throwing.
            foreach (string key in new string[] { SnfsCommon.GVG_REGISTRY_LOCATION, SnfsCommon.SNFS_CLIENT_KEY, @"Software\ADIC" })
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            // Tests that need another revision call Install again, which overwrites these values.
            Install("6.1.0");
            Registry.LocalMachine.CreateSubKey(SnfsCommon.SNFS_CLIENT_KEY).Close();
            Directory.CreateDirectory(Path.Combine(m_installDir, "config"));
        }

        public void Dispose()
        {
            // Deleting recursively also removes the name servers file; the registry keys are
            // cleared by the next test's constructor.
            Directory.Delete(m_installDir, true);
        }

        protected void Install(string revision)
        {
            RegistryKey snfsKey = Registry.LocalMachine.CreateSubKey(SnfsCommon.SNFS_REGISTRY_LOCATION);
            snfsKey.SetValue(SnfsCommon.SNFS_REGISTRY_ROOT_KEY, m_installDir);
            snfsKey.SetValue(SnfsCommon.SNFS_REGISTRY_REVISION_KEY, revision);
            snfsKey.Close();
        }

        protected static RegistryKey Vfs()
        {
            // CreateSubKey opens the key writable and creates it if absent, so calling Vfs() alone
            // makes the key exist; tests that check it is absent use OpenSubKey instead.
            return Registry.LocalMachine.CreateSubKey(SnfsCommon.VFS_REGISTRY_LOCATION);
        }

        protected static RegistryKey Fstab()
        {
            // Opens read-only and gives null when there is no V: entry; tests that write to the
            // entry open it themselves with true.
            return Registry.LocalMachine.OpenSubKey(SnfsCommon.SNFS_CLIENT_PARAMS_KEY + "\\V:");
        }

        protected static string[] FstabEntries()
        {
            RegistryKey fstab = Registry.LocalMachine.OpenSubKey(SnfsCommon.SNFS_CLIENT_PARAMS_KEY);
            // An empty array stands for no client parameters key at all.
            return fstab == null ? new string[0] : fstab.GetSubKeyNames();
        }

        protected void WriteNameServers(params string[] lines)
        {
            // WriteAllLines replaces the whole file and ends every line, the last one too, with a
            // newline.
            File.WriteAllLines(Path.Combine(m_installDir, NAMESERVERS), lines);
        }

        protected string[] ReadNameServers()
        {
            return File.ReadAllLines(Path.Combine(m_installDir, NAMESERVERS));
        }
    }
}
