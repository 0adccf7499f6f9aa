using LordaRo.AppModel;

namespace LordaRo;

/// <summary>
/// One entry of the account service's game catalog: a title, or a series of titles.
/// </summary>
internal sealed record Game(
    string Id,
    string SourceDisplayName,
    string ItemKind,
    string SupportStatus,
    bool AccelerationEnabled,
    IReadOnlyList<Region> Regions)
{
    public string DisplayName => CatalogText.Game(Id, SourceDisplayName);

    public bool Available => ToCatalogGame().Available;

    public string KindLabel => ItemKind == "series" ? L10n.T("catalog.kind_series") : L10n.T("catalog.kind_title");

    public string SupportLabel => ToCatalogGame().SupportCaption;

    /// <summary>The app model's view of this game, whose rules decide availability.</summary>
    public CatalogGame ToCatalogGame() => new(
        Id, DisplayName, ItemKind == "title", SupportStatus, AccelerationEnabled,
        Regions.Select(region => new CatalogRegion(region.Id, region.Label, region.Availability)).ToList());
}
