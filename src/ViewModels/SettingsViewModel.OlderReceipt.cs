using System;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Models;
using dalsaNo.Services;
using dalsaNo.ViewModels.Base;

namespace dalsaNo.ViewModels
{
    // ViewModel for the Settings page. Exposes receipt printer options as well as other
    // configurable settings such as the default currency and week start day.
    public partial class SettingsViewModel : ViewModelBase, IDeskRefresh
    {
        // Backing stores for receipt printer options
        [ObservableProperty] private PrinterChoice selectedInvoicePrinter;
        /// <summary>
        /// Stored as plain strings, so a value outside the listed choices is not rejected here; the
        /// view or printing code must match these exact lowercase texts.
        /// </summary>
        [ObservableProperty] private string receiptType = "receipt"; // receipt | invoice | none
        [ObservableProperty] private string receiptPaper = "80mm";   // 58mm | 80mm
        [ObservableProperty] private string receiptFontSize = "medium"; // small | medium | large
        /// <summary>
        /// No lower bound is enforced here, so zero or a negative count is accepted.
        /// </summary>
        [ObservableProperty] private int receiptCopies = 1;
        [ObservableProperty] private bool printStoreCopy = false; // In thêm 1 bản lưu (dành cho A5)
        [ObservableProperty] private bool showSkuOnReceipt = true;
        [ObservableProperty] private bool groupSimilarOnReceipt = false;
        [ObservableProperty] private string receiptSlogan = "full|buy|one|one|three";
        // Logo
        [ObservableProperty] private string receiptLogoPath = "Resources/logo_2.png";
        /// <summary>
        /// Stays null until the image is loaded from ReceiptLogoPath; the path alone does not fill
        /// it.
        /// </summary>
        [ObservableProperty] private ImageSource? receiptLogo;
        [ObservableProperty] private bool showDateTimeOnReceipt = true;
        [ObservableProperty] private bool showCashierOnReceipt = false;

        // Preview properties
        [ObservableProperty] private double previewWidth = 74.0;
        /// <summary>
        /// Fixed sample text shown only in the receipt preview, not the current time.
        /// </summary>
        [ObservableProperty] private string previewWhen = "13:06:17 - 08/09/2025";
        [ObservableProperty] private string previewCashier = "cashier";
        [ObservableProperty] private string previewItemName = "First product on your receipt";
        [ObservableProperty] private string previewSubtotal = "buzz";
        [ObservableProperty] private string previewTaxLabel = "Thuế";
        [ObservableProperty] private string previewTax = "21";
        [ObservableProperty] private string previewTotal = "59";

        // General application settings
        [ObservableProperty] private string currency = "VND";
        /// <summary>
        /// Kept beside the string Currency; setting one does not update the other, so both must be
        /// set together to stay in step.
        /// </summary>
        [ObservableProperty] private CurrencyChoice selectedCurrency;
        [ObservableProperty] private string weekStartsOn = "MON";
        /// <summary>
        /// Same pairing as the currency: WeekStartsOn holds the code and this holds the chosen
        /// item, and nothing here keeps them in sync.
        /// </summary>
        [ObservableProperty] private WeekStartChoice selectedWeekStart;

        // Tabs: general | system | report
        [ObservableProperty] private string settingsTab = "general";

        // Holidays management fields
        [ObservableProperty] private string holidayDateText = DateTime.Today.ToString("dd/MM/yyyy");
        [ObservableProperty] private string holidayNameText = "";

        // Scheduled shutdown (disabled by default)
        [ObservableProperty] private bool scheduledShutdownEnabled = false;
        /// <summary>
        /// Text in HH:mm 24-hour form, not a TimeSpan, so it is not parsed or checked in this
        /// class.
        /// </summary>
        [ObservableProperty] private string shutdownTime = "22:00"; // HH:mm 24h
        [ObservableProperty] private string powerOffMode = "shutdown";
        [ObservableProperty] private int shutdownWarningMinutes = 3;
        [ObservableProperty] private int shutdownPostponeMinutes = 5;

        [ObservableProperty] private bool scheduledWakeEnabled = false;
    }
}
