/*
 * Presents one site's share of the driver control channel as a text message stream. Incoming
 * messages for all sites arrive through the shared communication's events, and only those with a
 * matching site id are serialized to JSON and queued for ReadMessage and ReadMessageAsync.
 * Outgoing text is buffered until a newline completes a message, which is parsed as JSON and sent
 * with this site id. A connection loss, a control channel error for this site or Dispose cancels
 * the single token, after which every read fails with IOException.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.VpnDriver
{
    public class VpnDriverControlChannel : ITextMessageCommunication, IDisposable
    {
        /// <summary>
        /// Vpn driver communication.
        /// </summary>
        private readonly IVpnDriverControlChannelCommunication _vpnDriverCommunication;
        private readonly string _siteId;
        
        /// <summary>
        /// Required because of operations that we need to stop with a timeout
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new();
        /// <summary>
        /// Unbounded, so the writer never waits; queued messages stay until they are read.
        /// </summary>
        private readonly Channel<string> _incomingMessages = Channel.CreateUnbounded<string>();

        /// <summary>
        /// Holds text that has not yet reached a newline; only accessed under _writeLock.
        /// </summary>
        private string _sendBuffer = "";
        private readonly object _writeLock = new();

        public VpnDriverControlChannel(IVpnDriverControlChannelCommunication vpnDriverCommunication, string siteId)
        {
            _siteId = siteId;
            _vpnDriverCommunication = vpnDriverCommunication;
            // Dispose removes these subscriptions; until then the shared communication object
            // keeps a reference to this instance.
            vpnDriverCommunication.OnControlChannelMessageReceived += FilterIncomingMessage;
            vpnDriverCommunication.OnControlChannelErrorReceived += Disconnect;
            vpnDriverCommunication.OnConnectionChanged += ConnectionChanged;
        }
        
        private void FilterIncomingMessage(string siteId, object message)
        {
            if (siteId != _siteId) return;

            var serializedMessage = Serializer.ToJson(message);
            try
            {
                // On an unbounded channel TryWrite succeeds unless Dispose has completed the
                // writer, in which case the message is not queued.
                _incomingMessages.Writer.TryWrite(serializedMessage);
            }
            // This function can be called in the middle of Dispose and can cause this to be thrown
            catch (InvalidOperationException)
            {
                // Skip warning since it happens in the normal process
            }
        }
        
        private void ConnectionChanged(bool connected)
        {
            if (!connected)
            {
                // The token is never reset, so after one loss this instance stays unusable for
                // reading and a new one is needed.
                _cancellationTokenSource.Cancel();
            }
        }
        
        private void Disconnect(string siteId)
        {
            if (siteId != _siteId)
            {
                return;
            }
            
            _cancellationTokenSource.Cancel();
        }
        
        public string ReadMessage()
        {
            try
            {
                // Blocks the calling thread until a message arrives or the token is cancelled. A
                // token that is already cancelled makes ReadAsync fail at once, even if messages
                // are still queued.
                var readTask = _incomingMessages.Reader.ReadAsync(_cancellationTokenSource.Token);
                return readTask.AsTask().GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                throw new System.IO.IOException($"'{_siteId}': vpnd connection is lost.");
            }
            catch (ChannelClosedException)
            {
                throw new System.IO.IOException($"'{_siteId}': connection already closed.");
            }
        }

        public async Task<string> ReadMessageAsync()
        {
            try
            {
                return await _incomingMessages.Reader.ReadAsync(_cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                throw new System.IO.IOException($"'{_siteId}': vpnd connection is lost.");
            }
            catch (ChannelClosedException)
            {
                throw new System.IO.IOException($"'{_siteId}': connection already closed.");
            }
        }
        
        
        /// <summary>
        /// Callers may send a message in pieces; text without a newline is only appended. Each call
        /// forwards at most the first complete line: with a buffer of {"a":1}\n{"b":2}\n the first
        /// object is sent and the second waits in _sendBuffer until the next call.
        /// JsonDocument.Parse throws on invalid text, and that exception reaches the caller.
        /// </summary>
        public void SendMessage(string message)
        {
            lock (_writeLock)
            {
                _sendBuffer += message;
                if (_sendBuffer.IndexOf('\n') == -1)
                {
                    // We need to have complete messages to be able to remove it from the stream.
                    return;
                }

                // The first complete message is taken out before parsing, so text that fails to
                // parse is dropped instead of blocking later messages. Text after it is kept.
                var buffer = _sendBuffer.Substring(0, _sendBuffer.IndexOf('\n') + 1);
                _sendBuffer = _sendBuffer.Substring(buffer.Length);

                var controlChannelMessageObject = JsonDocument.Parse(buffer);
                var contract = new VpnDriverControlChannelMessageContract
                {
                    SiteId = _siteId,
                    Message = controlChannelMessageObject,
                };

                _vpnDriverCommunication.SendControlChannelMessage(contract);
            }
        }

        public Task SendMessageAsync(string message)
        {
            // Runs the synchronous send on the thread pool, so parse and send exceptions surface
            // through the returned task.
            return Task.Run(() => SendMessage(message));
        }

        /// <summary>
        /// Unsubscribing first stops new messages from being queued; cancelling before completing
        /// the writer releases any blocked reader with the 'connection is lost' IOException.
        /// </summary>
        public void Dispose()
        {
            // Normal disposible
            _vpnDriverCommunication.OnControlChannelMessageReceived -= FilterIncomingMessage;
            _vpnDriverCommunication.OnControlChannelErrorReceived -= Disconnect;
            _vpnDriverCommunication.OnConnectionChanged -= ConnectionChanged;
            try
            {
                // Unblock any pending operations before disposing
                _cancellationTokenSource.Cancel();
                _incomingMessages.Writer.Complete();
            }
            catch (ThreadAbortException)
            {
                // Skip exception in dispose
            }
        }
    }
}
