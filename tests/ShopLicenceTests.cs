/*
 * Drives the shop licence through trial, activation, release, offline rechecks and revocation. The
 * test supplies the storage folder, both clocks, the licence server and the signing keys. Every
 * NewShop call opens the same folder, so a second instance shows what the first one saved. The
 * fake server records each request's action in _asked before it answers, so tests can assert which
 * calls were made and in what order.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace VelocityPDF.Tests;

/// <summary>
/// The shop licence against a server, keys and clocks of the test's own, handed in as
/// MainWindow.NewTestShop and TestServer hand in theirs.
/// </summary>
public class ShopLicenceTests
{
    const double Day = 86400;
    readonly ECDsa _keyKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    readonly ECDsa _tokenKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Both clocks count seconds, and Pass moves them together; _now is a Unix time and is also the
    /// issue time the fake server writes into each token.
    /// </summary>
    double _now = 1_790_000_000, _mono = 1000;
    /// <summary>
    /// Selects the fake server's behaviour: "offline" throws as a network failure, "revoked"
    /// refuses the key, and any other value issues a token.
    /// </summary>
    string _server = "online";
    readonly List<string> _asked = new();

    ShopLicence NewShop() => new(_dir, null, () => _now, () => _mono, Server,
        new[] { _keyKey }, new[] { _tokenKey }, "0123456789abcdef0123456789abcdef");

    Task<JsonObject?> Server(string url, JsonObject body)
    {
        string action = (string)body["action"]!;
        _asked.Add(action);
        // The action is recorded before this throw, so failed offline attempts still show up in
        // _asked.
        if (_server == "offline") throw new HttpRequestException("no network (test)");
        if (action == "release") return Task.FromResult<JsonObject?>(new JsonObject { ["ok"] = true });
        var key = ShopLicence.DecodeKey((string)body["key"]!, new[] { _keyKey });
        if (_server == "revoked") return Task.FromResult<JsonObject?>(new JsonObject
            { ["ok"] = false, ["revoked"] = true, ["reason"] = "Switched off (test)." });
        // The token signs the product, the key's serial, the requesting machine, the current wall
        // time and the nonce the request sent.
        string token = ShopLicence.MakeTestToken2(_tokenKey, "pdf", key.Serial, (string)body["machine"]!,
            ((long)_now).ToString(), (string)body["nonce"]!);
        return Task.FromResult<JsonObject?>(new JsonObject { ["ok"] = true, ["token"] = token });
    }

    void Pass(double seconds) { _now += seconds; _mono += seconds; }

    string Key(int product = ShopLicence.ProductPdf) =>
        ShopLicence.MakeTestKey(_keyKey, product, 3, 1, null, 0x80000001u);

    [Fact]
    public void AFreshTrialSavesAndOnePastThirtyDaysDoesNot()
    {
        var state = NewShop().State();
        Assert.Equal((LicenceMode.ShopTrial, ShopLicence.TrialDays, true), (state.Mode, state.DaysLeft, state.CanSave));
        // 31 days puts the clock past the trial, so the new instance finds the saved trial ended
        // and refuses saving.
        Pass(31 * Day);
        state = NewShop().State();
        Assert.Equal((LicenceMode.ShopTrialEnded, false), (state.Mode, state.CanSave));
        Assert.Equal("trialEnded", (string?)state.ToJson()["mode"]);
    }

    [Fact]
    public async Task AKeyActivatesAndIsReleased()
    {
        var shop = NewShop();
        await shop.Activate(Key());
        var state = shop.State();
        Assert.Equal((LicenceMode.ShopLicensed, true), (state.Mode, state.CanSave));
        Assert.Equal("Lifetime", (string?)state.Shop!["plan"]);
        // The key and its token are kept for the next start.
        Assert.Equal(LicenceMode.ShopLicensed, NewShop().State().Mode);

        await shop.Release();
        // Exactly two server calls were made; State and the reopened instance made none.
        Assert.Equal(new[] { "activate", "release" }, _asked);
        Assert.Equal(LicenceMode.ShopTrial, shop.State().Mode);
        Assert.False((bool)shop.State().Shop!["hasKey"]!);
    }

    [Fact]
    public async Task OfflineKeepsTheLicenceUntilTheTokenIsOlderThanItsDays()
    {
        var shop = NewShop();
        await shop.Activate(Key());
        _server = "offline";
        Pass(20 * Day);
        await shop.Recheck();
        Assert.Equal(LicenceMode.ShopLicensed, shop.State().Mode);

        // Twenty days offline still passes and twenty-two does not, so the token's offline
        // allowance lies between the two.
        Pass(2 * Day);
        await shop.Recheck();
        var state = shop.State();
        Assert.Equal((LicenceMode.ShopLocked, false), (state.Mode, state.CanSave));
        Assert.Equal(ShopLicence.OfflineLock, (string?)state.Shop!["reason"]);
    }

    [Fact]
    public async Task ADownloadManagerKeyIsRefused()
    {
        var error = await Assert.ThrowsAsync<LicenceError>(() => NewShop().Activate(Key(ShopLicence.ProductDm)));
        Assert.Equal(ShopLicence.DmKey, error.Message);
        // The refusal happens before any request reaches the server.
        Assert.Empty(_asked);
    }

    [Fact]
    public async Task ARevokedAnswerDropsTheKey()
    {
        var shop = NewShop();
        await shop.Activate(Key());
        _server = "revoked";
        // The forced recheck gets the revoked answer, which locks the shop, keeps the server's
        // reason and drops the stored key.
        await shop.Recheck(force: true);
        var state = shop.State();
        Assert.Equal(LicenceMode.ShopLocked, state.Mode);
        Assert.Equal("Switched off (test).", (string?)state.Shop!["reason"]);
        Assert.False((bool)state.Shop["hasKey"]!);
    }
}
