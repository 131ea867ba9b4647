/*
 * Runs an external program with both output streams redirected as UTF-8, waits under a timeout,
 * and returns the trimmed output together with the exit code or a timeout flag. ExecuteShellAsync
 * picks `/bin/sh -c` or `cmd.exe /C` from the detected OS and forwards to ExecuteAsync, which does
 * the work. Two cancellation deadlines are in play: the timeout itself bounds the wait for exit,
 * and a second one 5000 ms later bounds the stream reads and the wait after a kill.
 */
using Shared.Debug;

using System;
using System.Diagnostics;
using System.IO.Pipelines;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Utility
{
    public static class ConsoleExecutor
    {
        /// <summary>
        /// Result of one run; ExitCode is null exactly when TimedOut is true.
        /// </summary>
        public class ProcessResult
        {
            public int? ExitCode { get; set; }
            public string StandardOutput { get; set; }
            public string StandardError { get; set; }
            public bool TimedOut { get; set; }
            /// <summary>
            /// Stdout and stderr are separated by blank lines and followed by a status line; for
            /// example, a normal exit with code 2 ends in "Process has exited with code 2".
            /// </summary>
            public string FullOutput => $"{StandardOutput}{Environment.NewLine}{Environment.NewLine}{StandardError}{Environment.NewLine}{Environment.NewLine}{(TimedOut ? "[Process timed out]" : $"Process has exited with code {ExitCode}")}";
        }
        public static async Task<ProcessResult> ExecuteShellAsync(string arguments, int timeoutMilliseconds = 10000)
        {
            var fileName = "/bin/sh";
            var commandLineParameterArgument = "-c";
            if (Shared.Debug.PlatformInformation.DetectOs() == Shared.Debug.OperatingSystem.Windows) {
                fileName = "cmd.exe";
                commandLineParameterArgument = "/C";
            }

            // The command is handed to the platform shell as a single argument.
            return await ExecuteAsync(fileName: fileName, argumentList: [commandLineParameterArgument, arguments], timeoutMilliseconds: timeoutMilliseconds);
        }
        /// <summary>
        /// argumentList entries are passed to the process as separate arguments, so no quoting is
        /// applied to them here.
        /// </summary>
        public static async Task<ProcessResult> ExecuteAsync(string fileName, IReadOnlyList<string> argumentList, int timeoutMilliseconds = 10000)
        {
            // The joined string is used only in log messages.
            var arguments = string.Join(" ", argumentList);
            Log.Debug($"Running '''{fileName} {arguments}''' with timeout {timeoutMilliseconds}ms.");
            var startInfo = new ProcessStartInfo(fileName, argumentList)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            using (var process = new Process()) {
                process.StartInfo = startInfo;
                process.EnableRaisingEvents = false;

                if (!process.Start()) {
                    throw new InvalidOperationException("Failed to start process.");
                }

                // Outer deadline: with the default 10000 ms timeout this fires after 15000 ms and
                // cancels the stream reads and the post-kill wait.
                using var finalCancellationTokenSource = new CancellationTokenSource(timeoutMilliseconds + 5000);

                // Both reads start before waiting for exit, so the child cannot stall on a full
                // output pipe while nobody drains it.
                var stdoutTask = process.StandardOutput.ReadToEndAsync(finalCancellationTokenSource.Token).ConfigureAwait(false);
                var stderrTask = process.StandardError.ReadToEndAsync(finalCancellationTokenSource.Token).ConfigureAwait(false);
                using var cancellationTokenSource = new CancellationTokenSource(timeoutMilliseconds);
                var timedOut = false;
                try {
                    // Cancellation of this token after timeoutMilliseconds is the only path that
                    // sets timedOut.
                    await process.WaitForExitAsync(cancellationTokenSource.Token).ConfigureAwait(false);
                } catch (OperationCanceledException) {
                    Log.Warn($"Process '''{fileName} {arguments}''' timed out after {timeoutMilliseconds} milliseconds.");
                    // We reached the timeout
                    timedOut = true;
                    try {
                        if (!process.HasExited) {
                            Log.Debug($"Killing process '''{fileName} {arguments}'''.");
                            // The whole tree is killed because, in shell mode, the real command
                            // runs as a child of the shell.
                            process.Kill(entireProcessTree: true);
                            await process.WaitForExitAsync(finalCancellationTokenSource.Token).ConfigureAwait(false);
                        }
                    } catch {
                        // The process already exited, this falls in the race condition
                        // where the process existed after we calculated the above condition
                        // we ignore the exception
                    }
                }

                // These complete once the streams close after exit or kill; if the outer deadline
                // hits first, the cancellation exception propagates to the caller.
                var stdout = await stdoutTask;
                var stderr = await stderrTask;

                Log.Debug($"Process '''{fileName} {arguments}''' completed.\n" +
                    $"stdout: {stdout}\n" +
                    $"stderr: {stderr}\n" +
                    $"exit code: {process.ExitCode}\n" +
                    $"timed out: {timedOut}");

                // Outputs are trimmed of surrounding whitespace before being returned.
                return new ProcessResult() {
                    ExitCode = timedOut ? null : process.ExitCode,
                    StandardOutput = stdout.Trim(),
                    StandardError = stderr.Trim(),
                    TimedOut = timedOut
                };
            }
        }
    }
}
