/*
 * Stops two named processes, replaces two icm files in an install folder under the 32-bit Program
 * Files folder with copies from an icm folder under the working directory, then restarts both
 * executables and reports the result. The file update runs only when every instance of both
 * processes was stopped, but the restart happens either way. Failures come back as bools rather
 * than exceptions, and the console waits for a key before exiting.
 */
using System;

using System.Diagnostics;

namespace G750s
{
    class Program
    {
        static void Main(string[] args)
        {
            // The second stop runs even when the first fails, because &= evaluates its right side
            // unconditionally.
            bool stopped = KillProcess("ACMON");
            stopped &= KillProcess("ColorUService");
            // && short-circuits, so when stopped is false, updated is false and the installed
            // files are left untouched.
            bool updated = stopped && UpdateICM();

            // Both executables are restarted whether or not the update succeeded, ColorUService
            // before ACMON.
            String filepath = String.Format("{0}\\ASUS\\Splendid\\{1}", ProgramFilesx86(), COLOR_U_FILE_NAME);
            StartProcess(filepath);
            filepath = String.Format("{0}\\ASUS\\Splendid\\{1}", ProgramFilesx86(), ACMON_FILE_NAME);
            StartProcess(filepath);
            Console.WriteLine(updated ? "ASUS G750 patch install completed, press any key to return." : "ASUS G750 patch install failed, press any key to return.");
            Console.ReadKey(true);
        }

        /// <summary>
        /// Kills every instance found by name and waits for each to exit, so the processes have
        /// ended before the files are replaced. It returns true when no instance is running, since
        /// killed starts true.
        /// </summary>
        private static bool KillProcess(String processName)
        {
            bool killed = true;
            Process[] existProcess = Process.GetProcessesByName(processName);
            foreach (Process p in existProcess)
            {
                try
                {
                    p.Kill();
                    p.WaitForExit();
                    DebugMessage(String.Format("KillProcess: {0}", processName));
                }
                catch (System.ComponentModel.Win32Exception e)
                {
                    DebugMessage(String.Format("KillSplendidProcesses failed: {0}", e));
                    // A process that cannot be killed fails the result; later instances are still
                    // killed.
                    killed = false;
                }
                catch (InvalidOperationException e)
                {
                    DebugMessage(String.Format("KillSplendidProcesses failed: {0}", e));
                    killed = false;
                }
            }
            return killed;
        }
        private static String ICM_FILE_NAME_1 = "G750JH_10DE_AF0D1720.icm";
        private static String ICM_FILE_NAME_2 = "G750JW_10DE_AF0D1720.icm";

        private static String ACMON_FILE_NAME = "ACMON.exe";
        private static String COLOR_U_FILE_NAME = "ColorUService.exe";

        /// <summary>
        /// Returns false instead of throwing. Any exception, including the missing-bundle check, is
        /// printed by its message only.
        /// </summary>
        private static bool UpdateICM()
        {
            try
            {
                String filepath1 = String.Format("{0}\\ASUS\\Splendid\\icm\\{1}", ProgramFilesx86(), ICM_FILE_NAME_1);
                String filepath2 = String.Format("{0}\\ASUS\\Splendid\\icm\\{1}", ProgramFilesx86(), ICM_FILE_NAME_2);

                // The bundled copies are checked first, so the installed ones are not deleted when
                // they are missing.
                if (!System.IO.File.Exists(System.IO.Path.GetFullPath("icm\\" + ICM_FILE_NAME_1)) || !System.IO.File.Exists(System.IO.Path.GetFullPath("icm\\" + ICM_FILE_NAME_2)))
                {
                    throw new System.IO.FileNotFoundException(String.Format("Bundled icm files not found in {0}", System.IO.Path.GetFullPath("icm")));
                }
                // Installed copies are deleted first because File.Copy without an overwrite flag
                // throws when the target exists.
                if(System.IO.File.Exists(filepath1))
                {
                    System.IO.File.Delete(filepath1);
                    DebugMessage(String.Format("Delete file: {0}", filepath1));
                }
                else
                {
                    DebugMessage(String.Format("File: {0} don't exist", filepath1));
                }
                if (System.IO.File.Exists(filepath2))
                {
                    System.IO.File.Delete(filepath2);
                    DebugMessage(String.Format("Delete file: {0}", filepath2));
                }
                else
                {
                    DebugMessage(String.Format("File: {0} don't exist", filepath2));
                }

                DebugMessage(String.Format("Working folder : {0}", System.IO.Directory.GetCurrentDirectory()));
                // The source paths are relative, so they resolve against the working directory
                // logged above, not the executable's folder.
                System.IO.File.Copy("icm\\" + ICM_FILE_NAME_1, String.Format("{0}\\ASUS\\Splendid\\icm\\{1}", ProgramFilesx86(), ICM_FILE_NAME_1));
                DebugMessage(String.Format("Copy file: {0}", filepath1));
                System.IO.File.Copy("icm\\" + ICM_FILE_NAME_2, String.Format("{0}\\ASUS\\Splendid\\icm\\{1}", ProgramFilesx86(), ICM_FILE_NAME_2));
                DebugMessage(String.Format("Copy file: {0}", filepath2));
            }
            catch (Exception e)
            {
                Console.WriteLine(String.Format("UpdateICM failed: {0}", e.Message));
                return false;
            }

            return true;
        }

        private static Process StartProcess(String filename)
        {
            DebugMessage(String.Format("StartProcess file: {0}", filename));
            return Process.Start(filename);
        }

        /// <summary>
        /// Picks the 32-bit Program Files folder. A 64-bit process (IntPtr.Size of 8), or a 32-bit
        /// process on a 64-bit system (PROCESSOR_ARCHITEW6432 set), reads ProgramFiles(x86).
        /// Otherwise the system is 32-bit, and ProgramFiles is that folder.
        /// </summary>
        private static String ProgramFilesx86()
        {
            if (8 == IntPtr.Size || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
            {
                return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            }

            return Environment.GetEnvironmentVariable("ProgramFiles");
        }

        private static void DebugMessage(String msg)
        {
        }
    }
}
