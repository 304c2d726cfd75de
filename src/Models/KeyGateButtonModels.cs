/*
 * Immutable records for buttons and links; buttons default to enabled, no icon, no spinner.
 */
namespace DralaFen.App.Models;

public sealed record KeyGateButton(
    string Text,
    bool IsPrimary,
    bool IsEnabled = true,
    string? IconKey = null,
    bool ShowSpinner = false
);

public sealed record KeyGateLink(string Text, string Url);
