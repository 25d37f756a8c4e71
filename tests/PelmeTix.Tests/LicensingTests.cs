/*
 * Runs the licence client and manager against a separate server process, which is started once for
 * the test class on a free loopback port. Managers keep their licence file and device id in a
 * fresh temp folder. An injected clock lets the trial test move time forward and back. The tests
 * cover a refused activation, an unreachable server reported as "network", the update check and
 * the trial's expiry.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using PelmeTix.Licensing;

namespace PelmeTix.Tests;

/// <summary>The licence server stand-in (stubs/LicenseServer) started on a free loopback port.</summary>
public sealed class LicenseServerProcess : IDisposable
{
    private readonly Process _process;
    public string Url { get; }

    /// <summary>
    /// Port 0 makes the OS pick a free port; the listener is stopped right away so the server
    /// process can bind that port.
    /// </summary>
    public LicenseServerProcess()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        var dll = Path.Combine(AppContext.BaseDirectory, "LicenseServer.dll");
        // DOTNET_HOST_PATH, when set, names the dotnet host running the tests; otherwise "dotnet"
        // is looked up on the path.
        _process = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            ArgumentList = { dll, port.ToString() },
            RedirectStandardOutput = true,
        })!;
        // Blocking on this read keeps the constructor from returning before the server accepts
        // connections.
        _process.StandardOutput.ReadLine(); // the stand-in prints one line once it listens
    }

    public void Dispose()
    {
        // The server runs until killed; disposing the Process object alone only releases its
        // handle.
        _process.Kill();
        _process.Dispose();
    }
}

public class LicensingTests(LicenseServerProcess server) : IClassFixture<LicenseServerProcess>
{
    private const string Key = "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY";

    /// <summary>A manager built as Program.CreateLicenseManager builds it, with storage in a temp folder.</summary>
    private static LicenseManager Manager(string dir, string serverUrl, Func<DateTimeOffset>? clock = null)
    {
        // Each request is bounded at 15 s; the first test passes an address with a trailing slash
        // to check it still reaches the server.
        var client = new LicenseClient(new HttpClient { Timeout = TimeSpan.FromSeconds(15) }, LicenseConfig.ServerUrl(serverUrl));
        return new LicenseManager(new FileLicenseStorage(Path.Combine(dir, "license.json")), client,
            DeviceIdentity.CurrentDeviceId(Path.Combine(dir, "device.id")), DeviceIdentity.DeviceName(), "1.0.0",
            clock: clock);
    }

    [Fact]
    public async Task ActivationIsRefusedByTheServerAndOfflineIsReportedAsNetwork()
    {
        var dir = TestData.TempDir();
        var manager = Manager(dir, server.Url + "/");

        // The key goes out with spaces instead of dashes and in lower case, and the reply is the
        // server's invalid_key, not a local rejection.
        var refused = await manager.ActivateAsync(Key.Replace("-", " ").ToLowerInvariant());
        Assert.Equal(new LicenseResult(false, "invalid_key", "Unknown licence key."), refused);
        // A refused activation leaves the manager in trial mode with no key.
        Assert.Equal(LicenseMode.Trial, manager.Status.Mode);
        Assert.Null(manager.CurrentKey);

        // A trial ping is acknowledged and recorded.
        await manager.ReportTrialAsync("cs");
        // A new storage object reads the file afresh, so the ping time must have been written to
        // disk.
        Assert.NotNull(new FileLicenseStorage(Path.Combine(dir, "license.json")).Load().LastTrialPing);

        // A listener started and stopped leaves a port nothing listens on, so the connection is
        // refused.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)closed.LocalEndpoint).Port}";
        closed.Stop();
        Assert.Equal("network", (await Manager(dir, url).ActivateAsync(Key)).ErrorCode);
    }

    [Fact]
    public async Task UpdateCheckOffersNoUpdate()
    {
        var dir = TestData.TempDir();
        var result = await Manager(dir, server.Url).CheckForUpdateAsync("cs");
        // In a fresh folder nothing is activated, and the manager answers with an error and code
        // not_activated.
        Assert.Equal(new UpdateCheckResult(UpdateState.Error, null, "not_activated"), result);

        // Asked with a key, the server refuses it and sends no offer.
        var client = new LicenseClient(new HttpClient(), server.Url);
        // Calling the client directly skips the manager's activation check, so the request carries
        // a key.
        var response = await client.CheckUpdateAsync(new UpdateRequest(Key, "device", "1.0.0", "stable", "cs"));
        Assert.Equal(new ServerResponse(false, null, null, "invalid_key", "Unknown licence key."), response);
    }

    [Fact]
    public void TrialCountsFromItsStartAndExportClosesWhenItRunsOut()
    {
        var dir = TestData.TempDir();
        var start = new DateTimeOffset(2026, 3, 1, 8, 0, 0, TimeSpan.Zero);
        // Each call builds a new manager on the same folder, like a separate program run, with the
        // clock at start plus the given days.
        LicenseStatus At(double days) => Manager(dir, server.Url, () => start.AddDays(days)).Status;

        Assert.Equal(new LicenseStatus(LicenseMode.Trial, null, 30), At(0)); // first run fixes the start
        // Days left are rounded up: 30 − 10.5 = 19.5 gives 20, 30 − 29.5 = 0.5 gives 1, and at
        // exactly 30 the trial is expired and export is closed.
        var day10 = At(10.5);
        Assert.Equal((LicenseMode.Trial, 20, true), (day10.Mode, day10.TrialDaysLeft, day10.CanExport));
        Assert.Equal(1, At(29.5).TrialDaysLeft);
        var over = At(30);
        Assert.Equal((LicenseMode.Expired, 0, false), (over.Mode, over.TrialDaysLeft, over.CanExport));

        // A clock turned back by more than a day from the last run also ends the trial.
        var back = At(20);
        // The last run was at day 30, so day 20 is ten days back, and the trial is expired
        // although ten days would otherwise remain.
        Assert.Equal((LicenseMode.Expired, 0, false), (back.Mode, back.TrialDaysLeft, back.CanExport));
    }
}
