// Stand-in for the SNFS client installation, which these machines lack. It leaves only what
// the library reads of it: the install folder and revision in LocalMachine, the client's
// parameters key, and the install folder's config folder.
// Usage: SnfsClientInstall.exe <install folder> <revision>
using Microsoft.Win32;
using System;
using System.IO;

namespace IxmeZo.Utility.SnfsCommonUtil.Stubs
{
    public static class SnfsClientInstall
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: SnfsClientInstall.exe <install folder> <revision>");
                return 1;
            }

            RegistryKey snfsKey = Registry.LocalMachine.CreateSubKey(@"Software\ADIC\CentraVision File System\1");
            snfsKey.SetValue("CvfsRoot", args[0]);
            snfsKey.SetValue("CvfsRevision", args[1]);
            snfsKey.Close();
            Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\Cvfs\Parameters").Close();
            Directory.CreateDirectory(Path.Combine(args[0], "config"));
            return 0;
        }
    }
}
