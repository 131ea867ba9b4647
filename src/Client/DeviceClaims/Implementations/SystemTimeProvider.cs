/*
 * Supplies the real UTC clock, the default time source for TimingMonitor.
 */
using System;
namespace Shared.Client.DeviceClaims.Implementations;

public class SystemTimeProvider : ITimeProvider
{
    public DateTime UtcNow => DateTime.UtcNow;
}
