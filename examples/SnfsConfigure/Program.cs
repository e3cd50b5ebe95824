// Configures the SNFS client as a configuration tool would, then prints the state as the
// library reads it back.
// Usage: SnfsConfigure.exe <device type> <drive letter> <file system name> [name server...]
using System;
using System.Collections;

namespace IxmeZo.Utility.SnfsCommonUtil.Examples
{
    /// <summary>
    /// Needs the device type, drive letter and file system name; any further arguments are name
    /// servers to add.
    /// </summary>
    public static class SnfsConfigure
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: SnfsConfigure.exe <device type> <drive letter> <file system name> [name server...]");
                return 1;
            }

            SnfsCommon snfs = new SnfsCommon();
            // Enum.Parse throws on text that names no SnfsDeviceTypeEnum member and matches names
            // case-sensitively, so a wrong device type ends the run with an exception rather than
            // the usage message.
            SnfsDeviceTypeEnum deviceType = (SnfsDeviceTypeEnum)Enum.Parse(typeof(SnfsDeviceTypeEnum), args[0]);
            // The parameters are written before anything is read back, so the getters below print
            // the state this call produced.
            Console.WriteLine("CreateFileSystemClientParameters: " + snfs.CreateFileSystemClientParameters(deviceType, args[1], args[2]));
            // Each argument from index 3 on is added in turn, and the bool AddFSServer returns is
            // printed beside it.
            for (int i = 3; i < args.Length; ++i)
            {
                Console.WriteLine("AddFSServer " + args[i] + ": " + snfs.AddFSServer(args[i]));
            }

            Console.WriteLine("IsDlcServer: " + SnfsCommon.IsDlcServer());
            Console.WriteLine("IsDlcClient: " + SnfsCommon.IsDlcClient());
            Console.WriteLine("GetFileSystemName: " + SnfsCommon.GetFileSystemName());
            Console.WriteLine("GetDriveLetter: " + SnfsCommon.GetDriveLetter());
            Console.WriteLine("GetSnfsVersion: " + SnfsCommon.GetSnfsVersion());
            // GetFSServers fills the list passed by ref and its result is not checked, so a run
            // that reads no servers prints an empty list.
            ArrayList servers = new ArrayList();
            snfs.GetFSServers(ref servers);
            Console.WriteLine("GetFSServers: " + string.Join(", ", servers.ToArray()));
            return 0;
        }
    }
}
