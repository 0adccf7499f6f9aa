using Microsoft.UI.Xaml.Markup;
using LordaRo.AppModel;

namespace LordaRo
{
    /// <summary>XAML markup extension returning the localized text for a key.</summary>
    [MarkupExtensionReturnType(ReturnType = typeof(string))]
    public sealed class LocExtension : MarkupExtension
    {
        public string Key { get; set; } = "";

        /// <summary>
        /// Resolved once, when XAML loads. The text does not follow a later language change.
        /// </summary>
        protected override object ProvideValue() => L10n.T(Key);
    }
}
