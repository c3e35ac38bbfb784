/*
 * A COM-visible object that page script reaches as the bridge host object. It forwards commands
 * and page-loaded notifications to its IBridgeOwner and returns owner data as snake_case JSON.
 * SetPageInfo updates the single PageInfo instance that GetPageInfo hands out.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Eryph.App.Services;

namespace Eryph.App.Framework.BrowserBridge;

[ComVisible(true)]
public class BrowserAppBridge(IBridgeOwner owner)
{
    [ComVisible(true)]
    public class StateTransfer
    {
        public string Type { get; set; }
        public string Json { get; set; }

        public bool HasState { get; set; }
    }


    [ComVisible(true)]
    public class PageInfo
    {
        public string Path { get; set; }
        public string Instance { get; set; }
    }

    private static JsonSerializerOptions _serializerOptions =
        new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };


    public void SendCommand(string command, string data)
    {
        owner.SendCommand(command, data);
    }

    private PageInfo _pageInfo = new();


    public PageInfo GetPageInfo()
    {
        return _pageInfo;
    }

    public void SetPageInfo(string path, string instance)
    {
        _pageInfo.Path = path;
        _pageInfo.Instance = instance;
    }

    public async Task<string> GetSystemInfo()
    {
        return JsonSerializer.Serialize(await owner.GetSystemInfo(), _serializerOptions);
    }

    public string GetUserInfo()
    {
        return JsonSerializer.Serialize(owner.GetUserInfo(), _serializerOptions);
    }

    public StateTransfer GetPageState()
    {
        var state = owner.GetPageState();
        if (state == null) return new StateTransfer();

        // Serializes with the runtime type so derived members are included; Type carries only the
        // class name, without its namespace.
        var json = JsonSerializer.Serialize(state, state.GetType(), _serializerOptions);
        return new StateTransfer { HasState = true, Json = json, Type = state.GetType().Name };
    }

    /// <summary>
    /// A matching instance means the script shows the current page, so navigation can complete;
    /// otherwise the page info is pushed again.
    /// </summary>
    public void PageLoaded(string pageInstance)
    {
        if (pageInstance == _pageInfo.Instance)
            owner.PageInSync();
        else
            owner.SyncPage();
    }
}
