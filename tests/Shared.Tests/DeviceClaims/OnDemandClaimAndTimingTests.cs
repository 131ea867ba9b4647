/*
 * Checks DefaultOnDemandClaimProvider's file and process claims on real files and the running test
 * host. It also checks TimingMonitor with a fake clock whose time jumps once, which the monitor
 * should report as a sleep.
 */
using System.Security.Cryptography;
using Shared.Client.DeviceClaims.Implementations;
using Xunit;

namespace Shared.Tests.DeviceClaims;

public class OnDemandClaimAndTimingTests
{
    [Fact]
    public void FileClaims_ReportSizeAndSha512_MissingFileIsMinusOneAndNull()
    {
        var provider = new DefaultOnDemandClaimProvider();
        var file = Path.GetTempFileName();
        File.WriteAllText(file, "claims");
        try
        {
            // "claims" is 6 bytes in the encoding File.WriteAllText uses.
            Assert.Equal(6, provider.FileSize(file));
            Assert.Equal(Convert.ToHexStringLower(SHA512.HashData(File.ReadAllBytes(file))), provider.FileSHA512(file));
            // A missing file gives -1 for size and null for its hash, not an exception.
            Assert.Equal(-1, provider.FileSize(file + ".missing"));
            Assert.Null(provider.FileSHA512(file + ".missing"));
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void ProcessClaims_FindTheRunningTestHost()
    {
        var provider = new DefaultOnDemandClaimProvider();
        var self = System.Diagnostics.Process.GetCurrentProcess().ProcessName;

        Assert.True(provider.ProcessRunning(self));
        Assert.Contains(self, provider.ProcessList());
        Assert.False(provider.ProcessRunning("no-such-process-xyz"));
    }

    private sealed class JumpingClock : ITimeProvider
    {
        private DateTime _now = DateTime.UtcNow;
        private int _reads;

        /// <summary>
        /// Each read moves the clock forward by 10 ms, except the fourth, which jumps 60 000 ms;
        /// that one gap is what the monitor should flag.
        /// </summary>
        public DateTime UtcNow => _now = _now.AddMilliseconds(++_reads == 4 ? 60_000 : 10);
    }

    [Fact]
    public void TimingMonitor_FlagsAGapLargerThanIntervalPlusBuffer()
    {
        using var monitor = new TimingMonitor(10, 50, new JumpingClock());
        monitor.Start();

        // Polls the monitor in real time for up to 5 seconds while its thread reads the fake
        // clock.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!monitor.SleepDetected() && DateTime.UtcNow < deadline)
            Thread.Sleep(10);

        Assert.True(monitor.SleepDetected());

        // Monitoring starts again after the thread ended by itself.
        monitor.Stop();
        monitor.Start();
        Assert.False(monitor.SleepDetected());
    }
}
