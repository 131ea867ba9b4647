/*
 * Starts processes in two ways: handing a URL to the OS shell or to a given browser, and running a
 * command synchronously while collecting its output under a timeout. URL launch failures from
 * Win32 are logged and rethrown as ErrorMessageException. RunProcessAndGetOutput reads both
 * streams through events and returns trimmed stdout, or null when the process or its output does
 * not finish in time.
 */
using Shared.Debug;

using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;

namespace Shared.Utility
{
    public static class ProcessExecution
    {
        /// <summary>
        /// UseShellExecute lets the OS choose the handler for the URL. The result is false when
        /// Process.Start returns no process object, which can happen when the shell reuses an
        /// existing process.
        /// </summary>
        public static bool OpenUrl(string url)
        {
            try {
                var startInfo = new ProcessStartInfo {
                    FileName = url,
                    WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    UseShellExecute = true,
                    ErrorDialog = true
                };
                using var p = Process.Start(startInfo);
                return p != null;
            } catch (System.ComponentModel.Win32Exception e) {
                Log.Error($"Something went wrong when launching URL '{url}' with message '{e.Message}'");
                throw new ErrorMessageException(DisplayMessages.ProcessFailedToStart);
            }
        }
        /// <summary>
        /// The URL is the browser's first argument, followed by any extra arguments in order; the
        /// error log lists only the extra arguments.
        /// </summary>
        public static bool OpenUrl(string browserPath, string url, params string[] arguments)
        {
            try {
                var startInfo = new ProcessStartInfo {
                    FileName = browserPath,
                    ArgumentList = { url },
                    WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    UseShellExecute = true,
                    ErrorDialog = true
                };
                foreach (var arg in arguments) {
                    startInfo.ArgumentList.Add(arg);
                }
                using var p = Process.Start(startInfo);
                return p != null;
            } catch (System.ComponentModel.Win32Exception e) {
                Log.Error($"Something went wrong when launching URL '{string.Join(" ", arguments)}' with message '{e.Message}'");
                throw new ErrorMessageException(DisplayMessages.ProcessFailedToStart);
            }
        }

        /// <summary>
        /// A caller-supplied processInfo has its redirection and window settings overwritten; path
        /// and args are then used only in log messages. The call blocks until completion or
        /// timeout.
        /// </summary>
        public static string RunProcessAndGetOutput(string path, string args, ProcessStartInfo processInfo = null, int timeout = 5000, bool onlyLogError = false)
        {
            var sw = new Stopwatch();
            sw.Start();
            if (processInfo == null) {
                processInfo = new ProcessStartInfo(path, args);
            }
            processInfo.RedirectStandardOutput = true;
            processInfo.RedirectStandardError = true;
            processInfo.UseShellExecute = false;
            processInfo.CreateNoWindow = true;

            var stdout = new StringBuilder();
            var stderr = new StringBuilder();
            using (var p = new Process() { StartInfo = processInfo }) {
                // since we are reading stdout and stderr asynchronously we need to ensure we have finished before capturing process output
                var outputWaitHandle = new CountdownEvent(2);

                p.OutputDataReceived += (_, e) => {
                    if (e.Data is null) {
                        outputWaitHandle.Signal();
                        return;
                    }
                    stdout.AppendLine(e.Data);
                };
                p.ErrorDataReceived += (_, e) => {
                    if (e.Data is null) {
                        outputWaitHandle.Signal();
                        return;
                    }
                    stderr.AppendLine(e.Data);
                };

                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                
                // The wait for the final output is capped at half the timeout. With the default
                // of 5000 ms, that is up to 2500 ms more; output not finished by then counts as a
                // timeout.
                if (p.WaitForExit(timeout) && outputWaitHandle.Wait(timeout / 2)) {

                    sw.Stop();

                    var stdResult = stdout.ToString().Trim();
                    // maybe this should be a config-option, but for now we truncate logging of stdout at 100 characters
                    var stdResultLog = stdResult.Replace(Environment.NewLine, "\\n").Trim();
                    Log.Debug("Full stdout: " + stdResultLog);
                    // Example: a 250-character result is logged as its first 100 characters
                    // followed by "...[250]".
                    if (stdResultLog.Length > 100) {
                        var originalLength = stdResultLog.Length;
                        stdResultLog = $"{stdResultLog.Substring(0, 100)}...[{originalLength}]";
                    }
                    // With onlyLogError, stdout is left out of the info log; the full stdout has
                    // already been written at debug level.
                    if (!onlyLogError) {
                        Log.Info($"'{path} {args}' finished with return code {p.ExitCode}. " +
                                         $"stdout: \"{stdResultLog}\", " +
                                         $"stderr: \"{stderr.ToString().Trim()}\", " +
                                         $"elapsed: {sw.Elapsed.TotalMilliseconds}ms");
                    } else {
                        Log.Info($"'{path} {args}' finished with return code {p.ExitCode}. " +
                                         $"stderr: \"{stderr.ToString().Trim()}\", " +
                                         $"elapsed: {sw.Elapsed.TotalMilliseconds}ms");
                    }

                    return stdResult;

                }

                sw.Stop();

                Log.Warn($"Process '{path} {args}' took longer ({sw.Elapsed.TotalMilliseconds}ms) than the timeout of {timeout} milliseconds. Killing it.");

                try {
                    // Only the started process is killed, not its children.
                    p.Kill();
                } catch (Exception e) {
                    Log.Warn("Failed to kill process '" + path + "'. " + e.Message);
                }
            }

            // Null is returned on timeout; no exit code is reported in either case.
            return null;
        }
    }
}
