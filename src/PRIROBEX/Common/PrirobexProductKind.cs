/*
 * Defines the fixed lowercase strings that name each product kind.
 */
namespace PRIROBEX.Common;

/// <summary>Canonical product kinds.</summary>
public static class PrirobexProductKind
{
    public const string Service = "service";
    /// <summary>
    /// Multi-word kinds join their words with a hyphen.
    /// </summary>
    public const string DesktopApp = "desktop-app";
    public const string Tool = "tool";
}
