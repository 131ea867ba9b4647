/*
 * Runs real /bin/sh commands through ProcessExecution and ConsoleExecutor, so these tests need a
 * POSIX shell. They check that output is trimmed, that a 300 ms limit gives null or a TimedOut
 * result, and that stdout, stderr and the exit code are captured separately.
 */
using Shared.Utility;
using Xunit;

namespace Shared.Tests.Utility;

public class ProcessTests
{
    [Fact]
    public void RunProcessAndGetOutput_ReturnsTrimmedOutputOrNullOnTimeout()
    {
        Assert.Equal("hi", ProcessExecution.RunProcessAndGetOutput("/bin/sh", "-c \"echo hi\""));
        // sleep 5 outlasts the 300 ms timeout, so the call returns null instead of any output.
        Assert.Null(ProcessExecution.RunProcessAndGetOutput("/bin/sh", "-c \"sleep 5\"", timeout: 300));
    }

    [Fact]
    public async Task ExecuteShellAsync_CapturesStreamsAndExitCode()
    {
        var result = await ConsoleExecutor.ExecuteShellAsync("echo out; echo err >&2; exit 3");

        Assert.Equal(3, result.ExitCode);
        Assert.Equal("out", result.StandardOutput);
        Assert.Equal("err", result.StandardError);
        Assert.False(result.TimedOut);
        // The command reaches the shell whole, its own quotes included.
        Assert.Equal("a  b", (await ConsoleExecutor.ExecuteShellAsync("echo \"a  b\"")).StandardOutput);
    }

    [Fact]
    public async Task ExecuteShellAsync_KillsOnTimeout()
    {
        // The process is killed at 300 ms, so the result is marked TimedOut and has no exit code.
        var result = await ConsoleExecutor.ExecuteShellAsync("sleep 5", 300);

        Assert.True(result.TimedOut);
        Assert.Null(result.ExitCode);
    }
}
