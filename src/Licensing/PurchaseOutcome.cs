namespace SpeakerSync.Licensing;

/// <summary>
/// What a purchase came back as.
/// </summary>
public enum PurchaseOutcome
{
    /// <summary>
    /// Purchased is the zero member, so a default value reads as purchased.
    /// </summary>
    Purchased,
    Cancelled,
    Pending,
    Failed,
    NotAvailable
}
