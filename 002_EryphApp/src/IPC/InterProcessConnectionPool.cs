/*
 * Client half of a two-pipe handshake with the background instance. Opening a connection writes
 * the name of a fresh private pipe to the server's well-known pipe, waits for the server to
 * connect back, and then runs each request as line-based text over that private pipe. The pool
 * keeps released, still-connected connections in a bag and hands them out before opening new ones.
 * Callers open, send one or more requests, then release or dispose.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Eryph.App.Services;

namespace Eryph.App.IPC;

public interface IInterProcessConnection : IDisposable
{
    Task<TOut> SendAndWaitReplyAsync<TIn, TOut>(string requestName, string expectedResponse, TIn request,
        CancellationToken cancellation);
}

public interface IInterProcessConnectionPool
{
    Task<IInterProcessConnection> OpenConnection(CancellationToken cancellation);
    void ReleaseConnection(IInterProcessConnection connection);
    bool IsServerAlive();
}

/// <summary>
/// Client side of EryphAppPipeServer. Connections that are released while still connected are
/// handed out again.
/// </summary>
public class InterProcessConnectionPool(UserInfo userInfo, PackageInfo packageInfo) : IInterProcessConnectionPool
{
    private readonly ConcurrentBag<InterProcessConnection> _idleConnections = new();

    /// <summary>
    /// Different users and package families get different names, so each talks to its own
    /// background instance.
    /// </summary>
    private string ServerPipeName => $"eryph-app-bg/{packageInfo.PackageFamily}/{userInfo.Sid}/in";

    /// <summary>
    /// Taking an idle connection removes it from the bag, so each idle connection goes to one
    /// caller; dead ones are disposed and skipped.
    /// </summary>
    public async Task<IInterProcessConnection> OpenConnection(CancellationToken cancellation)
    {
        while (_idleConnections.TryTake(out var idle))
        {
            if (idle.IsConnected)
                return idle;
            idle.Dispose();
        }

        return await InterProcessConnection.Open(ServerPipeName, cancellation);
    }

    public void ReleaseConnection(IInterProcessConnection connection)
    {
        // Disconnected or other connections are not pooled and are not disposed here; the caller
        // keeps them.
        if (connection is InterProcessConnection { IsConnected: true } pooled)
            _idleConnections.Add(pooled);
    }

    public bool IsServerAlive()
    {
        try
        {
            // Connects without writing and closes at once; the 500 ms timeout bounds the wait when
            // no server listens.
            using var pipe = new NamedPipeClientStream(".", ServerPipeName, PipeDirection.Out);
            pipe.Connect(500);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}

/// <summary>
/// Owns the pipe that the server connects back to. Each request runs INIT → SEND → request line →
/// reply line.
/// </summary>
internal sealed class InterProcessConnection : IInterProcessConnection
{
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(30);
    private readonly NamedPipeServerStream _pipe;
    private readonly StreamReader _reader;
    /// <summary>
    /// Serializes requests on one connection so two INIT/SEND exchanges do not interleave on the
    /// pipe.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    private InterProcessConnection(NamedPipeServerStream pipe)
    {
        _pipe = pipe;
        // leaveOpen keeps the pipe alive when the reader goes; Dispose closes both itself.
        _reader = new StreamReader(pipe, leaveOpen: true);
    }

    public bool IsConnected => _pipe.IsConnected;

    public static async Task<InterProcessConnection> Open(string serverPipeName, CancellationToken cancellation)
    {
        var pipeName = $"eryph-app-client-{Guid.NewGuid():N}";
        // One instance only, so the name admits just the single connection back from the server.
        var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous);
        try
        {
            // The inbound connection stays open until the server has connected back, so the name
            // is read before this side closes.
            await using var server = new NamedPipeClientStream(".", serverPipeName, PipeDirection.Out,
                PipeOptions.Asynchronous);
            await server.ConnectAsync(5000, cancellation);
            await server.WriteAsync(Encoding.UTF8.GetBytes(pipeName + "\n"), cancellation);
            await server.FlushAsync(cancellation);

            // Both the outbound connect and this wait time out after 5 seconds; any failure
            // disposes the private pipe and rethrows.
            await pipe.WaitForConnectionAsync(cancellation).WaitAsync(TimeSpan.FromSeconds(5), cancellation);
            return new InterProcessConnection(pipe);
        }
        catch
        {
            await pipe.DisposeAsync();
            throw;
        }
    }

    public async Task<TOut> SendAndWaitReplyAsync<TIn, TOut>(string requestName, string expectedResponse,
        TIn request, CancellationToken cancellation)
    {
        await _lock.WaitAsync(cancellation);
        try
        {
            await _pipe.WriteAsync("INIT\n"u8.ToArray(), cancellation);
            await _pipe.FlushAsync(cancellation);
            var ready = await ReadLine(cancellation);
            if (ready != "SEND")
                throw new InvalidOperationException($"Unexpected answer '{ready}' to INIT");

            await _pipe.WriteMessage(requestName, request!, cancellation);
            // A reply of JSON null gives no envelope and is reported as an empty reply.
            var reply = JsonSerializer.Deserialize<MessageEnvelope>(await ReadLine(cancellation))
                        ?? throw new InvalidOperationException("Empty reply");

            // An "error" reply carries an ErrorResponse, whose text becomes the exception message.
            if (reply.Message == "error")
                throw new InvalidOperationException(PipeMessages.ReadMessage<ErrorResponse>(reply)?.Error);
            if (reply.Message != expectedResponse)
                throw new InvalidOperationException(
                    $"Unexpected reply '{reply.Message}', expected '{expectedResponse}'");

            return PipeMessages.ReadMessage<TOut>(reply)!;
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<string> ReadLine(CancellationToken cancellation)
    {
        // A null line means end of stream; a read longer than ReplyTimeout ends in a
        // TimeoutException from WaitAsync.
        return await _reader.ReadLineAsync(cancellation).AsTask().WaitAsync(ReplyTimeout, cancellation)
               ?? throw new IOException("The server closed the connection");
    }

    public void Dispose()
    {
        _reader.Dispose();
        _pipe.Dispose();
    }
}
