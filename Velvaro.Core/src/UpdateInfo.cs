/*
 * Holds one update check's result as immutable, value-compared data.
 */
namespace Velvaro.Core;

/// <summary>
/// Positional record: equality compares all six properties.
/// </summary>
public sealed record UpdateInfo(
    bool Available,
    string Latest,
    string Current,
    string Notes,
    string DownloadUrl,
    string PageUrl);
