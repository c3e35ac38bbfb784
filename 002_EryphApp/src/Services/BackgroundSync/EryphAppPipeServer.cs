/*
 * Runs a per-user background pipe service that lets other processes query product, module and
 * system state. ExecuteAsync first claims a named mutex so that one instance runs per package
 * family and user SID. It then repeatedly opens a single-instance inbound pipe whose only job is
 * to receive a client's pipe name, and hands each name to HandleClient on a thread-pool task.
 * HandleClient connects back to that client pipe and repeats rounds of INIT/SEND handshake, one
 * JSON request line, one reply and a drain wait, until the client stops, times out or the host
 * stops. Startup failures reach the app as an ExitForError message rather than an exception.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Eryph.App.IPC;
using Eryph.App.Messages;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Eryph.App.Services.BackgroundSync;

/// <summary>
/// Hosted service: the host calls ExecuteAsync once and cancels stoppingToken on shutdown, and that
/// token is passed on to every client loop as well.
/// </summary>
public class EryphAppPipeServer : BackgroundService
{
    /// <summary>
    /// Used both to ask the application to exit on fatal errors and to forward install-mode changes
    /// from clients.
    /// </summary>
    private readonly IMessenger _messenger;
    /// <summary>
    /// The Sid builds the mutex and pipe names and is the only account given an allow rule on the
    /// inbound pipe.
    /// </summary>
    private readonly UserInfo _userInfo;
    private readonly IModulesInfoService _modulesInfoService;
    private readonly PackageInfo _packageInfo;
    private readonly IProductInfoService _productInfoService;
    private readonly ISystemInfoService _systemInfoService;
    private readonly ILogger<EryphAppPipeServer> _logger;

    public EryphAppPipeServer(
        IMessenger messenger,
        UserInfo userInfo, PackageInfo packageInfo,
        IProductInfoService productInfoService,
        IModulesInfoService modulesInfoService,
        ISystemInfoService systemInfoService,
        ILogger<EryphAppPipeServer> logger)
    {
        _messenger = messenger;
        _userInfo = userInfo;
        _packageInfo = packageInfo;
        _productInfoService = productInfoService;
        _modulesInfoService = modulesInfoService;
        _systemInfoService = systemInfoService;
        _logger = logger;
    }

    /// <summary>
    /// Returns only on shutdown, after a second instance is detected, or after more than 100
    /// consecutive pipe failures; the last two also send ExitForError.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var firstStream = true;

        _logger.LogInformation("Starting background instance pipe server");

        try
        {
            // Without a SID neither the names nor the ACL can be built; this exception is not the
            // one caught below, so it propagates out of ExecuteAsync without sending ExitForError.
            var userId = _userInfo.Sid ?? throw new InvalidOperationException("User id missing");

            // Creating the mutex with initiallyOwned false does not take ownership. When the mutex
            // already exists, the WaitHandleCannotBeOpenedException thrown here is caught below and
            // treated as "another instance is running".
            var instanceMutexName = $"eryph-app-bg/{_packageInfo.PackageFamily}/{userId}";

            using Mutex instanceMutex = new(false, instanceMutexName, out var createdNew);
            // The using keeps the named mutex alive until ExecuteAsync returns, so any later
            // instance sees createdNew false for the whole lifetime of this one.
            if (!createdNew)
                throw new WaitHandleCannotBeOpenedException();

            // The "/in" suffix marks the rendezvous pipe; replies never travel on it but on the
            // pipe the client names.
            var serverPipeName = $"eryph-app-bg/{_packageInfo.PackageFamily}/{userId}/in";

            // Create a PipeAccessRule to allow full access to the pipe for the current user
            var pipeSecurity = new PipeSecurity();
            // The ACL holds only this one allow rule, for the current user's SID.
            var sid = new SecurityIdentifier(userId);
            pipeSecurity.AddAccessRule(new PipeAccessRule(sid, PipeAccessRights.FullControl,
                AccessControlType.Allow));

            // Counts consecutive failures for the back-off in the catch block below.
            var openErrors = 0;

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    var pipeOptions = PipeOptions.Asynchronous;
                    // Only the first creation asks for FirstPipeInstance, so it fails if another
                    // process already owns the name; later re-creations omit the flag because this
                    // service's own earlier instance has just been disposed.
                    if (firstStream)
                    {
                        pipeOptions |= PipeOptions.FirstPipeInstance;
                        firstStream = false;
                    }

                    // maxNumberOfServerInstances is 1, so each server must be disposed by the
                    // await using at the end of the iteration before the next one can be created;
                    // buffer sizes 0 leave sizing to the system.
                    await using var pipeServer = NamedPipeServerStreamAcl.Create(serverPipeName,
                        PipeDirection.In, 1,
                        PipeTransmissionMode.Message,
                        pipeOptions,
                        0, 0, pipeSecurity);

                    // the pipe server could be created, so the error counter is reset
                    openErrors = 0;

                    // Wait for a client to connect using async await
                    await pipeServer.WaitForConnectionAsync(stoppingToken);

                    // Read the client's request using async await
                    string? clientId; 
                    // leaveOpen stops the reader's disposal from closing pipeServer, which still
                    // has to be disconnected.
                    using (var reader = new StreamReader(pipeServer, leaveOpen: true))
                    {
                        // The whole exchange on this pipe is one line: the name of a pipe the
                        // client has created and is listening on.
                        clientId = await reader.ReadLineAsync(stoppingToken);
                    }

                    // Disconnecting right after the name is read frees the single instance for the
                    // next client; the conversation itself continues on the client's pipe.
                    pipeServer.Disconnect();

                    // A client that connects and closes without sending a line yields null and is
                    // ignored.
                    if (clientId is not null)
                    {
                        // Task.Run is not awaited, so several clients can be served at once while
                        // this loop goes back to accepting; HandleClient logs its own exceptions.
                        _logger.LogTrace("client {clientId} requests to open background connection", clientId);
                        // Handle the client's request asynchronously on a different thread
                        _ = Task.Run(()=> HandleClient(clientId, stoppingToken), stoppingToken);
                    }
                }
                catch (Exception e)
                {
                    _logger.LogDebug(e, "Error in pipe handler");
                    // Example: the 11th to 50th consecutive failures each wait 500 ms, the 51st to
                    // 100th wait 500 + 1500 = 2000 ms, and the 101st logs, asks the app to exit
                    // and ends the service. Any exception in an iteration counts, connection and
                    // read errors included, and the count restarts once a pipe is created again.
                    openErrors ++;
                    if(openErrors > 10)
                        await Task.Delay(500, stoppingToken);
                    if (openErrors > 50)
                        await Task.Delay(1500, stoppingToken);
                    if (openErrors > 100)
                    {
                        _logger.LogError(e, "Error opening pipe server. Giving up and exit.");
                        _messenger.Send(new ApplicationMessage(){Type = ApplicationMessageType.ExitForError});
                        return;
                    }
                   
                }
            }
        }
        catch (System.Threading.WaitHandleCannotBeOpenedException )
        {
            // The mutex already existed, so this instance cannot serve the pipe and the app is
            // asked to exit.
            _logger.LogError("Another instance of the server is running, exiting");
            _messenger.Send(new ApplicationMessage(){Type = ApplicationMessageType.ExitForError});
        }

    }

    /// <summary>
    /// Serves one client until it closes, times out or the host stops; every failure is logged here
    /// and none reaches ExecuteAsync.
    /// </summary>
    private async Task HandleClient(string clientId, CancellationToken stoppingToken)
    {
        try
        {
            // The client's line is used directly as a pipe name on the local machine; InOut
            // because requests and replies share this pipe.
            await using var pipe = new NamedPipeClientStream(".", clientId, PipeDirection.InOut, PipeOptions.Asynchronous);

            // Gives the client 5 seconds to be listening; a failed connect ends HandleClient
            // through the outer catch.
            await pipe.ConnectAsync(5000,  stoppingToken);

            // Each iteration is one round: handshake, request, reply, drain.
            while(!stoppingToken.IsCancellationRequested && pipe.IsConnected)
            {
                string? request;
                // Starts as a non-null value so the INIT loop body runs at least once.
                var clientInit = "NONE";

                try
                {
                    // One minute for the whole handshake phase rather than per line, linked to
                    // stoppingToken so shutdown cancels it too; both cases land in the
                    // OperationCanceledException catch.
                    using var readCts = new CancellationTokenSource(TimeSpan.FromMinutes(1));
                    using var readLinkedCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, readCts.Token);
                    var readCt = readLinkedCts.Token;

                    // Blank lines are skipped, any other non-INIT line gets an error reply while
                    // reading continues, and INIT breaks out; a null line means the client closed
                    // its end and also ends the loop.
                    while (clientInit is not null && !readCt.IsCancellationRequested)
                    {
                        // A new reader per line, closed right away, with leaveOpen so the pipe
                        // survives; bytes it buffered past the line are lost with it, so the
                        // client must wait for each reply before sending its next line.
                        using var reader = new StreamReader(pipe, leaveOpen: true);
                        clientInit = await reader.ReadLineAsync(readCt);
                        reader.Close();

                        if (string.IsNullOrWhiteSpace(clientInit)) continue;

                        if (clientInit != "INIT")
                        {
                            _logger.LogWarning("client {clientId}: unexpected INIT message {init}", clientId, clientInit);

                            await pipe.WriteMessage("error", new ErrorResponse
                            {
                                Error = $"Expected INIT message",
                            }, stoppingToken);
                        }
                        else
                        {
                            _logger.LogTrace("client {clientId}: INIT message received", clientId);
                            break;
                        }

                    }

                    // SEND tells the client it may now send its request line; WaitAsync lets
                    // shutdown abandon the write.
                    await using (var writer = new StreamWriter(pipe, leaveOpen: true))
                    {
                        await writer.WriteLineAsync("SEND").WaitAsync(stoppingToken);
                        await writer.FlushAsync(stoppingToken);
                        writer.Close();
                    }
                }
                catch (OperationCanceledException e)
                {
                    // Both the one-minute timeout and host shutdown end here; returning skips the
                    // drain step.
                    _logger.LogDebug(e, "client {clientId}: Timeout waiting for new message. Closing", clientId);
                    // client is not sending requests anymore, so we close the connection
                    pipe.Close();
                    return;
                }

                try
                {
                    // A separate one-minute window for the request line, starting after SEND was
                    // written.
                    using var readTimeout = new CancellationTokenSource(TimeSpan.FromMinutes(1));
                    using var readLinkedCts = CancellationTokenSource
                        .CreateLinkedTokenSource(stoppingToken, readTimeout.Token);
                    var readCt = readLinkedCts.Token;

                    using var reader = new StreamReader(pipe, leaveOpen: true);
                    request = await reader.ReadLineAsync( readCt);
                    reader.Close();
                }
                catch (OperationCanceledException e)
                {
                    _logger.LogDebug(e, "client {clientId}: Timeout waiting for message. Closing", clientId);
                    // client is not sending requests anymore, so we close the connection
                    pipe.Close();
                    return;
                }


                // request is null when the client closed its end instead of sending; that case
                // gets an error reply.
                if(request is { })
                {
                    // Deserialization sits outside the inner try, so malformed JSON gets no error
                    // reply and ends HandleClient through the outer catch.
                    var envelope = JsonSerializer.Deserialize<MessageEnvelope>(request);
                    _logger.LogTrace("client {clientId}: Received message: {message}", clientId, envelope?.Message);
                    try
                    {
                        // Message selects the handler. An unknown or null message, or a payload
                        // that PipeMessages.ReadMessage turns into null, gets no reply, and the
                        // round goes on to the drain.
                        switch (envelope?.Message)
                        {
                            case "system_info_request":
                                _logger.LogTrace("client {clientId}: SystemInfo request", clientId);
#pragma warning disable CA1861
                                if (PipeMessages.ReadMessage<SystemInfoRequest>(envelope) is { } sysReq)
                                {
                                    _logger.LogTrace("client {clientId}: SystemInfo request message: {@request}", clientId, sysReq);

                                    // This handler only ever sets the flag to true; the response
                                    // reports whatever value the service holds afterwards.
                                    if (sysReq.PendingRestart)
                                        _systemInfoService.PendingRestart = true;

                                    // Collect chooses a fresh collection through
                                    // UpdateSystemInformation over the cached snapshot.
                                    var response = new SystemInfoResponse
                                    {
                                        SystemInfo = sysReq.Collect ?
                                            await _systemInfoService.UpdateSystemInformation(stoppingToken) :
                                            await _systemInfoService.GetCachedSystemInfo(stoppingToken),
                                        PendingRestart = _systemInfoService.PendingRestart
                                    };
                                   
                                    
                                    _logger.LogTrace("client {clientId}: sending SystemInfo response", clientId);
                                    await pipe.WriteMessage("system_info_response",response, stoppingToken);
                                }
#pragma warning restore CA1861
                                break;
                            case "product_info_request":
                                _logger.LogTrace("client {clientId}: ProductInfo request", clientId);
                                if (PipeMessages.ReadMessage<ProductInfoRequest>(envelope) is {} productInfoReq)
                                {
                                    // Product, component and version from the request go to the
                                    // product service unchanged.
                                    var productInfo = await _productInfoService.GetProductInfo(productInfoReq.Product, productInfoReq.Component, productInfoReq.Version, stoppingToken);

                                    var productInfoResponse = new ProductInfoResponse
                                    {
                                        Product = productInfo
                                    };
                                    _logger.LogTrace("client {clientId}: sending ProductInfo response", clientId);
                                    await pipe.WriteMessage("product_info_response", productInfoResponse, stoppingToken);
                                }
                                break;
                            case "updating_products_request":
                                _logger.LogTrace("client {clientId}: IsUpdatingProducts request", clientId);
                                if (PipeMessages.ReadMessage<EmptyRequest>(envelope) is {} isUpdatingRequest)
                                {

                                    // Products and modules both reply with boolean_response, so
                                    // the client knows which question was answered only by what it
                                    // asked.
                                    var isUpdateResponse = new BooleanResponse
                                    {
                                        Value = await _productInfoService.IsUpdatingProducts(stoppingToken)
                                    };
                                    _logger.LogTrace("client {clientId}: sending IsUpdatingProducts {@response}", clientId, isUpdateResponse);
                                    await pipe.WriteMessage("boolean_response", isUpdateResponse, stoppingToken);
                                }
                                break;
                            case "product_state_request":
                                _logger.LogTrace("client {clientId}: ProductState request", clientId);
                                if (PipeMessages.ReadMessage<EmptyRequest>(envelope) is {} stateRequest)
                                {

                                    // Answers from the cached install state instead of computing a
                                    // fresh one.
                                    var state = await _productInfoService.GetCachedInstallState(stoppingToken);

                                    var stateResponse = new ProductStatesResponse
                                    {
                                        ProductStates = state
                                    };
                                    _logger.LogTrace("client {clientId}: sending ProductState", clientId);
                                    await pipe.WriteMessage("product_state_response", stateResponse, stoppingToken);
                                }
                                break;
                            case "update_product_state_request":
                                _logger.LogTrace("client {clientId}: UpdateProductState request", clientId);

                                if (PipeMessages.ReadMessage<UpdateProductStateRequest>(envelope) is {} updateStateRequest)
                                {

                                    // The client's LocalState goes to the service, and the state
                                    // it returns is sent back.
                                    var state = await _productInfoService.UpdateInstallState(updateStateRequest.LocalState, stoppingToken);

                                    var stateResponse = new ProductStatesResponse
                                    {
                                        ProductStates = state
                                    };
                                    _logger.LogTrace("client {clientId}: sending UpdateProductState response", clientId);
                                    await pipe.WriteMessage("product_state_response", stateResponse, stoppingToken);
                                }

                                break;
                            case "updating_modules_request":
                                _logger.LogTrace("client {clientId}: IsUpdatingModules request", clientId);
                                if (PipeMessages.ReadMessage<EmptyRequest>(envelope) is {} modulesRequest)
                                {

                                    var isUpdateResponse = new BooleanResponse
                                    {
                                        Value = await _modulesInfoService.IsUpdatingModules(stoppingToken)
                                    };
                                    _logger.LogTrace("client {clientId}: sending IsUpdatingModules {@response}", clientId, isUpdateResponse);
                                    await pipe.WriteMessage("boolean_response", isUpdateResponse, stoppingToken);
                                }
                                break;
                            case "modules_state_request":
                                _logger.LogTrace("client {clientId}: ModulesState request", clientId);
                                if (PipeMessages.ReadMessage<EmptyRequest>(envelope) is {} modulesStateRequest)
                                {

                                    // Module states reuse ProductStatesResponse and the
                                    // product_state_response name, as the product handlers do.
                                    var state = await _modulesInfoService.GetCachedModulesState(stoppingToken);

                                    var stateResponse = new ProductStatesResponse
                                    {
                                        ProductStates = state
                                    };
                                    _logger.LogTrace("client {clientId}: sending ModulesState", clientId);
                                    await pipe.WriteMessage("product_state_response", stateResponse, stoppingToken);
                                }
                                break;
                            case "update_modules_state_request":
                                _logger.LogTrace("client {clientId}: UpdateModulesState request", clientId);

                                if (PipeMessages.ReadMessage<UpdateProductStateRequest>(envelope) is {} updateModulesStateRequest)
                                {

                                    // Same exchange as the product update, but with PowerShell
                                    // module state.
                                    var state = await _modulesInfoService.UpdatePsModulesState(updateModulesStateRequest.LocalState, stoppingToken);

                                    var stateResponse = new ProductStatesResponse
                                    {
                                        ProductStates = state
                                    };
                                    _logger.LogTrace("client {clientId}: sending UpdateModulesState response", clientId);
                                    await pipe.WriteMessage("product_state_response", stateResponse, stoppingToken);
                                }

                                break;
                            case "install_mode_change_request":
                                _logger.LogTrace("client {clientId}: UpdateInstallMode request", clientId);

                                if (PipeMessages.ReadMessage<InstallModeChangeRequest>(envelope) is {} updateModeChangeRequest)
                                {

                                    // The mode change is not applied here; it is published to
                                    // recipients of InstallationModeMessage, and the reply is
                                    // always true.
                                    _messenger.Send(new InstallationModeMessage(updateModeChangeRequest.InstallMode));

                                    var stateResponse = new BooleanResponse()
                                    {
                                        Value = true
                                    };

                                    _logger.LogTrace("client {clientId}: sending UpdateInstallMode response", clientId);
                                    await pipe.WriteMessage("boolean_response", stateResponse, stoppingToken);
                                }

                                break;

                        }
                    }
                    catch (Exception e)
                    {
                        // Any handler failure is answered with the exception's message, and the
                        // loop carries on with the next round.
                        _logger.LogError(e, "client {clientId}: Error processing message {message}", clientId, envelope?.Message);
                        await pipe.WriteMessage("error", new ErrorResponse
                        {
                            Error = e.Message,
                        }, stoppingToken);
                    }
                }
                else
                {
                    // The client closed its end before sending a request; an error reply is still
                    // attempted.
                    _logger.LogWarning("client {clientId}: Empty message received", clientId);

                    await pipe.WriteMessage("error", new ErrorResponse
                    {
                        Error = $"Empty message received",
                    }, stoppingToken);
                }

                try
                {
                    using var flushTokenSource = new CancellationTokenSource(5000);

                    // Waits until the client has read everything written, so the next handshake
                    // read starts only after the reply is taken; on TaskCanceledException the pipe
                    // is closed and the loop condition then sees it as not connected.
                    await Task.Run(pipe.WaitForPipeDrain, flushTokenSource.Token);
                }
                catch (TaskCanceledException)
                {
                    _logger.LogTrace("client {clientId}:Timeout waiting for client to retrieve response.", clientId);
                    // timeout, client is not sending requests anymore, so we close the connection
                    pipe.Close();
                }
            }
        }
        catch (Exception e)
        {
            // Connect failures, I/O errors on a broken pipe and JSON errors all end the client
            // session here.
            _logger.LogError(e,"client {clientId}: Error on client pipe communication", clientId);
        }
        finally
        {
            // Runs on every exit path; the pipe itself is disposed by its await using.
            _logger.LogTrace("client {clientId}: Disconnecting", clientId);
        }
    }
}
