/*
 * Runs the VPN service against its engine end to end. Each test starts a fresh service, waits for
 * its Initialized event and sets credentials. The test then waits on TaskCompletionSources that
 * the service's events complete, each within ten seconds.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using JalviFen.App.Services;
using Xunit;

namespace JalviFen.App.Tests;

public sealed class AtomVpnServiceTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    private static async Task<AtomVpnService> StartedService()
    {
        var vpn = new AtomVpnService();
        var initialized = new TaskCompletionSource<bool>();
        // TrySetResult keeps a repeated event from throwing after the first result.
        vpn.Initialized += (_, success) => initialized.TrySetResult(success);
        vpn.Initialize(string.Empty, "JalviFenService", "JalviFen", "JalviFen");
        Assert.True(await initialized.Task.WaitAsync(Wait));
        vpn.SetCredentials("vpn-user", "vpn-password");
        return vpn;
    }

    [Fact]
    public async Task Connect_CarriesTheSettings_ReportsConnectedThenDisconnected()
    {
        // Both settings are written before dialing, because the service reads them at each
        // connect; the engine's Options later shows what it was given.
        KillSwitchPreference.Enabled = false;
        AppPreferences.SetBool(AppPreferences.AllowLocalNetwork, true);
        var vpn = await StartedService();
        var connected = new TaskCompletionSource();
        var located = new TaskCompletionSource<Atom.Core.Models.Location>();
        var disconnected = new TaskCompletionSource<string>();
        vpn.Connected += (_, _) => connected.TrySetResult();
        vpn.ConnectedLocationChanged += (_, location) => located.TrySetResult(location);
        vpn.Disconnected += (_, reason) => disconnected.TrySetResult(reason);

        var berlin = vpn.GetCities().First(city => city.Name == "Berlin");
        vpn.Connect(berlin, berlin.RecommendedProtocol!);
        // The status check below runs only after Connected has fired.
        await connected.Task.WaitAsync(Wait);

        Assert.Equal(Atom.SDK.Core.Enumerations.VPNStatus.CONNECTED, vpn.GetStatus());
        Assert.Equal("Germany", (await located.Task.WaitAsync(Wait)).Country!.Name);
        Assert.Equal(new Atom.SDK.ConnectionOptions(KillSwitch: false, AllowLocalNetwork: true), vpn.Engine.Options);

        vpn.Disconnect();
        Assert.False(string.IsNullOrEmpty(await disconnected.Task.WaitAsync(Wait)));
        Assert.Equal(Atom.SDK.Core.Enumerations.VPNStatus.DISCONNECTED, vpn.GetStatus());
        // Once disconnected, the engine no longer holds a location.
        Assert.Null(vpn.TryGetConnectedLocation());
    }

    [Fact]
    public async Task ConnectDedicated_DialsTheKnownOfferedProtocolsInOfferedOrder()
    {
        var vpn = await StartedService();

        // "wireguard" isn't among the engine's protocols and is dropped; "tcp" and "UDP" match
        // case-insensitively. The result keeps the offered order and uses the engine's own names.
        var dialed = vpn.ConnectDedicated("dedicated.vpn.test", "192.0.2.10", new[] { "wireguard", "tcp", "UDP" });

        Assert.Equal("TCP, UDP", dialed);
        // Cancel stops the dial that was started.
        vpn.Cancel();
    }
}
