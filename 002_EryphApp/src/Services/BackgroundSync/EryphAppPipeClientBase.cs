using Eryph.App.IPC;

namespace Eryph.App.Services.BackgroundSync;

/// <summary>
/// Base class for any pipe client of the service
/// </summary>
public class EryphAppPipeClientBase(IInterProcessConnectionPool connectionPool)
{

    /// <param name="requestName">
    /// request command an the service side.
    /// </param>
    /// <param name="expectedResponse">
    /// Expected command we expect back from service side.
    /// </param>
    /// <param name="request">
    /// Request data. Will be serialized 
    /// </param>
    public async Task<TOut> SendAndWaitReplyAsync<TIn, TOut>(string requestName, string expectedResponse, TIn request,
        CancellationToken cancellation)
    {
        // Opened outside the try, so a failed or cancelled open has nothing to dispose or release.
        var connection = await connectionPool.OpenConnection(cancellation);

        try
        {
            // ReSharper disable once MethodSupportsCancellation
            return await connection.SendAndWaitReplyAsync<TIn, TOut>(requestName, expectedResponse, request,
                cancellation);

        }
        catch (Exception)
        {
            // A connection that threw may be broken, so it is disposed before the pool gets it
            // back; the original exception is rethrown unchanged.
            connection.Dispose();
            throw;
        }
        finally
        {
            // Runs on success and failure alike, including after the dispose above.
            connectionPool.ReleaseConnection(connection);
        }
    }
}
