using Windows.ApplicationModel;
using Windows.Services.Store;
using BravoTra.Diagnostics;
using WinRT.Interop;

namespace SpeakerSync.Licensing;

/// <summary>
/// The Microsoft Store licence: whether this copy of SpeakerSync has been bought, and buying
/// it through the Store's own purchase dialog.
/// </summary>
public sealed class StoreLicence
{
    /// <summary>How long the start-up check waits for the Store before starting as the trial.</summary>
    public static readonly TimeSpan StartWait = TimeSpan.FromSeconds(5);

    /// <summary>The app runs with package identity, and so can ask the Store for its licence.</summary>
    public static bool IsPackaged { get; } = HasPackage();

    /// <summary>The package was signed by the Store.</summary>
    public static bool IsFromStore { get; } = SignedByStore();

    private StoreContext? _context;

    /// <summary>Raised on the UI thread when the Store later reports that SpeakerSync is bought.</summary>
    public event Action? Bought;

    /// <summary>The Store says this copy has been bought.</summary>
    public bool IsOwned { get; private set; }

    /// <summary>Asks the Store whether SpeakerSync has been bought, waiting at most
    /// <see cref="StartWait"/>, and then watches for later changes.</summary>
    public void CheckOnStart()
    {
        // A copy not signed by the Store skips both the check and the watch, so IsOwned stays
        // false.
        if (!IsFromStore) return;

        // Run on the thread pool so the wait below can't stall on a continuation that needs this
        // thread. A check that outlasts StartWait keeps running, and its answer is dropped.
        var check = Task.Run(ReadAsync);
        try
        {
            if (check.Wait(StartWait))
                IsOwned = check.Result;
            else
                AppLog.Warn($"The Store took over {StartWait.TotalSeconds:0} s to say whether SpeakerSync is bought; starting as the trial");
        }
        catch (AggregateException error)
        {
            AppLog.Warn("The Store license couldn't be checked; starting as the trial", error.InnerException ?? error);
        }

        // Watch even after a timeout or an error, so a purchase the Store reports later still
        // counts.
        WatchForChanges();
    }

    /// <summary>Buys SpeakerSync through the Store's own buy dialog, then reads the licence
    /// again, retrying for a few seconds when the Store says it was already bought.</summary>
    public async Task<PurchaseOutcome> PurchaseAsync(System.Windows.Window owner)
    {
        if (!IsPackaged) return PurchaseOutcome.NotAvailable;

        try
        {
            var context = Context();
            // A desktop app must tie the StoreContext to a window before the Store can show its
            // purchase dialog.
            InitializeWithWindow.Initialize(context, new System.Windows.Interop.WindowInteropHelper(owner).Handle);

            var product = await context.GetStoreProductForCurrentAppAsync();
            if (product.ExtendedError != null || product.Product == null)
            {
                AppLog.Warn("The Store couldn't find SpeakerSync to sell", product.ExtendedError);
                return PurchaseOutcome.NotAvailable;
            }

            var result = await product.Product.RequestPurchaseAsync();
            AppLog.Info($"Store purchase: {result.Status}");

            // Only a Store-signed copy takes Succeeded at its word. Any other result is confirmed
            // by reading the licence.
            if (result.Status == StorePurchaseStatus.Succeeded && IsFromStore)
            {
                IsOwned = true;
                return PurchaseOutcome.Purchased;
            }

            if (await ReadAsync()) IsOwned = true;
            // AlreadyPurchased can arrive before the licence shows it, so the licence is read
            // again up to five times, one second apart.
            for (var wait = 0; wait < 5 && !IsOwned && result.Status == StorePurchaseStatus.AlreadyPurchased; wait++)
            {
                await Task.Delay(1000);
                if (await ReadAsync()) IsOwned = true;
            }

            if (IsOwned) return PurchaseOutcome.Purchased;

            // Bought, but not yet seen in the licence, reads as pending.
            return result.Status switch
            {
                StorePurchaseStatus.AlreadyPurchased => PurchaseOutcome.Pending,
                StorePurchaseStatus.NotPurchased => PurchaseOutcome.Cancelled,
                _ => PurchaseOutcome.Failed
            };
        }
        catch (Exception error)
        {
            CrashReporter.Handled(error, "The Store purchase failed");
            return PurchaseOutcome.Failed;
        }
    }

    /// <summary>True when the Store says SpeakerSync has been bought. A copy not signed by
    /// the Store never reads as bought.</summary>
    private async Task<bool> ReadAsync()
    {
        if (!IsFromStore) return false;

        var license = await Context().GetAppLicenseAsync();
        // An active trial licence isn't a purchase.
        return license.IsActive && !license.IsTrial;
    }

    /// <summary>
    /// One context for the app, so the window set at purchase and the change handler share it.
    /// </summary>
    private StoreContext Context() => _context ??= StoreContext.GetDefault();

    /// <summary>Watches the Store licence for a purchase that arrives after start-up.</summary>
    private void WatchForChanges()
    {
        // Taken now because the licence event arrives on another thread. Bought is raised only
        // through this dispatcher, so never without a running Application.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        try
        {
            Context().OfflineLicensesChanged += async (_, _) =>
            {
                try
                {
                    // Once bought, later changes are ignored, and IsOwned never goes back to
                    // false.
                    if (IsOwned) return;
                    var bought = await ReadAsync();
                    if (!bought) return;

                    IsOwned = true;
                    AppLog.Info("The Store now says SpeakerSync is bought");
                    dispatcher?.BeginInvoke(() => Bought?.Invoke());
                }
                catch (Exception error)
                {
                    AppLog.Warn("The Store license couldn't be read again", error);
                }
            };
        }
        catch (Exception error)
        {
            AppLog.Warn("Couldn't watch the Store license for changes", error);
        }
    }

    private static bool HasPackage()
    {
        try
        {
            _ = Package.Current.Id;
            return true;
        }
        catch (InvalidOperationException) { return false; }
    }

    private static bool SignedByStore()
    {
        try
        {
            return Package.Current.SignatureKind == PackageSignatureKind.Store;
        }
        catch (InvalidOperationException) { return false; }
    }
}
