using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using WinRT.Interop;
using Windows.Services.Store;

namespace VelocityPDF;

/// <summary>
/// The inputs the licence decision is made from, kept separate from the Store query so the same
/// decision function serves the shipping build and the test hooks.
/// </summary>
public sealed record LicenceFacts(bool IsActive, bool IsTrial, TimeSpan TrialTimeRemaining);

/// <summary>The full picture handed to the UI and to tests.</summary>
public sealed record LicenceState(LicenceMode Mode, int DaysLeft, bool CanSave)
{
    /// <summary>
    /// Both placeholder states allow saving, so nothing is blocked before a licence is known.
    /// </summary>
    public static readonly LicenceState Unpackaged = new(LicenceMode.Unpackaged, 0, true);
    public static readonly LicenceState Checking = new(LicenceMode.Checking, 0, true);

    /// <summary>
    /// The state as a JSON message. When a Shop grant is present, the <c>shop</c> flag and the
    /// grant's own fields are added on top.
    /// </summary>
    public JsonObject ToJson(string type = "storeLicence")
    {
        // Shop fields are written after the Store fields, so a Shop key such as "mode" or
        // "canSave" overrides them. Each value is cloned because a JSON node can have only one
        // parent.
        var j = StoreJson(type);
        if (Shop != null)
        {
            j["shop"] = true;
            foreach (var kv in Shop) j[kv.Key] = kv.Value?.DeepClone();
        }
        return j;
    }

    /// <summary>
    /// Shop modes share the plain trial wording. LicenceMode.Unknown and any unlisted mode give
    /// "unknown".
    /// </summary>
    private JsonObject StoreJson(string type) => new()
    {
        ["type"] = type,
        ["packaged"] = Mode != LicenceMode.Unpackaged && Shop == null,
        ["mode"] = Mode switch
        {
            LicenceMode.Unpackaged => "unpackaged",
            LicenceMode.Checking => "checking",
            LicenceMode.Full => "full",
            LicenceMode.Trial => "trial",
            LicenceMode.ShopTrial => "trial",
            LicenceMode.TrialEnded => "trialEnded",
            LicenceMode.ShopTrialEnded => "trialEnded",
            LicenceMode.ShopLicensed => "licensed",
            LicenceMode.ShopLocked => "locked",
            _ => "unknown",
        },
        ["daysLeft"] = DaysLeft,
        ["canSave"] = CanSave,
    };

    /// <summary>The fields of a Shop grant; null when there is none.</summary>
    public JsonObject? Shop { get; init; }

    /// <summary>True when a Shop grant is present.</summary>
    public bool IsShop => Shop != null;
}

/// <summary>VelocityPDF's Microsoft Store licence.</summary>
public static class StoreLicence
{
    // Returned when the process has no package identity.
    private const int APPMODEL_ERROR_NO_PACKAGE = 15700;

    /// <summary>
    /// Called with a zero length and no buffer only to read the result code. The name itself is
    /// never fetched.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, char[]? packageFullName);

    /// <summary>True when this build runs with package identity (an MSIX install).</summary>
    public static bool IsPackaged()
    {
        try
        {
            int length = 0;
            // Any code other than no-package counts as packaged. A call that cannot be made at all
            // counts as not packaged.
            return GetCurrentPackageFullName(ref length, null) != APPMODEL_ERROR_NO_PACKAGE;
        }
        catch { return false; }
    }

    /// <summary>
    /// The whole licence decision, as a pure function: facts in, state out, no window and no
    /// Store.
    /// </summary>
    public static LicenceState Decide(LicenceFacts? facts)
    {
        // An unreadable licence still allows saving. Only an inactive licence, trial or not, ends
        // in TrialEnded with saving blocked.
        if (facts is null)
            return new(LicenceMode.Unknown, 0, true);
        if (facts.IsActive && !facts.IsTrial)
            return new(LicenceMode.Full, 0, true);
        if (facts.IsActive && facts.IsTrial)
        {
            // Round up: a trial with six hours left is "1 day left", not "0".
            int days = facts.TrialTimeRemaining <= TimeSpan.Zero
                ? 0 : (int)Math.Min(3650, Math.Ceiling(facts.TrialTimeRemaining.TotalDays));
            return new(LicenceMode.Trial, days, true);
        }
        return new(LicenceMode.TrialEnded, 0, false);
    }

    /// <summary>The Store's view of this licence; an unknown state when it cannot be read.</summary>
    public static async Task<LicenceState> LoadAsync(nint hwnd)
    {
        try
        {
            // A missing licence or any exception becomes Decide(null), so a Store failure never
            // blocks saving.
            var license = await Context(hwnd).GetAppLicenseAsync();
            return Decide(license == null
                ? null
                : new LicenceFacts(license.IsActive, license.IsTrial, license.TrialTimeRemaining));
        }
        catch { return Decide(null); }
    }

    /// <summary>
    /// There is one context per process. The window handle from the first call is the one it is
    /// tied to, and later handles are ignored.
    /// </summary>
    private static StoreContext? _ctx;

    private static StoreContext Context(nint hwnd)
    {
        if (_ctx is not null) return _ctx;
        var ctx = StoreContext.GetDefault();
        // A desktop app must tie the context to a window for Store dialogs to show. A zero handle
        // skips this, and the cached context then stays without one.
        if (hwnd != nint.Zero) InitializeWithWindow.Initialize(ctx, hwnd);
        return _ctx = ctx;
    }

    /// <summary>
    /// Shows the Store's purchase dialog for this app. Returns null on success - the caller
    /// refreshes the state - an empty string when the purchase was not made, or the failure text.
    /// </summary>
    public static async Task<string?> BuyAsync(nint hwnd)
    {
        try
        {
            var ctx = Context(hwnd);
            var product = await ctx.GetStoreProductForCurrentAppAsync();
            if (product?.Product == null)
                return "The Microsoft Store could not be reached. Check your internet connection and try again.";
            // Buys the app itself, using the Store ID of the current app's product.
            var result = await ctx.RequestPurchaseAsync(product.Product.StoreId);
            return result.Status switch
            {
                StorePurchaseStatus.Succeeded or StorePurchaseStatus.AlreadyPurchased => null,
                StorePurchaseStatus.NotPurchased => "",
                StorePurchaseStatus.NetworkError
                    => "The Microsoft Store could not be reached. Check your internet connection and try again.",
                _ => "The Microsoft Store could not finish the purchase. Please try again later.",
            };
        }
        catch
        {
            return "The Microsoft Store could not be opened. Please try again later.";
        }
    }

    /// <summary>Calls <paramref name="changed"/> whenever the Store's view of the licence changes.</summary>
    public static void OnChanged(nint hwnd, Action changed)
    {
        // Each call adds another handler, so calling twice runs changed twice per change. A
        // failure to subscribe is ignored.
        try { Context(hwnd).OfflineLicensesChanged += (_, _) => changed(); }
        catch { }
    }

    /// <summary>
    /// The test hook: runs the licence decision over the given cases and returns the results.
    /// </summary>
    public static JsonObject TestCommand(JsonObject m)
    {
        var reply = new JsonObject
        {
            ["type"] = "teststore",
            ["packaged"] = IsPackaged(),
        };
        if (m["cases"] is JsonArray cases)
        {
            var decisions = new JsonArray();
            foreach (JsonNode? node in cases)
            {
                var c = node as JsonObject;
                // A non-object case, or one with a non-null "none" key, decides from null facts,
                // while a JSON null "none" counts as absent. Missing fields default to false and
                // zero hours, so {"active":true,"trial":true,"hoursLeft":30} decides a trial with
                // 2 days left.
                LicenceFacts? facts = c != null && c["none"] == null
                    ? new LicenceFacts(
                        (bool?)c["active"] ?? false,
                        (bool?)c["trial"] ?? false,
                        TimeSpan.FromHours((double?)c["hoursLeft"] ?? 0))
                    : null;
                decisions.Add(Decide(facts).ToJson("decision"));
            }
            reply["decisions"] = decisions;
        }
        return reply;
    }
}
