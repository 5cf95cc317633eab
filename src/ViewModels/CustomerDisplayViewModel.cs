/*
 * Drives the customer display through bindable properties. Callers push in branding, feature
 * toggles, promotions and cart totals, and the view model switches visibility flags between the
 * idle, cart, pay and thank-you states. ShowIdle and ShowThanks clear every other state flag.
 * ShowCartFrame leaves the pay flag alone, and PresentPayFace and HidePayFace only toggle the pay
 * layer over whatever is already showing. Promotions rotate on a DispatcherTimer that is created
 * on first need and reused by later SetPromos calls. Two row types carry text already formatted
 * for binding.
 */
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using dalsaNo.Models;

namespace dalsaNo.ViewModels
{
    /// <summary>
    /// The customer-facing second screen: idle (branding, promotions, Facebook QR), the live cart,
    /// the pay face and the thank-you. One instance is shared by CustomerDisplayService and its window.
    /// </summary>
    public sealed partial class CustomerDisplayViewModel : ObservableObject
    {
        private IReadOnlyList<Promotion> _promos = Array.Empty<Promotion>();
        /// <summary>
        /// Position in _promos of the promotion on screen; the timer advances it and ShowPromo
        /// reduces it modulo the count.
        /// </summary>
        private int _promoIndex;
        /// <summary>
        /// Stays null until SetPromos first receives more than one promotion, then is kept and
        /// restarted rather than recreated.
        /// </summary>
        private DispatcherTimer? _promoTimer;

        [ObservableProperty] private IReadOnlyList<CustomerCartRow> _lines = Array.Empty<CustomerCartRow>();
        [ObservableProperty] private string _salonName = string.Empty;
        [ObservableProperty] private string _slogan = string.Empty;
        [ObservableProperty] private string? _logoPath;
        [ObservableProperty] private bool _showPromos;
        [ObservableProperty] private bool _showFacebookQr;
        [ObservableProperty] private bool _showCart;
        [ObservableProperty] private string _promoTitle = string.Empty;
        [ObservableProperty] private string _promoDetail = string.Empty;
        [ObservableProperty] private ImageSource? _facebookQr;
        [ObservableProperty] private string _facebookQrCaption = string.Empty;
        [ObservableProperty] private bool _isIdle = true;
        [ObservableProperty] private bool _isCartVisible;
        [ObservableProperty] private bool _isPayFaceVisible;
        [ObservableProperty] private bool _isThanksVisible;
        [ObservableProperty] private string _payTitle = string.Empty;
        [ObservableProperty] private string _payDetail = string.Empty;
        [ObservableProperty] private ImageSource? _payQr;
        [ObservableProperty] private string _thanksTitle = string.Empty;
        [ObservableProperty] private string _thanksDetail = string.Empty;
        [ObservableProperty] private string _subtotalText = string.Empty;
        [ObservableProperty] private string _discountText = string.Empty;
        [ObservableProperty] private string _taxText = string.Empty;
        [ObservableProperty] private string _totalText = string.Empty;
        [ObservableProperty] private string _promoName = string.Empty;
        [ObservableProperty] private bool _hasDiscount;

        /// <summary>
        /// Computed, so it checks the disk on every read and raises no change notification itself;
        /// ApplyBranding raises it by hand.
        /// </summary>
        public bool HasLogo => !string.IsNullOrWhiteSpace(LogoPath) && File.Exists(LogoPath);
        /// <summary>
        /// Depends on ShowPromos and _promos, neither of which notifies it, so ApplyToggles and
        /// SetPromos raise it explicitly.
        /// </summary>
        public bool HasPromo => ShowPromos && _promos.Count > 0;

        public void ApplyBranding(string? name, string? slogan, string? logoPath)
        {
            // Null names and slogans become empty text; others lose surrounding whitespace.
            SalonName = name?.Trim() ?? string.Empty;
            Slogan = slogan?.Trim() ?? string.Empty;
            LogoPath = logoPath;
            OnPropertyChanged(nameof(HasLogo));
        }

        public void ApplyToggles(bool promos, bool facebookQr, bool cart)
        {
            ShowPromos = promos;
            ShowFacebookQr = facebookQr;
            ShowCart = cart;
            OnPropertyChanged(nameof(HasPromo));
        }

        /// <summary>Active promotions rotate on the idle screen, one every eight seconds.</summary>
        public void SetPromos(IReadOnlyList<Promotion> promos)
        {
            _promos = promos;
            // Resets to the first promotion and shows it at once instead of waiting for a tick; an
            // empty list blanks the title and detail.
            _promoIndex = 0;
            ShowPromo();
            OnPropertyChanged(nameof(HasPromo));
            // One or zero promotions need no rotation, so an existing timer is stopped rather than
            // left ticking.
            if (_promos.Count > 1)
            {
                _promoTimer ??= NewPromoTimer();
                _promoTimer.Start();
            }
            else
            {
                _promoTimer?.Stop();
            }
        }

        public void SetFacebookQr(ImageSource? qr, string caption)
        {
            FacebookQr = qr;
            FacebookQrCaption = caption;
        }

        public void ShowIdle()
        {
            Lines = Array.Empty<CustomerCartRow>();
            IsCartVisible = false;
            IsThanksVisible = false;
            IsPayFaceVisible = false;
            IsIdle = true;
        }

        /// <summary>The live cart; with the cart panel turned off in Settings only the totals show.</summary>
        public void ShowCartFrame(IReadOnlyList<CustomerCartRow> rows, decimal subtotal, decimal discount, decimal tax,
            decimal total, string? promoName)
        {
            // With the cart panel off, rows are dropped but the totals below are still formatted
            // and shown.
            Lines = ShowCart ? rows : Array.Empty<CustomerCartRow>();
            // The "C" format uses the current culture's currency symbol and decimals.
            SubtotalText = subtotal.ToString("C");
            // Only a positive discount is shown, prefixed with a minus sign; zero or negative
            // gives empty text and HasDiscount false.
            DiscountText = discount > 0 ? "-" + discount.ToString("C") : string.Empty;
            HasDiscount = discount > 0;
            TaxText = tax.ToString("C");
            TotalText = total.ToString("C");
            PromoName = promoName ?? string.Empty;
            IsIdle = false;
            IsThanksVisible = false;
            // IsPayFaceVisible is not touched, so an open pay face stays up while the cart keeps
            // updating beneath it.
            IsCartVisible = true;
        }

        public void PresentPayFace(string title, string detail, ImageSource? qr)
        {
            PayTitle = title;
            PayDetail = detail;
            PayQr = qr;
            // Sets only the pay flag; the cart, idle and thanks flags keep their values.
            IsPayFaceVisible = true;
        }

        public void HidePayFace()
        {
            IsPayFaceVisible = false;
            // The QR image is cleared along with the flag.
            PayQr = null;
        }

        public void ShowThanks(string title, string detail)
        {
            ThanksTitle = title;
            ThanksDetail = detail;
            Lines = Array.Empty<CustomerCartRow>();
            IsPayFaceVisible = false;
            IsCartVisible = false;
            IsIdle = false;
            IsThanksVisible = true;
        }

        /// <summary>
        /// Stops only the promotion timer; a later SetPromos with two or more promotions starts it
        /// again.
        /// </summary>
        public void StopTimers() => _promoTimer?.Stop();

        private DispatcherTimer NewPromoTimer()
        {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
            timer.Tick += (_, _) =>
            {
                // Guards the modulo below against division by zero if the list is empty when a
                // tick arrives.
                if (_promos.Count == 0) return;
                // Wraps around the list; with three promotions and index 2, the next tick shows
                // index 0.
                _promoIndex = (_promoIndex + 1) % _promos.Count;
                ShowPromo();
            };
            return timer;
        }

        private void ShowPromo()
        {
            // The modulo keeps the index in range even if it was set against a longer list.
            var promo = _promos.Count == 0 ? null : _promos[_promoIndex % _promos.Count];
            PromoTitle = promo?.Name ?? string.Empty;
            PromoDetail = promo?.Description ?? string.Empty;
        }
    }

    /// <summary>
    /// One cart line for display; Qty and Amount are preformatted text, while Quantity keeps the
    /// numeric value.
    /// </summary>
    public sealed class CustomerCartRow
    {
        public string Name { get; init; } = string.Empty;
        public string Detail { get; init; } = string.Empty;
        public string Qty { get; init; } = string.Empty;
        public string Amount { get; init; } = string.Empty;
        public string? ImagePath { get; init; }
        public decimal Quantity { get; init; }
        public bool IsJustAdded { get; init; }
        /// <summary>
        /// Checks only that a path is present, not that the file exists, unlike HasLogo.
        /// </summary>
        public bool HasImage => !string.IsNullOrWhiteSpace(ImagePath);
    }

    /// <summary>
    /// Preformatted name, quantity and spend text for binding.
    /// </summary>
    public sealed class CustomerFavoriteRow
    {
        public string Name { get; init; } = string.Empty;
        public string QtyText { get; init; } = string.Empty;
        public string SpentText { get; init; } = string.Empty;
    }
}
