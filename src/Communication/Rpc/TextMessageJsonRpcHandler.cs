/*
 * Adapts a text-message channel to StreamJsonRpc's IJsonRpcMessageHandler. Each read takes one
 * whole message and hands its UTF-8 bytes to the formatter, and each write serializes into a
 * buffer and sends the result as a single newline-terminated text.
 */
using System.Buffers;
using System.Text;
using Shared.Base.Stream.Interfaces;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace Shared.Communication.Rpc;

/// <summary>
/// Carries JSON-RPC over a text message channel: each message is one text, sent with a trailing
/// newline.
/// </summary>
public class TextMessageJsonRpcHandler : IJsonRpcMessageHandler
{
    private readonly ITextMessageCommunication _communication;

    public TextMessageJsonRpcHandler(ITextMessageCommunication communication, IJsonRpcMessageFormatter formatter)
    {
        _communication = communication;
        Formatter = formatter;
    }

    public bool CanRead => true;
    public bool CanWrite => true;
    public IJsonRpcMessageFormatter Formatter { get; }

    public async ValueTask<JsonRpcMessage?> ReadAsync(CancellationToken cancellationToken)
    {
        // WaitAsync makes cancellation end the wait, but the underlying read is not cancelled by
        // it.
        var text = await _communication.ReadMessageAsync().WaitAsync(cancellationToken);
        return Formatter.Deserialize(new ReadOnlySequence<byte>(Encoding.UTF8.GetBytes(text)));
    }

    public async ValueTask WriteAsync(JsonRpcMessage content, CancellationToken cancellationToken)
    {
        // A new buffer for each write keeps messages from sharing bytes.
        var buffer = new ArrayBufferWriter<byte>();
        Formatter.Serialize(buffer, content);
        await _communication.SendMessageAsync(Encoding.UTF8.GetString(buffer.WrittenSpan) + "\n");
    }
}
