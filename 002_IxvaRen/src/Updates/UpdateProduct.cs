namespace IxvaRen.Updates;

/// <summary>
/// The constants that name one product for the updater.
/// </summary>
/// <param name="Name">What the confirmation window calls the product.</param>
/// <param name="FileName">The installed executable's file name.</param>
/// <param name="Website">The product's website.</param>
public sealed record UpdateProduct(string Name, string FileName, string Website)
{
    /// <summary>
    /// Identifies the product's release-notes page.
    /// </summary>
    public string? ReleaseNotesId { get; init; }

    /// <summary>
    /// Whether the product ships a DMG installer on Mac.
    /// </summary>
    public bool HasDmg { get; init; }

    /// <summary>
    /// The line the About pane shows under the product name.
    /// </summary>
    public string Tagline { get; init; } = "";

    /// <summary>
    /// The publisher the About panel credits.
    /// </summary>
    public string Company { get; init; } = "Example Publisher";

    /// <summary>
    /// The Microsoft Store listing's product ID for the MSIX build.
    /// </summary>
    public string? StoreProductId { get; init; }

    /// <summary>
    /// The Mac App Store's numeric app ID.
    /// </summary>
    public string? MacAppStoreId { get; init; }
}
