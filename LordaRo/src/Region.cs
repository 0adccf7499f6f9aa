using LordaRo.AppModel;

namespace LordaRo;

/// <summary>One region of a game in the account service's catalog.</summary>
internal sealed record Region(string Id, string SourceName, string Availability)
{
    /// <summary>The catalog's name, or its localized text where the tables have one.</summary>
    public string Label => CatalogText.Region(Id, SourceName);

    public bool Selectable => new CatalogRegion(Id, Label, Availability).Selectable;

    /// <summary>What the region box shows: the label, marked when the region cannot be chosen.</summary>
    public string Caption => Selectable ? Label : Label + " · " + L10n.T("catalog.region_not_selectable");
}
