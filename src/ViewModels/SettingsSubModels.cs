/*
 * Immutable pairs of a stored value and a display text for settings choices.
 */
namespace dalsaNo.ViewModels;

public sealed record LanguageChoice(string Code, string Name);
public sealed record PrinterChoice(string Name, string Label);
public sealed record CurrencyChoice(string Code, string Name);
public sealed record WeekStartChoice(string Value, string Name);
