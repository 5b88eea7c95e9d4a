using System.Globalization;

namespace FenteVan.Core.Data;

/// <summary>
/// The one text form of a UTC time in the database: round-trip ISO 8601 ending in Z, which sorts
/// and compares as text in time order.
/// </summary>
public static class UtcText
{
    public static string Store(DateTime value) =>
        value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    public static DateTime? Parse(string? text) =>
        string.IsNullOrEmpty(text)
            ? null
            : DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime();
}
