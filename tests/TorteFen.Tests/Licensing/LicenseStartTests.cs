using TorteFen.Licensing;
using TorteFen.Licensing.Models;
using TorteFen.Shell.ViewModels;
using TorteFen.Stubs;
using Xunit;

namespace TorteFen.Tests.Licensing;

/// <summary>
/// The start's licence check, activation, the chip and the feature gates, with the
/// classes joined as App.BuildLicenseService joins them and the client pointed at the refusing
/// stand-in server.
/// </summary>
public sealed class LicenseStartTests : IAsyncLifetime, IDisposable
{
    private RefusingLicenseServer _server = null!;

    public async Task InitializeAsync() => _server = await RefusingLicenseServer.StartAsync();

    public async Task DisposeAsync() => await _server.DisposeAsync();

    public void Dispose() => LicenseGate.ResetForTest();

    /// <summary>LicenseService as App builds it; only the HWID (WMI, registry) is this machine's own.</summary>
    internal static LicenseService NewService(string baseUrl, HttpMessageHandler? handler = null, ILicenseStore? store = null)
    {
        var hwid = new FixedHwid();
        return new LicenseService(hwid, store ?? new LicenseStore(hwid, Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dat")),
            new LicenseApiClient(handler, baseUrl), new ResponseVerifier(), new PayloadAuthenticator());
    }

    [Fact]
    public async Task StartWithNoSavedLicenceNeedsActivationAndClosesTheGates()
    {
        var service = NewService(_server.BaseUrl);
        await service.InitializeAsync();

        Assert.Equal(LicenseStatus.NeedsActivation, service.CurrentStatus);
        Assert.Null(service.CurrentRecord);

        LicenseGate.ResetForTest();
        LicenseGate.Initialize(service);
        Assert.False(LicenseGate.CanWriteContinuity() || LicenseGate.CanProvisionMcp() || LicenseGate.CanSnapshot()
                     || LicenseGate.CanRestore() || LicenseGate.CanSaveCheckpoint());
    }

    [Fact]
    public async Task ActivationRefusedByTheServerKeepsTheStatusAndShowsItsCode()
    {
        var service = NewService(_server.BaseUrl);
        await service.InitializeAsync();
        var vm = new ActivationViewModel(service, _ => { });
        bool completed = false;
        vm.ActivationCompleted += (_, _) => completed = true;
        var finished = new TaskCompletionSource();
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(vm.IsActivating) && !vm.IsActivating) finished.TrySetResult();
        };

        vm.LicenseKey = "not-a-real-key";
        vm.ActivateCommand.Execute(null);
        await finished.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.False(completed);
        Assert.Equal(LicenseStatus.NeedsActivation, service.CurrentStatus);
        Assert.StartsWith("That license key doesn't match anything", vm.ErrorMessage);
        Assert.False(vm.HasErrorAction);
    }

    [Fact]
    public void GatesAreOpenOnlyInsideTheStartupGrace()
    {
        LicenseGate.ResetForTest();
        Assert.True(LicenseGate.CanWriteContinuity() && LicenseGate.CanProvisionMcp() && LicenseGate.CanSnapshot()
                    && LicenseGate.CanRestore() && LicenseGate.CanSaveCheckpoint());

        LicenseGate.ExpireStartupGraceForTest();
        Assert.False(LicenseGate.CanWriteContinuity() || LicenseGate.CanProvisionMcp() || LicenseGate.CanSnapshot()
                     || LicenseGate.CanRestore() || LicenseGate.CanSaveCheckpoint());
    }

    private static readonly DateTime Now = new(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);

    private static LicenseCacheRecord Record(string plan, DateTime? expires = null, DateTime? updatesUntil = null) => new()
    {
        LicenseKey = "k", Plan = plan, Status = "active", ExpiresAtUtc = expires, UpdatesUntilUtc = updatesUntil,
        LastValidatedUtc = Now, Hwid = "test-hwid",
    };

    [Theory]
    [InlineData(LicenseStatus.Expired, "expired", LicenseStatusFormatter.LicenseChipPalette.Critical)]
    [InlineData(LicenseStatus.Revoked, "revoked", LicenseStatusFormatter.LicenseChipPalette.Critical)]
    [InlineData(LicenseStatus.NetworkRequired, "reconnect to verify", LicenseStatusFormatter.LicenseChipPalette.Warning)]
    [InlineData(LicenseStatus.HwidMismatch, "hardware changed", LicenseStatusFormatter.LicenseChipPalette.Critical)]
    public void ChipTextFollowsTheStatus(LicenseStatus status, string detail, LicenseStatusFormatter.LicenseChipPalette palette)
    {
        var chip = LicenseStatusFormatter.Format(status, Record("monthly"), Now)!;

        Assert.Equal(("Pro", detail, palette), (chip.Label, chip.Detail, chip.Palette));
    }

    [Fact]
    public void ChipShowsNothingBeforeALicenceIsKnown()
    {
        Assert.Null(LicenseStatusFormatter.Format(LicenseStatus.Unknown, Record("monthly"), Now));
        Assert.Null(LicenseStatusFormatter.Format(LicenseStatus.NeedsActivation, Record("monthly"), Now));
        Assert.Null(LicenseStatusFormatter.Format(LicenseStatus.Active, null, Now));
    }

    [Theory]
    [InlineData("trial", 5, null, "5d left", LicenseStatusFormatter.LicenseChipPalette.Warning, true)]
    [InlineData("monthly", 5, null, "5d left", LicenseStatusFormatter.LicenseChipPalette.Healthy, false)]
    [InlineData("monthly", 1, null, "1d left", LicenseStatusFormatter.LicenseChipPalette.Critical, true)]
    [InlineData("lifetime", null, null, "lifetime", LicenseStatusFormatter.LicenseChipPalette.Healthy, false)]
    [InlineData("basic", null, -1, "updates ended", LicenseStatusFormatter.LicenseChipPalette.Healthy, true)]
    [InlineData("team", 3, 30, "perpetual", LicenseStatusFormatter.LicenseChipPalette.Healthy, false)]
    public void ActiveChipCountsDownByPlan(string plan, int? daysLeft, int? updateDays, string detail,
        LicenseStatusFormatter.LicenseChipPalette palette, bool actionable)
    {
        static DateTime? In(int? days) => days is int d ? Now.AddDays(d) : null;

        var chip = LicenseStatusFormatter.Format(LicenseStatus.Active, Record(plan, In(daysLeft), In(updateDays)), Now)!;

        Assert.Equal((detail, palette, actionable), (chip.Detail, chip.Palette, chip.IsActionable));
    }
}

/// <summary>HwidProvider reads WMI and the registry, which this machine lacks.</summary>
internal sealed class FixedHwid : IHwidProvider
{
    public string ComputeHwid() => "test-hwid";

    public HwidFallbackLevel LastFallbackLevel => HwidFallbackLevel.FullPrimary;
}
