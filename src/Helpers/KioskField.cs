using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace dalsaNo.Helpers;

/// <summary>
/// What the touch pads show for a field: its prompt, and its text masked while the field is a
/// secret that is not revealed (KioskField.Secret / KioskField.Reveal set in markup).
/// </summary>
public static class KioskField
{
    public static readonly DependencyProperty PromptProperty = DependencyProperty.RegisterAttached(
        "Prompt", typeof(string), typeof(KioskField), new PropertyMetadata(null));

    public static readonly DependencyProperty SecretProperty = DependencyProperty.RegisterAttached(
        "Secret", typeof(bool), typeof(KioskField), new PropertyMetadata(false));

    public static readonly DependencyProperty RevealProperty = DependencyProperty.RegisterAttached(
        "Reveal", typeof(bool), typeof(KioskField), new PropertyMetadata(false));

    public static string? GetPrompt(DependencyObject d) => (string?)d.GetValue(PromptProperty);
    public static void SetPrompt(DependencyObject d, string? value) => d.SetValue(PromptProperty, value);
    public static bool GetSecret(DependencyObject d) => (bool)d.GetValue(SecretProperty);
    public static void SetSecret(DependencyObject d, bool value) => d.SetValue(SecretProperty, value);
    public static bool GetReveal(DependencyObject d) => (bool)d.GetValue(RevealProperty);
    public static void SetReveal(DependencyObject d, bool value) => d.SetValue(RevealProperty, value);

    /// <summary>The field's Prompt, else its automation name, else its tooltip text; empty when none.</summary>
    public static string ResolvePrompt(TextBox box)
    {
        var prompt = GetPrompt(box);
        if (string.IsNullOrWhiteSpace(prompt)) prompt = AutomationProperties.GetName(box);
        if (string.IsNullOrWhiteSpace(prompt)) prompt = box.ToolTip as string;
        return prompt?.Trim() ?? string.Empty;
    }

    public static string MaskedPreview(TextBox box) =>
        GetSecret(box) && !GetReveal(box) ? new string('•', box.Text.Length) : box.Text;
}
