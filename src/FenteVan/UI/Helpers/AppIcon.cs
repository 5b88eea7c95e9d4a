namespace FenteVan.UI.Helpers;

/// <summary>
/// The window icon shared by every form. A blank placeholder until the product's icon art is
/// added.
/// </summary>
public static class AppIcon
{
    private static Icon? _icon;

    public static Icon Get()
    {
        if (_icon == null)
        {
            using var blank = new Bitmap(32, 32);
            _icon = Icon.FromHandle(blank.GetHicon());
        }
        return _icon;
    }
}
