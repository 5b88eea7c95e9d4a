namespace FenteVan.Core;

/// <summary>
/// Central product identity constants for FenteVan.
/// Change these here rather than hunting through the codebase.
/// </summary>
public static class ProductInfo
{
    /// <summary>Unique product identifier.</summary>
    public const string Id = "FenteVan";

    /// <summary>Short display name (used in titles, headers, service description).</summary>
    public const string Name = "FenteVan File Copy";

    /// <summary>Short product code.</summary>
    public const string ShortCode = "SFC";

    /// <summary>Windows service display name.</summary>
    public const string ServiceName = "FenteVan File Copy";

    /// <summary>Service executable filename.</summary>
    public const string ServiceExeName = "FenteVan.Service.exe";

    /// <summary>UI executable filename.</summary>
    public const string UiExeName = "FenteVan.UI.exe";

    /// <summary>Version — read from the assembly version (major.minor.build).</summary>
    public static string Version =>
        typeof(ProductInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>Install folder on Windows.</summary>
    public static string InstallFolder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                     "PRIROBEX", "FenteVan");

    /// <summary>Shared data folder (ProgramData).</summary>
    public static string DataFolder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                     "FenteVan");

    /// <summary>Short description shown in the installer and UI.</summary>
    public const string Description = "Scheduled file copy and move between local folders and UNC shares.";
}
