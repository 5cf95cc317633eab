/*
 * Declares the observable state of the selling screen. It holds the category, department and
 * subcategory lists and the item picked from each, plus the cart and its selected line. It also
 * holds search, barcode, promotion and discount inputs, the tax rate, payment and last-ticket
 * details, panel and busy flags, and a receipt start date. Each field carries
 * [ObservableProperty], so the MVVM Toolkit source generator emits a public property named from
 * the field without its underscore and with its first letter capitalized, and that property raises
 * change notifications when its value changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using brameTia.Common.Domain.Entities;
using dalsaNo.Data;
using dalsaNo.Models;
using dalsaNo.Services;
using dalsaNo.ViewModels.Base;
using Microsoft.Data.Sqlite;
using System.Collections.ObjectModel;
using System.IO.Compression;
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows.Media.Imaging;
using static dalsaNo.Services.SellPromotionService;
using System.Windows;
using dalsaNo.Models.Receipts;
using dalsaNo.Views.Dialogs;
using ZXing;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using dalsaNo.Services.M3;
using Microsoft.Win32;
using ZXing.Windows.Compatibility;

namespace dalsaNo.ViewModels
{
    public partial class SellViewModel : ViewModelBase
    {
        // =====================================================
        // CATEGORIES
        // =====================================================

        [ObservableProperty]
        private ObservableCollection<ProductCategory> _categoriesList;

        /// <summary>
        /// None of the collection fields has an initializer, so each starts as null until a
        /// collection is assigned.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ProductCategory> _departmentList;

        [ObservableProperty]
        private ObservableCollection<ProductCategory> _subcategoryList;


        // =====================================================
        // CART (TẤT CẢ CART LINES)
        // =====================================================

        [ObservableProperty]
        private ObservableCollection<CartLine> _cart;


        // =====================================================
        // SELECTED VALUES
        // =====================================================

        [ObservableProperty]
        private ProductCategory? _selectedCategory;

        /// <summary>
        /// The selections are nullable, so having no department chosen is a valid state for the
        /// generated property.
        /// </summary>
        [ObservableProperty]
        private ProductCategory? _selectedDepartment;

        [ObservableProperty]
        private ProductCategory? _selectedSubcategory;

        /// <summary>
        /// Null when no cart line is selected.
        /// </summary>
        [ObservableProperty]
        private CartLine? _selectedLine;


        // =====================================================
        // SEARCH
        // =====================================================

        [ObservableProperty]
        private string _searchText;

        [ObservableProperty]
        private string _cartSearchText;

        [ObservableProperty]
        private string _barcodeText;

        /// <summary>
        /// The string fields have no initializer, so each starts as null rather than empty despite
        /// its non-nullable type.
        /// </summary>
        [ObservableProperty]
        private string _promoCode;

        [ObservableProperty]
        private string _appliedPromoName;

        /// <summary>
        /// Decimal fields start at zero until set.
        /// </summary>
        [ObservableProperty]
        private decimal _ticketDiscount;

        [ObservableProperty]
        private bool _isDiscountPanelOpen;

        /// <summary>
        /// Starts at SellDiscountMode.None, so a new view model begins with no discount mode
        /// chosen.
        /// </summary>
        [ObservableProperty]
        private SellDiscountMode _discountMode = SellDiscountMode.None;

        [ObservableProperty]
        private string _discountValueText;

        [ObservableProperty]
        private decimal _taxRate;


        // =====================================================
        // PAYMENT
        // =====================================================

        [ObservableProperty]
        private PaymentMethod _payMethod = PaymentMethod.Cash;

        /// <summary>
        /// PayMethod above starts at PaymentMethod.Cash. The tendered amount is held as a decimal
        /// here and as a string in TenderedText, and these declarations do not link the two.
        /// </summary>
        [ObservableProperty]
        private decimal _tendered;

        [ObservableProperty]
        private string _tenderedText;

        [ObservableProperty]
        private string _lastReceipt;

        /// <summary>
        /// Starts at 0 until an order id is assigned, and HasLastTicket is a separate flag that is
        /// not derived from it here.
        /// </summary>
        [ObservableProperty]
        private int _lastPaidOrderId;

        [ObservableProperty]
        private bool _hasLastTicket;


        // =====================================================
        // PANELS
        // =====================================================

        [ObservableProperty]
        private bool _isReturnPanelOpen;

        [ObservableProperty]
        private bool _isReprintLookup;

        [ObservableProperty]
        private bool _isPayPanelOpen;

        [ObservableProperty]
        private bool _isCardBusy;

        [ObservableProperty]
        private string _cardStatus;

        [ObservableProperty]
        private string _payHandle;

        /// <summary>
        /// Null until a QR image is assigned.
        /// </summary>
        [ObservableProperty]
        private BitmapSource? _payQr;

        [ObservableProperty]
        private bool _isScanningReceipt;

        /// <summary>
        /// ReceiptFrom below starts at DateTime's default value, DateTime.MinValue, until it is
        /// set.
        /// </summary>
        [ObservableProperty]
        private string _returnLookupText;


        // =====================================================
        // STATS
        // =====================================================

        [ObservableProperty]
        private DateTime _receiptFrom;
    }
}
