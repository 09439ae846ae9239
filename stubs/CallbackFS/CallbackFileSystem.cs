// Stand-in for the CallbackFS driver library, a vendor's .NET API over a Windows kernel
// file-system driver that can't be had or run here. Instead of a driver it keeps the driver's
// registrations in the text file cbfs-driver.txt in Path.GetTempPath(), one line a product:
// "<product name> <Version> <DevDrvVersion>", the numbers in hexadecimal such as 0x00050123,
// with " loaded" at the end where the driver is loaded.
using System;
using System.IO;
using System.Linq;

namespace CallbackFS
{
    public struct SERVICE_STATUS
    {
    }

    public static class CallbackFileSystem
    {
        private static string RegistrationFile => Path.Combine(Path.GetTempPath(), "cbfs-driver.txt");

        private static string[] ReadRegistrations()
        {
            return File.Exists(RegistrationFile) ? File.ReadAllLines(RegistrationFile) : new string[0];
        }

        private static string[] FindRegistration(string[] Registrations, string ProductName)
        {
            return Registrations.Select(Line => Line.Split(' ')).FirstOrDefault(Fields => Fields[0] == ProductName);
        }

        public static void GetModuleStatus(string ProductName, int Module, ref bool Installed, ref int Version, ref int DevDrvVersion, ref SERVICE_STATUS ServiceStatus)
        {
            var Fields = FindRegistration(ReadRegistrations(), ProductName);
            Installed = Fields != null;

            if (Installed)
            {
                Version = Convert.ToInt32(Fields[1], 16);
                DevDrvVersion = Convert.ToInt32(Fields[2], 16);
            }
        }

        public static void Uninstall(string CabPath, string ProductName, string InstalledPath, ref uint RebootNeeded)
        {
            if (!File.ReadAllBytes(CabPath).Take(4).SequenceEqual("MSCF"u8.ToArray()))
            {
                throw new InvalidDataException(CabPath + " is not a cabinet file.");
            }

            var Registrations = ReadRegistrations();
            var Fields = FindRegistration(Registrations, ProductName);
            File.WriteAllLines(RegistrationFile, Registrations.Where(Line => Line.Split(' ')[0] != ProductName));
            RebootNeeded = Fields != null && Fields.Last() == "loaded" ? 1u : 0u;
        }

        public static void ShutdownSystem(int Reason, bool Force, bool Restart)
        {
            Console.WriteLine("Stand-in: a system restart was requested; nothing is restarted.");
        }
    }
}
