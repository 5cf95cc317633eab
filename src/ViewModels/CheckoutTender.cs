/*
 * Describes one tender of a checkout: a payment method, an amount, an optional gift card code and
 * note, and a display label built from them.
 */
using System.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Services;
using dalsaNo.Services.Ui;
using Microsoft.Extensions.DependencyInjection;

namespace dalsaNo.ViewModels;

public sealed class CheckoutTender
{
    public PaymentMethod Method { get; init; }
    public decimal Amount { get; init; }
    public string? GiftCardCode { get; init; }
    public string? Note { get; init; }

    /// <summary>
    /// The gift card code appears in the label only when it has non-whitespace text. The amount is
    /// formatted as currency in the current culture.
    /// </summary>
    public string Label => string.IsNullOrWhiteSpace(GiftCardCode)
        ? $"{CheckoutPayments.Name(Method)}  {Amount:C}"
        : $"{CheckoutPayments.Name(Method)} {GiftCardCode}  {Amount:C}";
}
