using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using LordaRo.AppModel;
using LordaRo.Control;

namespace LordaRo;

/// <summary>Display adapter for an exit region, showing the catalog label.</summary>
public sealed class ExitRegionItem(ExitRegion region)
{
    public string Id { get; } = region.Id;
    public string Caption { get; } = CatalogText.Route(region.Id, region.Name);
    /// <summary>
    /// The caption doubles as ToString so list controls without a template still show the catalog
    /// label.
    /// </summary>
    public override string ToString() => Caption;
}
/// <summary>Display adapter for an exit node, marking unavailable ones.</summary>
public sealed class NodeItem(ControlNode node)
{
    public string Id { get; } = node.Id;
    /// <summary>
    /// Unavailable nodes keep their catalog caption and only gain a localized suffix; available
    /// ones append an empty string.
    /// </summary>
    public string Caption { get; } = CatalogText.Route(node.Id, node.Name) + (node.Available ? "" : L10n.T("s0064"));
    public override string ToString() => Caption;
}
