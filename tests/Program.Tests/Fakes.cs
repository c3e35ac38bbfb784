/*
 * Test doubles that stand in for the app's services, record what they are asked, and answer with
 * fixed or delegate-supplied results. Tests register them in place of the real services and then
 * inspect the recorded scripts, parameters, requests, messages or counters. The recorders lock
 * their lists and the counters use Interlocked, because calls may arrive from other threads. Wait
 * polls a condition for tests whose effects finish in the background.
 */
using CommunityToolkit.Mvvm.Messaging;
using Eryph.App.Core;
using Eryph.App.IPC;
using Eryph.App.Services;
using Eryph.App.ViewModels.ViewData.Installations;
using Eryph.IdentityModel.Clients;

namespace Program.Tests;

/// <summary>
/// Records every message of the given types sent on a messenger.
/// </summary>
public class MessageLog
{
    public List<object> Messages { get; } = [];

    public MessageLog Listen<T>(IMessenger messenger) where T : class
    {
        // Registering with this log as recipient lets the handler take the log as a parameter
        // instead of capturing it. The lock guards the list against senders on other threads, and
        // Of takes the same lock when reading.
        messenger.Register<MessageLog, T>(this, (log, message) => { lock (log.Messages) log.Messages.Add(message); });
        // Returning the log allows Listen calls for several message types to be chained.
        return this;
    }

    public T[] Of<T>()
    {
        // Copies into an array under the lock, so callers can enumerate the result while more
        // messages arrive.
        lock (Messages) return Messages.OfType<T>().ToArray();
    }
}

/// <summary>
/// Stands in for Windows PowerShell 5.1: answers each script through the given handler.
/// </summary>
public class FakeScriptHost(Func<string, Dictionary<string, object>, Action<InstallationMessage>, object[]> run)
    : IPowershellScriptHost
{
    public List<string> Scripts { get; } = [];
    public List<Dictionary<string, object>> Parameters { get; } = [];

    public Task<object[]> RunScript(string script, Dictionary<string, object> parameters,
        Action<InstallationMessage> reportProgress, CancellationToken cancellationToken)
    {
        Scripts.Add(script);
        Parameters.Add(parameters);
        // The handler runs synchronously, so any progress it reports has been delivered before the
        // returned task completes.
        return Task.FromResult(run(script, parameters, reportProgress));
    }
}

/// <summary>
/// Overrides only the admin check; every other member comes from DefaultEnvironment.
/// </summary>
public class FakeEnvironment(bool isAdmin) : DefaultEnvironment
{
    public override bool IsWindowsAdminUser => isAdmin;
}

/// <summary>
/// Implements both the pool and the connection, so OpenConnection hands out this same object and
/// every request lands in one shared list.
/// </summary>
public class FakeConnectionPool : IInterProcessConnectionPool, IInterProcessConnection
{
    public List<(string Name, object? Request)> Requests { get; } = [];

    public Task<IInterProcessConnection> OpenConnection(CancellationToken cancellation) =>
        Task.FromResult<IInterProcessConnection>(this);

    public void ReleaseConnection(IInterProcessConnection connection) { }

    public bool IsServerAlive() => true;

    public Task<TOut> SendAndWaitReplyAsync<TIn, TOut>(string requestName, string expectedResponse, TIn request,
        CancellationToken cancellation)
    {
        lock (Requests) Requests.Add((requestName, request));
        // The cast through object makes every reply a BooleanResponse with Value true; asking for
        // any other TOut throws InvalidCastException.
        return Task.FromResult((TOut)(object)new BooleanResponse { Value = true });
    }

    public void Dispose() { }
}

public class CountingSystemInfoService : ISystemInfoService
{
    /// <summary>
    /// A public field rather than a property, since Interlocked.Increment needs it by ref.
    /// </summary>
    public int Updates;
    public ValueTask<SystemInfo?> GetCachedSystemInfo(CancellationToken cancellationToken) => new((SystemInfo?)null);

    public ValueTask<SystemInfo?> UpdateSystemInformation(CancellationToken cancellationToken)
    {
        Interlocked.Increment(ref Updates);
        return new((SystemInfo?)null);
    }

    public bool PendingRestart { get; set; }
    public void SetSystemInfo(SystemInfo systemInfo) { }
    public bool HasInternetConnection() => true;
}

public class CountingProductServices : IProductInfoService, IModulesInfoService
{
    public int ProductUpdates;
    public int ModuleUpdates;
    /// <summary>
    /// GetProductInfo returns this one release whatever product, component or version is asked for,
    /// or null when it is left unset.
    /// </summary>
    public ProductInfo? Release { get; init; }

    public Task<ProductState[]> UpdateInstallState(bool localChange, CancellationToken cancellationToken)
    {
        Interlocked.Increment(ref ProductUpdates);
        return Task.FromResult<ProductState[]>([]);
    }

    public Task<ProductState[]> GetCachedInstallState(CancellationToken cancellationToken) => Task.FromResult<ProductState[]>([]);

    public Task<ProductInfo?> GetProductInfo(string product, string? component, string? version,
        CancellationToken cancellationToken) => Task.FromResult(Release);

    public Task<bool> IsUpdatingProducts(CancellationToken cancellationToken) => Task.FromResult(false);

    public Task<ProductState[]> UpdatePsModulesState(bool localChange, CancellationToken cancellationToken)
    {
        Interlocked.Increment(ref ModuleUpdates);
        return Task.FromResult<ProductState[]>([]);
    }

    public Task<ProductState[]> GetCachedModulesState(CancellationToken cancellationToken) => Task.FromResult<ProductState[]>([]);

    public Task<bool> IsUpdatingModules(CancellationToken cancellationToken) => Task.FromResult(false);
}

public static class Wait
{
    public static async Task Until(Func<bool> condition)
    {
        // Polls up to 200 times at 25 ms, about five seconds, then asserts once more so that a
        // condition that never holds fails the test.
        for (var i = 0; i < 200 && !condition(); i++)
            await Task.Delay(25);
        Assert.True(condition());
    }
}
