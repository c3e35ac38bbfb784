/*
 * Checks the browser bridge against a stub owner that records each call it receives as a string,
 * so the order of calls the bridge makes can be compared as one list. One test covers how the
 * owner's page state is turned into JSON. The other covers how a page-loaded notice is compared
 * with the instance set last.
 */
using Eryph.App.Framework.BrowserBridge;
using Eryph.App.Services;

namespace Program.Tests;

public class BrowserAppBridgeTests
{
    private class Owner : IBridgeOwner
    {
        public object? State { get; set; }
        public List<string> Calls { get; } = [];
        /// <summary>
        /// Returns whatever State holds, null included, which the first test uses to check the
        /// empty case.
        /// </summary>
        public object GetPageState() => State!;
        /// <summary>
        /// Neither test needs system info, so this throws if the bridge asks for it.
        /// </summary>
        public ValueTask<SystemInfo> GetSystemInfo() => throw new NotSupportedException();
        public UserInfo GetUserInfo() => new();
        public void SendCommand(string command, string data) => Calls.Add($"{command}:{data}");
        public void PageInSync() => Calls.Add("in-sync");
        public void SyncPage() => Calls.Add("sync");
    }

    private record SampleState(string CatletName, int CpuCount);

    [Fact]
    public void Page_state_is_sent_as_snake_case_json_with_its_type()
    {
        var owner = new Owner { State = new SampleState("web", 2) };
        var bridge = new BrowserAppBridge(owner);

        var state = bridge.GetPageState();

        Assert.True(state.HasState);
        Assert.Equal(nameof(SampleState), state.Type);
        // CatletName and CpuCount are expected as catlet_name and cpu_count, and Type carries only
        // the short record name.
        Assert.Equal("""{"catlet_name":"web","cpu_count":2}""", state.Json);

        owner.State = null;
        var empty = bridge.GetPageState();
        Assert.False(empty.HasState);
        Assert.Null(empty.Json);
    }

    [Fact]
    public void PageLoaded_syncs_only_a_page_that_shows_another_instance()
    {
        var owner = new Owner();
        var bridge = new BrowserAppBridge(owner);
        bridge.SetPageInfo("apps", "instance-1");

        // instance-1 matches the instance set above, so the expected record is in-sync; instance-0
        // differs and yields sync.
        bridge.PageLoaded("instance-1");
        bridge.PageLoaded("instance-0");
        bridge.SendCommand("install", "zero");

        Assert.Equal(["in-sync", "sync", "install:zero"], owner.Calls);
        Assert.Equal("apps", bridge.GetPageInfo().Path);
    }
}
