namespace LordaRo;

/// <summary>The main window's pages.</summary>
internal enum Page
{
    Account,
    Library,
    Favorites,
    Connection,
    Help,
}
