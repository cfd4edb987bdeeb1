/*
 * Checks how StoreLicence.Decide turns the store's licence facts into a mode, days left and save
 * permission. Also checks how LicenceState.ToJson reports a store state, or a shop grant in its
 * place.
 */
using System.Text.Json.Nodes;

namespace VelocityPDF.Tests;

public class StoreLicenceTests
{
    [Fact]
    public void DecideFollowsTheStoreLicence()
    {
        Assert.Equal(new LicenceState(LicenceMode.Unknown, 0, true), StoreLicence.Decide(null));
        Assert.Equal(new LicenceState(LicenceMode.Full, 0, true),
            StoreLicence.Decide(new LicenceFacts(true, false, TimeSpan.Zero)));
        // Six hours left is a day left, not none.
        Assert.Equal(new LicenceState(LicenceMode.Trial, 1, true),
            StoreLicence.Decide(new LicenceFacts(true, true, TimeSpan.FromHours(6))));
        // With the first flag false, the remaining trial time does not matter: the trial has ended
        // and saving is blocked.
        Assert.Equal(new LicenceState(LicenceMode.TrialEnded, 0, false),
            StoreLicence.Decide(new LicenceFacts(false, true, TimeSpan.FromDays(3))));
    }

    [Fact]
    public void ToJsonPutsAShopGrantOverTheStoreFields()
    {
        // Thirty hours left rounds up to two days.
        var store = StoreLicence.Decide(new LicenceFacts(true, true, TimeSpan.FromHours(30))).ToJson();
        Assert.Equal(("storeLicence", "trial", 2, true, true), ((string?)store["type"], (string?)store["mode"],
            (int)store["daysLeft"]!, (bool)store["canSave"]!, (bool)store["packaged"]!));
        Assert.Null(store["shop"]);

        var shop = new LicenceState(LicenceMode.ShopLocked, 0, false)
            { Shop = new JsonObject { ["reason"] = "why", ["mode"] = "locked-by-shop" } }.ToJson("storeLimit");
        Assert.Equal(("storeLimit", "locked-by-shop", false, true, "why"), ((string?)shop["type"],
            (string?)shop["mode"], (bool)shop["packaged"]!, (bool)shop["shop"]!, (string?)shop["reason"]));
    }
}
