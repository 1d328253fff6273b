/*
 * Downloads a new build of a program, stops the running copy, overwrites the local executable with
 * the download, starts it and logs the outcome to Log/log.txt. The static fields turn the
 * command-line arguments (file name, process id, version, base URL) into the remote URL and the
 * local file name. Main reads the whole download into memory before it calls TerminateProcess, so
 * a failed download leaves the old copy running. When the target process cannot be found,
 * TerminateProcess logs PASS and the update goes on; exceptions caught in Main are logged as FAIL.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;

namespace Updater
{
    internal class Program
    {
        /// <summary>
        /// Element 0 is the executable path, so the user arguments start at index 1, and fewer than
        /// four of them makes the indexing below throw.
        /// </summary>
        private static readonly string[] ARGS = Environment.GetCommandLineArgs();
        private static readonly string ARG_TARGET_FILE = ARGS[1].Trim();
        private static readonly int ARG_TARGET_PID = Convert.ToInt32(ARGS[2].Trim());
        private static readonly string ARG_TARGET_VERSION = ARGS[3].Trim();
        private static readonly string CDN_URL = $"{ARGS[4].Trim()}/{ARG_TARGET_FILE}";

        private static readonly string REMOTE_TARGET_EXE_NAME = $"GEM_{ARG_TARGET_FILE}_v{ARG_TARGET_VERSION}.exe";
        /// <summary>
        /// The local name has no version, so each update overwrites the same file.
        /// </summary>
        private static readonly string LOCAL_TARGET_EXE_NAME = $"GEM_{ARG_TARGET_FILE}.exe";
        private static readonly string CURRENT_DIRECTORY = Directory.GetCurrentDirectory();


        /// <summary>
        /// Returns the process so the caller can check HasExited; returns null when the pid is 0 or
        /// no such process exists.
        /// </summary>
        private static Process TerminateProcess(int targetPid)
        {
            if (targetPid == 0) return null;

            try
            {
                Process process = Process.GetProcessById(targetPid);
                // CloseMainWindow returns false when there is no main window to message, and then
                // the process is killed. Either way the wait below lasts at most one second.
                if (!process.CloseMainWindow()) process.Kill();
                process.WaitForExit(1000);
                return process;
            }
            catch (ArgumentException e)
            {
                // GetProcessById throws ArgumentException when no process has that id; this is
                // logged as PASS and null is returned, so Main still installs the update.
                string dir = Path.Combine(Environment.CurrentDirectory, "Log");
                string file = Path.Combine(dir, "log.txt");

                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                if (!File.Exists(file)) using (File.Create(file)) { };

                using (StreamWriter sw = new StreamWriter(file, true, Encoding.Default))
                {
                    sw.WriteLine("");
                    sw.WriteLine($"[{DateTime.Now}] =============== {ARG_TARGET_FILE} : {ARG_TARGET_VERSION}");
                    sw.WriteLine($"[{DateTime.Now}] [Type] {e.GetType()}");
                    sw.WriteLine($"[{DateTime.Now}] [Message] {e.Message}");
                    sw.WriteLine($"[{DateTime.Now}] [Stack] {e.StackTrace}");
                    sw.WriteLine($"[{DateTime.Now}] PASS !!");
                }

                return null;
            }
            catch
            {
                throw;
            }
        }

        static void Main(string[] args)
        {
            try
            {
                HttpClient httpClient = new HttpClient();
                string url = CDN_URL + "/" + REMOTE_TARGET_EXE_NAME;

                // Result blocks until the response stream is available.
                using (Stream stream = httpClient.GetStreamAsync(url).Result)
                {
                    List<byte> fileBytes = new List<byte>();

                    while (stream.CanRead)
                    {
                        // ReadByte returns -1 at the end of the stream, which ends the loop.
                        int read = stream.ReadByte();
                        if (read < 0) break;
                        fileBytes.Add((byte)read);
                    }

                    // The old process is stopped only after the download has fully succeeded.
                    Process terminatedProcess = TerminateProcess(ARG_TARGET_PID);
                    // A process still running after the one-second wait throws, so the executable
                    // is not overwritten while in use; the catch below logs it as FAIL.
                    if (terminatedProcess is not null && !terminatedProcess.HasExited) throw new TimeoutException($"Process {ARG_TARGET_PID} has not exited.");

                    string filePath = Path.Combine(CURRENT_DIRECTORY, LOCAL_TARGET_EXE_NAME);
                    File.WriteAllBytes(filePath, fileBytes.ToArray());

                    Process.Start(filePath);

                    string dir = Path.Combine(Environment.CurrentDirectory, "Log");
                    string file = Path.Combine(dir, "log.txt");

                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    if (!File.Exists(file)) using (File.Create(file)) { };

                    using (StreamWriter sw = new StreamWriter(file, true, Encoding.Default))
                    {
                        sw.WriteLine("");
                        sw.WriteLine($"[{DateTime.Now}] SUCCESS !!");
                    }
                }
            }
            catch (Exception e)
            {
                // Uses the same header layout as the log entry in TerminateProcess, but ends the
                // entry with FAIL.
                string dir = Path.Combine(Environment.CurrentDirectory, "Log");
                string file = Path.Combine(dir, "log.txt");

                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                if (!File.Exists(file)) using (File.Create(file)) { };

                using (StreamWriter sw = new StreamWriter(file, true, Encoding.Default))
                {
                    sw.WriteLine("");
                    sw.WriteLine($"[{DateTime.Now}] =============== {ARG_TARGET_FILE} : {ARG_TARGET_VERSION}");
                    sw.WriteLine($"[{DateTime.Now}] [Type] {e.GetType()}");
                    sw.WriteLine($"[{DateTime.Now}] [Message] {e.Message}");
                    sw.WriteLine($"[{DateTime.Now}] [Stack] {e.StackTrace}");
                    sw.WriteLine($"[{DateTime.Now}] FAIL !!");
                }
            }
        }
    }
}
