/*
 * Host-side operations that the browser bridge forwards to: page state, system and user info,
 * commands and page synchronization.
 */
using System.Threading.Tasks;
using Eryph.App.Services;

namespace Eryph.App.Framework.BrowserBridge;

public interface IBridgeOwner
{
    object GetPageState();
    ValueTask<SystemInfo> GetSystemInfo();
    UserInfo GetUserInfo();
    void SendCommand(string command, string data);
    void PageInSync();
    void SyncPage();
}
