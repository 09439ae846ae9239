/*
 * Removes the CallbackFS driver registered under the name FATXplorer, but only when no process of
 * that name is running. Main asks the library for the driver's install state and versions, then
 * reads console lines until the user picks uninstall or exit. Uninstalling needs cbfs.cab in the
 * working directory and may end with an optional restart. Each handled path ends in
 * Environment.Exit(0), so failures also leave exit code zero.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CallbackFS;

namespace Driver_Uninstaller
{
    class Program
    {
        static void Main()
        {
            Console.WriteLine("Driver Uninstaller - Version: " + System.Reflection.Assembly.GetEntryAssembly().GetName().Version);

            // FindProcess returns a count, so one or more running instances block the uninstall.
            if (FindProcess("FATXplorer") > 0)
            {
                Console.WriteLine("The driver cannot be uninstalled while FATXplorer is running. Press any key to exit.");
                Console.ReadKey();
                Environment.Exit(0);
                return;
            }

            Console.WriteLine("Checking driver status...");
            var Installed = false;
            var Version = 0;
            var DevDrvVersion = 0;
            var ServiceStatus = new SERVICE_STATUS();

            try
            {
                // Installed and both version values are filled only through these ref arguments;
                // if the call throws, the tool exits instead of acting on an unknown driver state.
                CallbackFileSystem.GetModuleStatus("FATXplorer", 2, ref Installed, ref Version, ref DevDrvVersion, ref ServiceStatus);
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to check the driver: {0}. Press any key to exit.", e.Message);
                Console.ReadKey();
                Environment.Exit(0);
                return;
            }

            if (Installed)
            {
                // The major number is the high 16 bits and the minor is the low 16 bits; e.g.
                // Version 0x00050123 prints as 5.291.
                Console.WriteLine("Driver v{0}.{1}.{2}.{3} is installed. Enter U to uninstall or X to exit.",
                    Version >> 16,
                    Version & 0xFFFF,
                    DevDrvVersion >> 16,
                    DevDrvVersion & 0xFFFF);

                // Only unrecognised input repeats the loop; both recognised choices leave through
                // goto Exit.
                while (true)
                {
                    var Input = Console.ReadLine();

                    // ReadLine returns null once input is closed, which exits as X does.
                    switch (Input?.ToLower())
                    {
                        case null:
                        case "x":
                            goto Exit;

                        case "u":
                            try
                            {
                                // A relative path resolves against the current working directory,
                                // not the executable's folder, so starting the tool from elsewhere
                                // reports the package as missing.
                                if (!File.Exists("cbfs.cab"))
                                {
                                    Console.WriteLine("The integration driver package (cbfs.cab) is missing. Redownload FATXplorer to fix this problem. Press any key to exit.");
                                    Console.ReadKey();
                                }
                                else
                                {
                                    uint RebootNeeded = 0;
                                    // RebootNeeded is written through the ref argument; a nonzero
                                    // value means removal completes only after a restart.
                                    CallbackFileSystem.Uninstall("cbfs.cab", "FATXplorer", string.Empty, ref RebootNeeded);

                                    if (RebootNeeded != 0)
                                    {
                                        Console.WriteLine("You must restart your computer to finish uninstalling the driver. Press R to restart or X to exit without restarting.");

                                        // Any key other than R, not just X, skips the restart and
                                        // goes on to exit.
                                        switch (Console.ReadKey().Key)
                                        {
                                            case ConsoleKey.R:
                                                // Control returns here after the shutdown request
                                                // and still reaches Exit.
                                                CallbackFileSystem.ShutdownSystem(0, true, true);
                                                break;
                                        }
                                    }
                                    else
                                    {
                                        Console.WriteLine("Driver uninstalled successfully - no reboot required. Press any key to exit.");
                                        Console.ReadKey();
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine("Failed to uninstall the driver: {0} Press any key to exit.", e.Message);
                                Console.ReadKey();
                            }
                            // Reached after success, a missing package or a caught failure, so the
                            // tool never prompts again after U.
                            goto Exit;

                        default:
                            Console.WriteLine("Invalid input - try again.");
                            break;
                    }
                }
            }
            else
            {
                Console.WriteLine("The driver is not installed. Press any key to exit.");
                Console.ReadKey();
            }

            Exit:
            Environment.Exit(0);
        }

        /// <summary>
        /// Returns how many running processes have the given name, not just whether one exists.
        /// Process.ProcessName carries no ".exe" extension, so callers pass the bare name.
        /// </summary>
        private static int FindProcess(string ProcessName)
        {
            var Processes = Process.GetProcesses();

            // The comparison ignores case, so "fatxplorer" and "FATXplorer" count the same.
            return Processes.Count(process => string.Compare(process.ProcessName, ProcessName, StringComparison.OrdinalIgnoreCase) == 0);
        }
    }
}
