/*
 * Holds the settings screen's bound fields and the change hooks the MVVM source generator calls
 * after each property changes. Most hooks do one of two things. Some copy a picked choice object
 * (printer, language, currency, week start, label printer) into the stored name, code or value it
 * stands for. Others raise notifications for dependent display properties and redraw the receipt
 * or label preview. The copy-through hooks skip their work while _loading is set, so filling
 * pickers during a load leaves the loaded values and status message alone. Switching SettingsTab
 * starts the refreshes that tab needs.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using dalsaNo.Models;
using dalsaNo.Services.DataTransfer;
using dalsaNo.ViewModels.Base;

namespace dalsaNo.ViewModels;

/// <summary>
/// Members moved here from the pieces that stay out of the build (.OlderReceipt, .OlderLabels, .OlderStorefront, .OlderSync, .OtherProgram): each is
/// declared only there, so this piece holds the one copy that builds.
/// </summary>
public partial class SettingsViewModel : ViewModelBase, IDeskRefresh
{
    // From .OlderReceipt.
    [ObservableProperty] private PrinterChoice? selectedInvoicePrinter;
    [ObservableProperty] private bool printStoreCopy = false; // In thêm 1 bản lưu (dành cho A5)
    [ObservableProperty] private bool showSkuOnReceipt = true;
    [ObservableProperty] private ImageSource? receiptLogo;
    [ObservableProperty] private CurrencyChoice? selectedCurrency;
    [ObservableProperty] private WeekStartChoice? selectedWeekStart;
    [ObservableProperty] private bool scheduledShutdownEnabled = false;
    [ObservableProperty] private bool scheduledWakeEnabled = false;

    // From .OlderLabels.
    /// <summary>
    /// Null means there is no preview image, so anything bound to this must handle null.
    /// </summary>
    [ObservableProperty]
    private ImageSource? _labelPreview;

    [ObservableProperty]
    private ImageSource? _receiptCodePreview;

    [ObservableProperty]
    private bool _importReplace;

    // From .OlderStorefront.
    [ObservableProperty]
    private bool _storefrontEnabled;

    [ObservableProperty]
    private bool _storefrontOfferShip;

    [ObservableProperty]
    private bool _storefrontOfferDelivery;

    // From .OlderSync.
    // Customer-facing display toggle. When ON, Desk register pushes cart state to
    // CustomerDisplayWindow (fullscreen secondary monitor) via CustomerDisplayService.
    [ObservableProperty]
    private bool _customerDisplayEnabled;

    /// <summary>
    /// Generated ShowMakeMain is a plain flag; UpdateMakeMainVisibility derives it from the
    /// station role.
    /// </summary>
    [ObservableProperty]
    private bool _showMakeMain;

    // True when at least one other station has been seen by the master.
    [ObservableProperty]
    private bool _hasStationPeers;

    [ObservableProperty]
    private bool _cloudPayrollSyncEnabled;

    // ── Auto-close shift (OFF by default — increases system risk) ──────
    [ObservableProperty]
    private bool _autoShiftCloseEnabled;

    // Typed wrapper autobound to the printer combobox. Drives LabelPrinterName
    // through OnSelectedLabelPrinterChanged.
    [ObservableProperty]
    private PrinterChoice? _selectedLabelPrinter;

    // From .OtherProgram.
    [ObservableProperty] private decimal taxRate;
    [ObservableProperty] private LanguageChoice? selectedLanguage;
    [ObservableProperty] private PrinterChoice? selectedPrinter;
    [ObservableProperty] private CategoryBannerRow? selectedCategoryBanner;
    [ObservableProperty] private bool hasCategoryBannerSelection;
    [ObservableProperty] private string? selectedRemoteDatabase;
    [ObservableProperty] private PosRemoteTableInfo? selectedRemoteProductTable;
    [ObservableProperty] private PosRemoteTableInfo? selectedRemoteCustomerTable;

    /// <summary>
    /// These receipt text fields redraw the receipt preview on every change, even while loading,
    /// because they have no _loading check.
    /// </summary>
    partial void OnStoreNameChanged(string value) => RefreshReceiptPreview();
    partial void OnPhoneChanged(string value) => RefreshReceiptPreview();
    partial void OnAddressChanged(string value) => RefreshReceiptPreview();
    partial void OnTaxRateChanged(decimal value) => RefreshReceiptPreview();
    partial void OnReceiptFooterChanged(string value) => RefreshReceiptPreview();

    /// <summary>
    /// Turning the policy on outside a load with blank text fills in a default return policy. That
    /// assignment fires OnReceiptPolicyTextChanged, which also notifies and redraws, so the preview
    /// is refreshed twice in that case.
    /// </summary>
    partial void OnReceiptPolicyEnabledChanged(bool value)
    {
        // During a load no default text is inserted, so a saved blank policy stays blank even when
        // the switch is on.
        if (!_loading && value && string.IsNullOrWhiteSpace(ReceiptPolicyText))
        {
            ReceiptPolicyText =
                "RETURNS & EXCHANGES\n" +
                "Bring this receipt within 14 days.\n" +
                "Unused items in original packaging may be returned for store credit or exchanged. Pay any price difference on exchange.\n" +
                "Open cosmetics, used tools, and clearance items are final sale.\n" +
                "No cash refund without this receipt. Manager approval required for exceptions.";
        }
        // HasReceiptPolicyPreview depends on both the switch and the text, so it is re-announced
        // from both hooks.
        OnPropertyChanged(nameof(HasReceiptPolicyPreview));
        RefreshReceiptPreview();
    }

    partial void OnReceiptPolicyTextChanged(string value)
    {
        OnPropertyChanged(nameof(HasReceiptPolicyPreview));
        RefreshReceiptPreview();
    }

    /// <summary>
    /// Copies only the code into Language; a null selection leaves the current language unchanged.
    /// </summary>
    partial void OnSelectedLanguageChanged(LanguageChoice? value)
    {
        if (!_loading && value is not null)
            Language = value.Code;
    }

    /// <summary>
    /// Keeps ReceiptType consistent with the chosen receipt printer.
    /// </summary>
    partial void OnSelectedPrinterChanged(PrinterChoice? value)
    {
        // Nulls are ignored, so clearing the combobox does not wipe the saved printer name.
        if (_loading || value is null) return;
        ReceiptPrinterName = value.Name;
        // The entry with a blank name means screen only, so receipts are switched to "NONE". For
        // example, with ReceiptType "NONE", picking printer "Front" stores "Front" and moves the
        // type to "AUTO". Any other existing type is kept when a real printer is picked.
        if (string.IsNullOrWhiteSpace(value.Name))
        {
            ReceiptType = "NONE";
            StatusMessage = "Screen only — sales will not print a paper receipt.";
        }
        else if (ReceiptType == "NONE")
        {
            ReceiptType = "AUTO";
            StatusMessage = "Print automatically after each sale. Tap Save, then Test receipt.";
        }
    }

    /// <summary>
    /// Unlike the receipt printer, the invoice printer only updates its stored name and never
    /// changes ReceiptType or StatusMessage.
    /// </summary>
    partial void OnSelectedInvoicePrinterChanged(PrinterChoice? value)
    {
        if (!_loading && value is not null) InvoicePrinterName = value.Name;
    }

    partial void OnReceiptTypeChanged(string value)
    {
        NotifyReceiptVisuals();
    }

    /// <summary>
    /// Paper and font size change both the visual state and the printed layout, so both are
    /// refreshed.
    /// </summary>
    partial void OnReceiptPaperChanged(string value)
    {
        NotifyReceiptVisuals();
        RefreshReceiptPreview();
    }

    partial void OnReceiptFontSizeChanged(string value)
    {
        NotifyReceiptVisuals();
        RefreshReceiptPreview();
    }

    /// <summary>
    /// The copy count does not alter the receipt's look, so only the visual state is refreshed here
    /// and the preview is not redrawn.
    /// </summary>
    partial void OnReceiptCopiesChanged(int value)
    {
        NotifyReceiptVisuals();
    }

    partial void OnShowSkuOnReceiptChanged(bool value) => RefreshReceiptPreview();
    partial void OnGroupSimilarOnReceiptChanged(bool value) => RefreshReceiptPreview();
    partial void OnReceiptSloganChanged(string value) => RefreshReceiptPreview();
    partial void OnReceiptLogoPathChanged(string value) => RefreshReceiptPreview();
    partial void OnShowDateTimeOnReceiptChanged(bool value) => RefreshReceiptPreview();
    partial void OnShowCashierOnReceiptChanged(bool value) => RefreshReceiptPreview();

    partial void OnSelectedCurrencyChanged(CurrencyChoice? value)
    {
        if (!_loading && value is not null)
            Currency = value.Code;
    }

    partial void OnSelectedWeekStartChanged(WeekStartChoice? value)
    {
        if (!_loading && value is not null)
            WeekStartsOn = value.Value;
    }

    /// <summary>
    /// The async refreshes are started with discards and not awaited, so the tab switch returns
    /// before they finish.
    /// </summary>
    partial void OnSettingsTabChanged(string value)
    {
        NotifyTabVisuals();
        if (value == "Account")
        {
            RefreshStations();
            _ = RefreshSmsCreditAsync();
        }
        if (value == "Labor") _ = RefreshLaborStatusAsync();
        if (value == "Website") _ = RefreshWebsiteStatusAsync();
        if (value == "Labels") RefreshLabelPreview();
    }

    /// <summary>
    /// IsPowerSleep and IsPowerShutdown are derived from PowerOffMode, so both are re-announced.
    /// </summary>
    partial void OnPowerOffModeChanged(string value)
    {
        OnPropertyChanged(nameof(IsPowerSleep));
        OnPropertyChanged(nameof(IsPowerShutdown));
    }

    partial void OnSelectedLabelPrinterChanged(PrinterChoice? value)
    {
        if (!_loading && value is not null)
        {
            LabelPrinterName = value.Name;
            RefreshLabelPreview();
        }
    }

    /// <summary>
    /// Sets LabelCopies and builds a hint that converts sheets into labels. Columns per sheet come
    /// from the normalized label options. If capturing or normalizing them throws, or yields fewer
    /// than 1, the count falls back to 1.
    /// </summary>
    partial void OnLabelQuantityTextChanged(string value)
    {
        if (_loading) return;
        LabelCopies = ReadLabelQuantity();
        var columns = 1;
        try
        {
            var options = CaptureLabelOptions();
            options.Normalize();
            columns = Math.Max(1, options.Columns);
        }
        catch
        {
            columns = 1;
        }

        // The same quantity is read again and treated as a sheet count. For example, 3 columns and
        // 5 sheets give printTotal 15 and the multi-column hint; with 1 column only the short form
        // is shown.
        var sheets = ReadLabelQuantity();
        var printTotal = sheets * columns;
        LabelQuantityHint = columns > 1
            ? $"{columns} labels on each sheet. {sheets} sheets prints {printTotal} labels. 240 on hand is {ProductLabelLayout.SheetsForQuantity(240, columns)} sheets."
            : $"{sheets} sheets prints {printTotal} labels.";
    }

    /// <summary>
    /// Label content toggles redraw the label preview, except during a load.
    /// </summary>
    partial void OnLabelShowStoreNameChanged(bool value) { if (!_loading) RefreshLabelPreview(); }
    partial void OnLabelShowProductNameChanged(bool value) { if (!_loading) RefreshLabelPreview(); }
    partial void OnLabelShowPriceChanged(bool value) { if (!_loading) RefreshLabelPreview(); }
    partial void OnLabelShowSkuChanged(bool value) { if (!_loading) RefreshLabelPreview(); }
    partial void OnLabelShowBarcodeTextChanged(bool value) { if (!_loading) RefreshLabelPreview(); }
    /// <summary>
    /// The two cap flags are derived from the cap text, so both are re-announced whenever it
    /// changes.
    /// </summary>
    partial void OnCashierDiscountCapTextChanged(string value)
    {
        OnPropertyChanged(nameof(IsDiscountCap40));
        OnPropertyChanged(nameof(IsDiscountCap45));
    }

    /// <summary>
    /// The motion hint and both motion flags are derived from SlideStyle.
    /// </summary>
    partial void OnSlideStyleChanged(string value)
    {
        OnPropertyChanged(nameof(SlideMotionHint));
        OnPropertyChanged(nameof(IsSlideMotion));
        OnPropertyChanged(nameof(IsFadeMotion));
    }

    /// <summary>
    /// Mirrors whether a banner row is selected; clearing the selection sets it false.
    /// </summary>
    partial void OnSelectedCategoryBannerChanged(CategoryBannerRow? value)
    {
        HasCategoryBannerSelection = value is not null;
    }

    /// <summary>
    /// A null or blank selection leaves TransferSqlDatabase as it was, but the chips are still
    /// refreshed.
    /// </summary>
    partial void OnSelectedRemoteDatabaseChanged(string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            TransferSqlDatabase = value;
        NotifyTransferChips();
    }

    /// <summary>
    /// Either table selection hands both current selections to ApplySelectedRemoteTables.
    /// </summary>
    partial void OnSelectedRemoteProductTableChanged(PosRemoteTableInfo? value) => ApplySelectedRemoteTables();

    partial void OnSelectedRemoteCustomerTableChanged(PosRemoteTableInfo? value) => ApplySelectedRemoteTables();
}
