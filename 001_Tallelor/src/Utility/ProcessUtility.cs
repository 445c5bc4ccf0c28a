/*
 * Runs external programs built by two factories. CreateProcess gives a hidden process without the
 * shell and with stdout and stderr redirected; CreateProcessInWindow gives one started through the
 * OS shell. RunProcessAsync streams each output line to a progress sink and blocks until the
 * process exits or the token is cancelled. RunProcess returns all output at once, and
 * RunProcessScript writes a script to a temp file and runs it through bash via RunProcess.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Tallelor.Utility
{
    public class ProcessUtility
    {
        public static void RunProcessAsync(string fileName, string processArgs, string workingDirectory, IProgress<CommandOutput> progressString, CancellationToken token)
        {
            using (var process = CreateProcess(fileName, processArgs, workingDirectory))
            {
                // Raised once per line on a thread-pool thread; at the end of the stream Data is
                // null, so the sink also receives a null-data item for each stream.
                process.OutputDataReceived += (sender, e) =>
                {
                    progressString.Report(new CommandOutput { Data = e.Data, Error = false });
                };

                process.ErrorDataReceived += (sender, e) =>
                {
                    progressString.Report(new CommandOutput { Data = e.Data, Error = true });
                };

                //fire off processing
                process.Start();
                
                //Start assigned data gathering event from async processing
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                //wait for exit or cancellation to stop waiting
                try
                {
                    // Blocks the calling thread until exit or cancellation.
                    process.WaitForExitAsync(token).GetAwaiter().GetResult();
                }
                catch(TaskCanceledException) 
                {
                    progressString.Report(new CommandOutput { Data = "Process Cancelled", Error = true });
                }
                //kill the process if token is cancelled
                if (token.IsCancellationRequested)
                    process.Kill();

                process.Close(); //this kills standard out and read/write all async events
            }

        }

        public static void RunProcess(string fileName, string processArgs, string workingDirectory, out string result, out string error)
        {
            using (var process = CreateProcess(fileName, processArgs, workingDirectory))
            {
                process.Start();
                // stderr is read while stdout is, so a child that fills either pipe does not block.
                var errorTask = process.StandardError.ReadToEndAsync();
                result = process.StandardOutput.ReadToEnd();
                error = errorTask.Result;
                // Both pipes are already drained, so this only waits for the exit itself.
                process.WaitForExit();              
            }
        }

        public static void RunProcessInWindow(string fileName, string processArgs = null, bool blocking = false, string workingDirectory = null)
        {
            using (var process = CreateProcessInWindow(fileName, processArgs, workingDirectory))
            {
                process.Start();
                if (blocking)
                    process.WaitForExit();
            }
        }

        public static void RunProcessScript(string script, string workingDirectory, out string result, out string error)
        {
            //create tempfile and write contents or buffer overflow if its big
            string tempFile = Path.GetTempFileName();
            // The script text is kept out of the command line by passing bash the file path as its
            // argument.
            File.WriteAllText(tempFile, script);
            
            RunProcess("bash", tempFile, workingDirectory, out result, out error);
            
            //Delete the script file
            File.Delete(tempFile);
        }

        /// <summary>
        /// UseShellExecute must be false for stream redirection to work. The caller owns the
        /// returned Process and must dispose it.
        /// </summary>
        public static Process CreateProcess(string fileName, string processArgs = null, string workingDirectory = null)
        {
            var process = new Process();
            process.StartInfo.FileName = fileName;
            process.StartInfo.Arguments = processArgs;
            process.StartInfo.WorkingDirectory = workingDirectory;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            return process;
        }

        /// <summary>
        /// Shell execute cannot be combined with redirection, so no output can be captured. A null
        /// working directory becomes empty, which means the current directory.
        /// </summary>
        public static Process CreateProcessInWindow(string fileName, string processArgs = null, string workingDirectory = null)
        {
            var process = new Process();
            process.StartInfo.FileName = fileName;
            process.StartInfo.Arguments = processArgs;
            process.StartInfo.WorkingDirectory = workingDirectory ?? string.Empty;
            //For running DOS as a separate window from main process
            process.StartInfo.UseShellExecute = true;

            return process;
        }
    }
    public class CommandOutput
    {
        /// <summary>
        /// One output line without its newline, or null at the end of the stream.
        /// </summary>
        public string Data;
        /// <summary>
        /// True for stderr lines and for the cancellation notice.
        /// </summary>
        public bool Error;
    }
}
