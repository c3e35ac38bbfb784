/*
 * Frames pipe messages as one JSON envelope per line, named by Message, with the payload as a JSON
 * element in Data.
 */
using System.IO.Pipes;
using System.Text.Json;

namespace Eryph.App.IPC;

/// <summary>
/// One pipe message: its name and its data, written as one JSON line.
/// </summary>
public class MessageEnvelope
{
    public string Message { get; set; } = "";
    public JsonElement Data { get; set; }
}

public static class PipeMessages
{
    public static T? ReadMessage<T>(MessageEnvelope envelope) => envelope.Data.Deserialize<T>();

    public static async Task WriteMessage(this PipeStream pipe, string message, object data,
        CancellationToken cancellationToken)
    {
        var envelope = new MessageEnvelope
        {
            Message = message,
            Data = JsonSerializer.SerializeToElement(data, data.GetType())
        };
        // Compact JSON escapes newlines inside strings, so the added newline ends the line and a
        // line reader gets one message.
        byte[] line = [.. JsonSerializer.SerializeToUtf8Bytes(envelope), (byte)'\n'];
        await pipe.WriteAsync(line, cancellationToken);
        await pipe.FlushAsync(cancellationToken);
    }
}
