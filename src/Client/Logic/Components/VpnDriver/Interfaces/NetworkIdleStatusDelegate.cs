/*
 * Signature for a handler told how many seconds the network was idle.
 */
namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

public delegate void NetworkIdleStatusDelegate(uint secondsIdle);
