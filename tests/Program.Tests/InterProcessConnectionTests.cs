/*
 * Exercises the client side of the named-pipe protocol by running the server half inside the test.
 * Serve accepts one connection on the inbound pipe and reads the name the client listens on, then
 * connects to it. It expects an INIT line, answers SEND, reads one JSON envelope and writes a
 * single reply. Each test starts Serve before opening the client and awaits it afterwards, so the
 * server's view of the exchange can be checked along with the client's result.
 */
using System.IO.Pipes;
using System.Text.Json;
using Eryph.App.IPC;

namespace Program.Tests;

/// <summary>
/// The test plays the server side of the pipe protocol: it reads the client's pipe name from the
/// inbound pipe, connects back and answers one request.
/// </summary>
public class InterProcessConnectionTests
{
    /// <summary>
    /// A fresh GUID per test instance keeps pipe names from clashing between tests.
    /// </summary>
    private readonly string _inboundName = $"eryph-test-{Guid.NewGuid():N}";

    private async Task<(string Init, MessageEnvelope Request)> Serve(string replyName, object reply)
    {
        // One server instance and inbound only: this pipe carries just the client's own pipe name
        // to the server.
        await using var inbound = new NamedPipeServerStream(_inboundName, PipeDirection.In, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await inbound.WaitForConnectionAsync();
        var clientName = await new StreamReader(inbound).ReadLineAsync();

        // The server side connects back as a pipe client to the name the client sent, and
        // ConnectAsync gives up after 5000 ms.
        await using var pipe = new NamedPipeClientStream(".", clientName!, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(5000);
        var reader = new StreamReader(pipe);
        var init = await reader.ReadLineAsync();
        // The test answers INIT with SEND, as raw UTF-8 with a newline terminator, before reading
        // the request line.
        await pipe.WriteAsync("SEND\n"u8.ToArray());
        var request = JsonSerializer.Deserialize<MessageEnvelope>((await reader.ReadLineAsync())!)!;
        // Sends the reply under the given message name, which lets the theory send an error or an
        // unexpected name.
        await pipe.WriteMessage(replyName, reply, CancellationToken.None);
        return (init!, request);
    }

    [Fact]
    public async Task Connection_speaks_the_server_protocol()
    {
        var server = Serve("boolean_response", new BooleanResponse { Value = true });

        using var connection = await InterProcessConnection.Open(_inboundName, CancellationToken.None);
        var reply = await connection.SendAndWaitReplyAsync<InstallModeChangeRequest, BooleanResponse>(
            "install_mode_change_request", "boolean_response", new InstallModeChangeRequest { InstallMode = true },
            CancellationToken.None);

        var (init, request) = await server;
        Assert.True(reply.Value);
        Assert.Equal("INIT", init);
        Assert.Equal("install_mode_change_request", request.Message);
        Assert.True(PipeMessages.ReadMessage<InstallModeChangeRequest>(request)!.InstallMode);
    }

    [Theory]
    [InlineData("error", "server failed")]
    [InlineData("product_state_response", "Unexpected reply 'product_state_response'")]
    public async Task Error_and_unexpected_replies_throw(string replyName, string expectedMessage)
    {
        // The body is an ErrorResponse in both cases, and only the reply name picks the exception
        // text. error gives the server's error text, while product_state_response, not the
        // expected boolean_response, gives an unexpected-reply message.
        var server = Serve(replyName, new ErrorResponse { Error = "server failed" });

        using var connection = await InterProcessConnection.Open(_inboundName, CancellationToken.None);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            connection.SendAndWaitReplyAsync<EmptyRequest, BooleanResponse>("updating_products_request",
                "boolean_response", new EmptyRequest(), CancellationToken.None));

        // Awaiting the server surfaces any failure on its side after the client has thrown.
        await server;
        Assert.StartsWith(expectedMessage, error.Message);
    }
}
