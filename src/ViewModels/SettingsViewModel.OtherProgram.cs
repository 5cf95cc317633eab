/*
 * Loads the primary store's settings into bindable properties, reacts to edits made in the
 * settings screen, and writes everything back through the store repository. LoadAsync sets the
 * _loading flag before copying store, label and return-reason data in, so change handlers skip
 * work such as pushing codes to other properties, filling default text or auto-saving. SaveAsync
 * writes each settings group through one StoreRepository, then passes the re-read store to
 * SettingsService. Many setters and Set commands raise PropertyChanged for derived Is flags that
 * drive the selection visuals, and several Set commands start a save at once. A static constructor
 * hooks the data-transfer service so that importing a database package restores sale line items.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Core;
using dalsaNo.Data;
using dalsaNo.Models;
using dalsaNo.Services;
using dalsaNo.Services.DataTransfer;
using dalsaNo.Services.Licensing;
using dalsaNo.Services.Hardware;
using dalsaNo.Services.Scanning;
using dalsaNo.ViewModels.Base;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace dalsaNo.ViewModels;

public partial class SettingsViewModel : ViewModelBase, IDeskRefresh
{
    /// <summary>
    /// Runs once, when the type is first used, so the import hook is in place before any settings
    /// instance does work; the plain assignment replaces any handler already stored in
    /// DatabasePackageImporting.
    /// </summary>
    static SettingsViewModel()
    {
        AppServices.DataTransfer.DatabasePackageImporting = RestoreSaleLinesForImportedPackage;
    }

    /// <summary>
    /// Each repository is disposed when the method returns through its using declaration. The sales
    /// repository rebuilds missing line items for the primary store's id and uses the product
    /// repository for lookups, and a trace entry is written only when the returned count is above
    /// zero.
    /// </summary>
    private static void RestoreSaleLinesForImportedPackage()
    {
        using var stores = new StoreRepository();
        using var products = new ProductRepository();
        using var sales = new SaleRepository();
        var n = sales.RestoreMissingLineItemsFromSyncCloud(stores.GetPrimaryStoreId(), products);
        if (n > 0)
            AppServices.DevTrace.Emit("DB", "Imported sale receipts have line items", $"Restored {n} sale(s) from JSON so history and discounts show.");
    }

    /// <summary>
    /// Tries the plain PIN file first and falls back to decrypting the value stored on the row.
    /// Either result is trimmed, a null decrypt result becomes "", and any exception or a blank
    /// source on both paths gives "".
    /// </summary>
    private static string PlainWithholdingPinForLockScreen(CurrentStoreRow row)
    {
        try
        {
            var p = WithholdingPin.TryReadPlainFile();
            if (!string.IsNullOrWhiteSpace(p))
                return p.Trim();
            if (!string.IsNullOrWhiteSpace(row.WithholdingPin))
                return WithholdingPin.Decrypt(row.WithholdingPin)?.Trim() ?? "";
        }
        catch { }
        return "";
    }

    /// <summary>
    /// The source generator turns each field into a public property (storeId becomes StoreId) and
    /// calls the matching partial OnXChanged method after the value changes.
    /// </summary>
    [ObservableProperty] private string storeId = "";
    [ObservableProperty] private string storeName = "";
    [ObservableProperty] private string phone = "";
    [ObservableProperty] private string address = "";
    [ObservableProperty] private decimal taxRate;
    [ObservableProperty] private string receiptFooter = "";
    [ObservableProperty] private bool receiptPolicyEnabled;
    [ObservableProperty] private string receiptPolicyText = "";

    /// <summary>
    /// Each choice pairs a code with its display name; LoadAsync selects the entry whose code
    /// matches the stored language and passes "EN" as the fallback.
    /// </summary>
    [ObservableProperty] private List<LanguageChoice> languageOptions = [
        new("EN", "English"),
        new("VI", "Tiếng Việt"),
        new("ES", "Español"),
        new("FR", "Français"),
        new("DE", "Deutsch"),
        new("PT", "Português"),
        new("HI", "हिन्दी"),
        new("AR", "العربية"),
        new("RU", "Русский"),
        new("ZH", "中文"),
        new("JA", "日本語"),
        new("KO", "한국어"),
        new("TH", "ไทย"),
        new("ID", "Bahasa Indonesia"),
        new("TR", "Türkçe"),
        new("IT", "Italiano"),
        new("NL", "Nederlands")
    ];
    [ObservableProperty] private LanguageChoice? selectedLanguage;
    /// <summary>
    /// RefreshPrinters rebuilds these lists, and each list starts with an entry whose Name is
    /// empty.
    /// </summary>
    [ObservableProperty] private List<PrinterChoice> printerOptions = [];
    [ObservableProperty] private PrinterChoice? selectedPrinter;
    [ObservableProperty] private List<PrinterChoice> invoicePrinterOptions = [];
    [ObservableProperty] private PrinterChoice? selectedInvoicePrinter;
    [ObservableProperty] private string invoicePrinterName = "";
    /// <summary>
    /// Values seen here are "AUTO", "NONE" and "LABEL"; SetReceiptType upper-cases its input before
    /// storing it.
    /// </summary>
    [ObservableProperty] private string receiptType = "AUTO";
    [ObservableProperty] private string receiptPaper = "Thermal 80mm";
    [ObservableProperty] private string receiptFontSize = "Standard";
    [ObservableProperty] private int receiptCopies = 1;
    [ObservableProperty] private bool showSkuOnReceipt;
    [ObservableProperty] private bool groupSimilarOnReceipt;
    [ObservableProperty] private string receiptSlogan = "";
    [ObservableProperty] private string receiptLogoPath = "";
    [ObservableProperty] private bool showDateTimeOnReceipt = true;
    [ObservableProperty] private bool showCashierOnReceipt;
    [ObservableProperty] private int negativeSaleApprovalThreshold = 100;
    [ObservableProperty] private int discountApprovalThreshold = 50;
    /// <summary>
    /// Kept as text so preset buttons can compare it; LoadAsync fills it from the label settings'
    /// cap percent cast to int, and changes raise IsDiscountCap40 and IsDiscountCap45.
    /// </summary>
    [ObservableProperty] private string cashierDiscountCapText = "35";
    [ObservableProperty] private int transactionVoiding = 1;
    [ObservableProperty] private int refundMethod = 1;
    [ObservableProperty] private int showRefundOnRecords;
    [ObservableProperty] private bool allowReceiptSearching = true;
    /// <summary>
    /// Comma-separated amounts, saved unchanged through SavePrimaryStoreOperations.
    /// </summary>
    [ObservableProperty] private string cashIn = "10,20,50,100,500";
    [ObservableProperty] private string labelBarcodePrinterName = "";
    [ObservableProperty] private List<PrinterChoice> labelPrinterOptions = [];
    [ObservableProperty] private PrinterChoice? selectedLabelPrinter;
    [ObservableProperty] private string labelType = "LABEL";
    [ObservableProperty] private string labelBarcodesPerFace = "Multiple barcodes per face";
    [ObservableProperty] private CategoryBannerRow? selectedCategoryBanner;
    [ObservableProperty] private bool hasCategoryBannerSelection;
    [ObservableProperty] private string labelSize = "2 x 1 inch";
    [ObservableProperty] private string labelDesign = "Barcode + Price";
    [ObservableProperty] private string labelBarcode = "Code 128";
    [ObservableProperty] private string slideStyle = "Slide";
    [ObservableProperty] private string slideMotionHint = "";
    [ObservableProperty] private int slideIntervalSec = 15;
    [ObservableProperty] private int slideClickForSec = 15;
    [ObservableProperty] private int labelQuantityPerPrint = 10;
    /// <summary>
    /// Editing this text recomputes LabelCopies and LabelQuantityHint in
    /// OnLabelQuantityTextChanged, except while loading.
    /// </summary>
    [ObservableProperty] private string labelQuantityText = "10";
    [ObservableProperty] private string labelQuantityHint = "";
    [ObservableProperty] private bool labelShowStoreName;
    [ObservableProperty] private bool labelShowProductName = true;
    [ObservableProperty] private bool labelShowPrice = true;
    [ObservableProperty] private bool labelShowSku;
    [ObservableProperty] private bool labelShowBarcodeText;
    /// <summary>
    /// Holds a BarcodeIdFormat value as an int; SetReceiptCodeFormat only accepts codes that the
    /// enum defines.
    /// </summary>
    [ObservableProperty] private int receiptCodeFormat = (int)dalsaNo.Services.Scanning.BarcodeIdFormat.UpcA;
    [ObservableProperty] private decimal cashierDiscountCapPercent = 35m;
    [ObservableProperty] private string currency = "USD";
    [ObservableProperty] private List<CurrencyChoice> currencyOptions = [
        new("USD", "US Dollar"), new("VND", "Vietnamese Dong"), new("EUR", "Euro"), new("GBP", "British Pound"),
        new("JPY", "Japanese Yen"), new("CNY", "Chinese Yuan"), new("KRW", "Korean Won"), new("THB", "Thai Baht"),
        new("SGD", "Singapore Dollar"), new("AUD", "Australian Dollar"), new("CAD", "Canadian Dollar")
    ];
    [ObservableProperty] private CurrencyChoice? selectedCurrency;
    [ObservableProperty] private string dateFormat = "MM/dd/yyyy";
    [ObservableProperty] private string timeFormat = "h:mm tt";
    /// <summary>
    /// Holds a DayOfWeek value as an int; weekStartOptions offers only Monday, Sunday and Saturday.
    /// </summary>
    [ObservableProperty] private int weekStartsOn = (int)DayOfWeek.Monday;
    [ObservableProperty] private List<WeekStartChoice> weekStartOptions = [
        new((int)DayOfWeek.Monday, "Monday"),
        new((int)DayOfWeek.Sunday, "Sunday"),
        new((int)DayOfWeek.Saturday, "Saturday")
    ];
    [ObservableProperty] private WeekStartChoice? selectedWeekStart;
    [ObservableProperty] private bool autoConnectSalesMachine;
    [ObservableProperty] private bool autoConnectMachineScales;
    [ObservableProperty] private bool autoConnectMac;
    [ObservableProperty] private string searchSalesMachineText = "";
    [ObservableProperty] private string mapMachineToScalesText = "";
    [ObservableProperty] private string connectedMacAddressText = "";
    /// <summary>
    /// Shows the load or save time, or guidance text set by the printer and receipt handlers.
    /// </summary>
    [ObservableProperty] private string statusMessage = "";
    /// <summary>
    /// Tab names are compared as exact strings in OnSettingsTabChanged, so "Account", "Labor",
    /// "Website" and "Labels" must match the view's values.
    /// </summary>
    [ObservableProperty] private string settingsTab = "General";
    [ObservableProperty] private bool allowShutdown = true;
    [ObservableProperty] private bool allowRestart = true;
    [ObservableProperty] private bool showSleepOption = true;
    [ObservableProperty] private string powerOffMode = "SleepOrShutdown";
    [ObservableProperty] private int logoutIdleMinutes = 15;
    [ObservableProperty] private bool autoLogoutWindows = true;
    [ObservableProperty] private bool requireManagerReboot = true;
    [ObservableProperty] private bool monitorAudioOutput = true;
    [ObservableProperty] private string receiptDisplayText = "";
    [ObservableProperty] private string smsCreditUsageSummary = "";
    [ObservableProperty] private string transferLastText = "";
    [ObservableProperty] private string remoteTableStatus = "";
    [ObservableProperty] private string? selectedRemoteDatabase;
    [ObservableProperty] private PosRemoteTableInfo? selectedRemoteProductTable;
    [ObservableProperty] private PosRemoteTableInfo? selectedRemoteCustomerTable;

    /// <summary>
    /// The preview is re-rendered from the store record that RefreshReceiptPreview reads from
    /// StoreRepository, not from these properties.
    /// </summary>
    partial void OnStoreNameChanged(string value) => RefreshReceiptPreview();
    partial void OnPhoneChanged(string value) => RefreshReceiptPreview();
    partial void OnAddressChanged(string value) => RefreshReceiptPreview();
    partial void OnTaxRateChanged(decimal value) => RefreshReceiptPreview();
    partial void OnReceiptFooterChanged(string value) => RefreshReceiptPreview();

    /// <summary>
    /// Default policy text is filled only when the user switches the policy on with blank text;
    /// during load it is skipped, so a stored blank policy stays blank. Assigning ReceiptPolicyText
    /// also runs its own handler, so the preview refreshes there and again below.
    /// </summary>
    partial void OnReceiptPolicyEnabledChanged(bool value)
    {
        if (!_loading && value && string.IsNullOrWhiteSpace(ReceiptPolicyText))
        {
            ReceiptPolicyText =
                "RETURNS & EXCHANGES\n" +
                "Bring this receipt within 14 days.\n" +
                "Unused items in original packaging may be returned for store credit or exchanged. Pay any price difference on exchange.\n" +
                "Open cosmetics, used tools, and clearance items are final sale.\n" +
                "No cash refund without this receipt. Manager approval required for exceptions.";
        }
        OnPropertyChanged(nameof(HasReceiptPolicyPreview));
        RefreshReceiptPreview();
    }

    partial void OnReceiptPolicyTextChanged(string value)
    {
        OnPropertyChanged(nameof(HasReceiptPolicyPreview));
        RefreshReceiptPreview();
    }

    /// <summary>
    /// Pushes the chosen code to Language, except during load, so selecting the stored option does
    /// not write it back.
    /// </summary>
    partial void OnSelectedLanguageChanged(LanguageChoice? value)
    {
        if (!_loading && value is not null)
            Language = value.Code;
    }

    /// <summary>
    /// An entry with an empty Name stands for screen-only mode and forces ReceiptType "NONE".
    /// Choosing a real printer switches "NONE" back to "AUTO" and leaves any other type alone: with
    /// "LABEL" selected, picking a printer keeps "LABEL".
    /// </summary>
    partial void OnSelectedPrinterChanged(PrinterChoice? value)
    {
        if (_loading || value is null) return;
        ReceiptPrinterName = value.Name;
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

    partial void OnSelectedInvoicePrinterChanged(PrinterChoice? value)
    {
        if (!_loading && value is not null) InvoicePrinterName = value.Name;
    }

    /// <summary>
    /// Only the visual flags change here; receipt type does not affect the text preview.
    /// </summary>
    partial void OnReceiptTypeChanged(string value)
    {
        NotifyReceiptVisuals();
    }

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

    /// <summary>
    /// Same load guard as the language handler; the code is copied to Currency only for user picks.
    /// </summary>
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
    /// Visual flags are raised first, then tab-specific data loads. The async refreshes are started
    /// with a discard and not awaited, so the tab switch returns before they finish.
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
    /// The two flags are derived from PowerOffMode, so both must be raised for the radio visuals to
    /// update.
    /// </summary>
    partial void OnPowerOffModeChanged(string value)
    {
        OnPropertyChanged(nameof(IsPowerSleep));
        OnPropertyChanged(nameof(IsPowerShutdown));
    }

    /// <summary>
    /// Copies the printer name and redraws the label preview, skipped during load like the other
    /// printer handlers.
    /// </summary>
    partial void OnSelectedLabelPrinterChanged(PrinterChoice? value)
    {
        if (!_loading && value is not null)
        {
            LabelPrinterName = value.Name;
            RefreshLabelPreview();
        }
    }

    /// <summary>
    /// The column count comes from normalized label options, with a minimum of 1, and falls back to
    /// 1 when building the options throws. For example, 3 columns with a quantity of 10 sheets
    /// gives "10 sheets prints 30 labels", plus a sheet count for 240 labels from
    /// ProductLabelLayout.SheetsForQuantity. With one column the shorter message is used.
    /// </summary>
    partial void OnLabelQuantityTextChanged(string value)
    {
        if (_loading) return;
        LabelCopies = ReadLabelQuantity();
        var labelWidth = 1;
        try
        {
            var options = CaptureLabelOptions();
            options.Normalize();
            labelWidth = Math.Max(1, options.Columns);
        }
        catch
        {
            labelWidth = 1;
        }

        var sheets = ReadLabelQuantity();
        var printTotal = sheets * labelWidth;
        LabelQuantityHint = labelWidth > 1
            ? $"{labelWidth} labels on each sheet. {sheets} sheets prints {printTotal} labels. 240 on hand is {ProductLabelLayout.SheetsForQuantity(240, labelWidth)} sheets."
            : $"{sheets} sheets prints {printTotal} labels.";
    }

    /// <summary>
    /// These visibility toggles redraw the label preview only outside load; LoadAsync draws it once
    /// at the end.
    /// </summary>
    partial void OnLabelShowStoreNameChanged(bool value) { if (!_loading) RefreshLabelPreview(); }
    partial void OnLabelShowProductNameChanged(bool value) { if (!_loading) RefreshLabelPreview(); }
    partial void OnLabelShowPriceChanged(bool value) { if (!_loading) RefreshLabelPreview(); }
    partial void OnLabelShowSkuChanged(bool value) { if (!_loading) RefreshLabelPreview(); }
    partial void OnLabelShowBarcodeTextChanged(bool value) { if (!_loading) RefreshLabelPreview(); }
    partial void OnCashierDiscountCapTextChanged(string value)
    {
        OnPropertyChanged(nameof(IsDiscountCap40));
        OnPropertyChanged(nameof(IsDiscountCap45));
    }

    /// <summary>
    /// SlideMotionHint is raised along with the motion flags so any text derived from the style
    /// refreshes too.
    /// </summary>
    partial void OnSlideStyleChanged(string value)
    {
        OnPropertyChanged(nameof(SlideMotionHint));
        OnPropertyChanged(nameof(IsSlideMotion));
        OnPropertyChanged(nameof(IsFadeMotion));
    }

    /// <summary>
    /// Keeps a plain bool in step with the selection for bindings that need one.
    /// </summary>
    partial void OnSelectedCategoryBannerChanged(CategoryBannerRow? value)
    {
        HasCategoryBannerSelection = value is not null;
    }

    /// <summary>
    /// A blank selection leaves TransferSqlDatabase as it was, but the chip texts are raised in
    /// either case.
    /// </summary>
    partial void OnSelectedRemoteDatabaseChanged(string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            TransferSqlDatabase = value;
        NotifyTransferChips();
    }

    /// <summary>
    /// Both table pickers go through ApplySelectedRemoteTables, so a change to either one
    /// re-applies the pair.
    /// </summary>
    partial void OnSelectedRemoteProductTableChanged(PosRemoteTableInfo? value) => ApplySelectedRemoteTables();

    partial void OnSelectedRemoteCustomerTableChanged(PosRemoteTableInfo? value) => ApplySelectedRemoteTables();

    [RelayCommand]
    private async Task LoadAsync()
    {
        // Every assignment until the flag is cleared at the end runs its change handler with
        // _loading set, so language, currency, week-start and printer handlers do not write values
        // back or save.
        _loading = true;
        var store = new StoreRepository().GetPrimaryStore();
        StoreId = store.StoreId;
        StoreName = store.StoreName;
        Phone = store.Phone;
        Address = store.Address;
        TaxRate = store.TaxRate;
        ReceiptFooter = store.ReceiptFooter;
        ReceiptPolicyEnabled = store.ReceiptPolicyEnabled;
        ReceiptPolicyText = store.ReceiptPolicyText ?? "";
        // Selecting options by stored code goes through the handlers, which skip pushing codes
        // while loading.
        SelectedLanguage = FindOption(LanguageOptions, store.Language, "EN");
        SelectedCurrency = FindOption(CurrencyOptions, store.Currency, "USD");
        SelectedWeekStart = FindWeekStart(store.WeekStartsOn);
        AutoConnectSalesMachine = store.AutoConnectSalesMachine;
        LabelBarcodePrinterName = store.LabelBarcodePrinterName;
        // A blank stored label type becomes "LABEL".
        LabelType = string.IsNullOrWhiteSpace(store.LabelType) ? "LABEL" : store.LabelType;
        SearchSalesMachineText = store.SearchSalesMachineText;
        MapMachineToScalesText = store.MapMachineToScalesText;
        AutoConnectMachineScales = store.AutoConnectMachineScales;
        AutoConnectMac = store.AutoConnectMac;
        ConnectedMacAddressText = store.ConnectedMacAddressText;
        // Printers are selected by their stored names; with _loading set, the selection handlers
        // do not copy names back.
        RefreshPrinters();
        RefreshStations();
        // Started without awaiting, so load goes on while SMS credit is fetched.
        RefreshSmsCreditAsync();
        // Load pauses here with _loading still set, so edits arriving during the wait are treated
        // as load edits.
        await CheckSyncStatus();
        CloudSyncDisabled = MissionProductionInstaller.IsStoreServerOnlyBuild();
        // Clearing the set first means ResolveText builds the generated policy numbers only from
        // the text just loaded.
        _generatedReceiptPolicyNumbers.Clear();
        ReceiptPolicyText = ReceiptPolicyGenerator.ResolveText(ReceiptPolicyText, _generatedReceiptPolicyNumbers);
        // Falls back to the default reason list when the store has none saved.
        _seededReturnReasons = SettingsReturnReasonRow.SplitList(store.ReturnReasonsText).ToList();
        if (_seededReturnReasons.Count == 0)
            _seededReturnReasons = SettingsReturnReasonRow.SplitList(PosShiftService.DefaultReturnReasons).ToList();
        // Any failure while building rows leaves the list empty rather than half filled.
        try
        {
            ReturnReasons.Clear();
            foreach (var name in _seededReturnReasons)
                ReturnReasons.Add(new SettingsReturnReasonRow(name, true));
        }
        catch
        {
            ReturnReasons.Clear();
        }
        _generatedReturnReasonLabels.Clear();
        RefreshReceiptPreview();
        NotifyReceiptVisuals();
        LoadSecurityFlags();
        LoadOperationsFlags();
        RefreshPowerSettings();
        var labels = new LabelRepository();
        var labelSettings = labels.GetSettings(store.StoreId);
        // Only "WHOLE_PAGE" selects whole-page mode; a blank value becomes "PER_LABEL", and any
        // other value maps to per-label.
        LabelPagePrintMode = string.IsNullOrWhiteSpace(labelSettings.PagePrintMode) ? "PER_LABEL" : labelSettings.PagePrintMode;
        var pageMode = LabelPagePrintMode == "WHOLE_PAGE" ? ProductLabelPagePrintMode.WholePage : ProductLabelPagePrintMode.PerLabel;
        // Only the exact string "Fade" is kept; every other value, such as "fade", becomes
        // "Slide", and the cleaned value is written back onto the settings object.
        labelSettings.SlideStyle = labelSettings.SlideStyle == "Fade" ? "Fade" : "Slide";
        SlideStyle = labelSettings.SlideStyle;
        SlideIntervalSec = labelSettings.SlideIntervalSec;
        SlideClickForSec = labelSettings.SlideClickForSec;
        LabelOptions = ProductLabelOptions.Normalized(labelSettings.Options, LabelType, pageMode);
        ReceiptCodeFormat = (int)labelSettings.ReceiptCodeFormat;
        // The cast drops the fraction, so a stored 35.9 shows as "35".
        CashierDiscountCapText = ((int)labelSettings.CashierDiscountCapPercent).ToString();
        LabelQuantityPerPrint = labelSettings.QuantityPerPrint;
        // With _loading still set, OnLabelQuantityTextChanged returns early, so LabelCopies and
        // the hint are not recomputed here.
        LabelQuantityText = labelSettings.QuantityPerPrint.ToString();
        // Banner rows are ensured before the list is read, so the first row can be selected.
        labels.EnsureSaleCategoryBanners(StoreId);
        RefreshCategoryBanners(selectFirst: true);
        NotifyLabelVisuals();
        RefreshLabelPreview();
        StatusMessage = DateTime.Now.ToString("HH:mm:ss");
        // Cleared last so that every assignment above skipped the handlers' side effects.
        _loading = false;
    }

    /// <summary>
    /// Stops a nested call while the flags are being raised, for example when a listener sets a
    /// property whose handler calls back in.
    /// </summary>
    private bool _labelTypeNotifyGuard;

    private void NotifyLabelVisuals()
    {
        if (_labelTypeNotifyGuard)
            return;
        // The finally block resets the guard even when a listener throws, so later notifications
        // are not silently blocked.
        try
        {
            _labelTypeNotifyGuard = true;
            OnPropertyChanged(nameof(IsLabelType));
            OnPropertyChanged(nameof(IsReceiptType));
            OnPropertyChanged(nameof(IsReceiptThermal80));
            OnPropertyChanged(nameof(IsReceiptThermal58));
            OnPropertyChanged(nameof(IsReceiptReceiptAlt));
            OnPropertyChanged(nameof(IsReceiptA4));
            OnPropertyChanged(nameof(IsPagePerLabel));
            OnPropertyChanged(nameof(IsPageOnePerRow));
            OnPropertyChanged(nameof(IsPageTwoPerRow));
            OnPropertyChanged(nameof(IsPageThreePerRow));
            OnPropertyChanged(nameof(IsPageFourPerRow));
            OnPropertyChanged(nameof(IsPageWholePage));
            OnPropertyChanged(nameof(IsShapeRoundTag));
            OnPropertyChanged(nameof(IsShapeRectTag));
            OnPropertyChanged(nameof(IsShapeOvalTag));
            OnPropertyChanged(nameof(IsShapeSquare));
            OnPropertyChanged(nameof(IsBackNone));
            OnPropertyChanged(nameof(IsBackAdWide));
            OnPropertyChanged(nameof(IsBackAdReceipt80));
            OnPropertyChanged(nameof(IsBackAdReceipt58));
            OnPropertyChanged(nameof(IsBackAdLabel));
            OnPropertyChanged(nameof(IsBackAdSquare));
            OnPropertyChanged(nameof(IsBackProduct));
            OnPropertyChanged(nameof(HasProductBackSelection));
        }
        finally
        {
            _labelTypeNotifyGuard = false;
        }
    }

    /// <summary>
    /// Same re-entry guard as for the label visuals, for the tab selection flags.
    /// </summary>
    private bool _tabNotifyGuard;

    private void NotifyTabVisuals()
    {
        if (_tabNotifyGuard)
            return;
        try
        {
            _tabNotifyGuard = true;
            OnPropertyChanged(nameof(IsTabGeneral));
            OnPropertyChanged(nameof(IsTabAccount));
            OnPropertyChanged(nameof(IsTabPrinter));
            OnPropertyChanged(nameof(IsTabSlide));
            OnPropertyChanged(nameof(IsTabLabels));
            OnPropertyChanged(nameof(IsTabReturnReasons));
            OnPropertyChanged(nameof(IsTabCashier));
            OnPropertyChanged(nameof(IsTabBanners));
            OnPropertyChanged(nameof(IsTabReceipt));
            OnPropertyChanged(nameof(IsTabPolicy));
            OnPropertyChanged(nameof(IsTabSecurity));
            OnPropertyChanged(nameof(IsTabConnection));
            OnPropertyChanged(nameof(IsTabPower));
            OnPropertyChanged(nameof(IsTabOperations));
            OnPropertyChanged(nameof(IsTabCashTally));
            OnPropertyChanged(nameof(IsTabReports));
            OnPropertyChanged(nameof(IsTabLabor));
            OnPropertyChanged(nameof(IsTabWebsite));
            OnPropertyChanged(nameof(IsTabTransfer));
            OnPropertyChanged(nameof(HasCashierManagerPin));
        }
        finally
        {
            _tabNotifyGuard = false;
        }
    }

    /// <summary>
    /// Re-entry guard for the transfer chip texts; it is reset after the last raise.
    /// </summary>
    private bool _transferChipsNotifyGuard;

    private void NotifyTransferChips()
    {
        if (_transferChipsNotifyGuard)
            return;
        _transferChipsNotifyGuard = true;
        OnPropertyChanged(nameof(TransferMysqlDbChip));
        OnPropertyChanged(nameof(TransferMysqlTablesChip));
        OnPropertyChanged(nameof(CanPickRemoteOnlyDatabase));
        _transferChipsNotifyGuard = false;
    }

    /// <summary>
    /// Raises every receipt selection flag at once, since type, paper, font size and copies each
    /// drive their own group of buttons.
    /// </summary>
    private void NotifyReceiptVisuals()
    {
        OnPropertyChanged(nameof(IsReceiptType));
        OnPropertyChanged(nameof(IsReceiptThermal80));
        OnPropertyChanged(nameof(IsReceiptThermal58));
        OnPropertyChanged(nameof(IsReceiptReceiptAlt));
        OnPropertyChanged(nameof(IsReceiptA4));
        OnPropertyChanged(nameof(IsFontSizeStandard));
        OnPropertyChanged(nameof(IsFontSizeSmall));
        OnPropertyChanged(nameof(IsFontSizeLarge));
        OnPropertyChanged(nameof(IsReceiptCopies1));
        OnPropertyChanged(nameof(IsReceiptCopies2));
        OnPropertyChanged(nameof(IsReceiptCopies3));
        OnPropertyChanged(nameof(IsReceiptCopies4));
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        using var repo = new StoreRepository();
        // A missing selection saves the defaults "EN", "USD" and Monday.
        repo.SavePrimaryStore(
            StoreName,
            Phone,
            Address,
            TaxRate,
            ReceiptFooter,
            SelectedLanguage?.Code ?? "EN",
            SelectedCurrency?.Code ?? "USD",
            SelectedWeekStart?.Value ?? (int)DayOfWeek.Monday);
        // The groups are written one after another on the same repository, and the record re-read
        // at the end holds all of them for SettingsService.
        repo.SavePrimaryStoreAutomation(
            AutoConnectSalesMachine,
            LabelBarcodePrinterName,
            LabelType,
            SearchSalesMachineText,
            MapMachineToScalesText,
            AutoConnectMachineScales,
            AutoConnectMac,
            ConnectedMacAddressText);
        repo.SavePrimaryStorePolicy(
            ReceiptPolicyEnabled,
            ReceiptPolicyText,
            LogoutIdleMinutes,
            ReceiptDisplayText,
            ReceiptType,
            ReceiptPaper,
            ReceiptFontSize,
            ReceiptCopies,
            ShowSkuOnReceipt,
            GroupSimilarOnReceipt,
            ReceiptSlogan,
            ReceiptLogoPath,
            ShowDateTimeOnReceipt,
            ShowCashierOnReceipt);
        repo.SavePrimaryStoreSecurity(
            AutoLogoutWindows,
            RequireManagerReboot,
            MonitorAudioOutput,
            NegativeSaleApprovalThreshold,
            DiscountApprovalThreshold);
        repo.SavePrimaryStoreOperations(
            TransactionVoiding,
            RefundMethod,
            ShowRefundOnRecords,
            AllowReceiptSearching,
            CashIn,
            HideQuantityShortcuts,
            RequestApproval,
            SelectedWeekStart?.Value ?? (int)DayOfWeek.Monday);
        repo.SavePrimaryStorePower(PowerOffMode, AllowShutdown, AllowRestart, ShowSleepOption);
        new SettingsService().Update(repo.GetPrimaryStore());
        // Re-selects the options that match Language, Currency and WeekStartsOn so the pickers
        // show the current values after the save.
        SelectedLanguage = FindOption(LanguageOptions, Language, Language);
        SelectedCurrency = FindOption(CurrencyOptions, Currency, Currency);
        SelectedWeekStart = FindWeekStart(WeekStartsOn);
        // Email schedules are resynced without awaiting, so Save returns before they finish.
        _ = new EngagementEmailService().SyncAllAutomaticScheduledAsync();
        StatusMessage = $"Saved {DateTime.Now:HH:mm:ss}";
        RefreshReceiptPreview();
        // All work above runs synchronously; this await only keeps the async signature that the
        // generated command uses.
        await Task.CompletedTask;
    }

    [RelayCommand]
    private void RefreshPrinters()
    {
        // Each list is rebuilt and its selection restored from the saved printer name; the invoice
        // list uses a different label for the empty entry.
        PrinterOptions = BuildPrinterOptions();
        SelectedPrinter = FindPrinter(PrinterOptions, ReceiptPrinterName);
        InvoicePrinterOptions = BuildPrinterOptions("Legal sheet / invoice printer");
        SelectedInvoicePrinter = FindPrinter(InvoicePrinterOptions, InvoicePrinterName);
        LabelPrinterOptions = BuildPrinterOptions();
        SelectedLabelPrinter = FindPrinter(LabelPrinterOptions, LabelBarcodePrinterName);
    }

    /// <summary>
    /// The first entry, with an empty Name, means no printer; the selection handlers treat an empty
    /// Name as screen-only mode.
    /// </summary>
    private List<PrinterChoice> BuildPrinterOptions(string noSavedLabel = "Screen only (no paper)")
    {
        var options = new List<PrinterChoice>
        {
            new("", noSavedLabel)
        };
        foreach (var printer in ReceiptPrinterService.ListPrinters())
            options.Add(new PrinterChoice(printer.Name, printer.DisplayName));
        return options;
    }

    /// <summary>
    /// Renders the saved primary store record, so the text reflects what is stored in the
    /// repository.
    /// </summary>
    public void RefreshReceiptPreview()
    {
        PreparePosPreviewCatalog();
        var store = new StoreRepository().GetPrimaryStore();
        ReceiptDisplayText = ReceiptDocumentExporter.RenderPlainText(store, includeFooter: true);
    }

    [RelayCommand]
    private void GenerateReceiptPolicy()
    {
        // Generation needs the policy switched on, because the preview only shows policy text when
        // it is enabled.
        if (!ReceiptPolicyEnabled)
        {
            StatusMessage = "Turn on Receipt policy first, then Generate.";
            return;
        }
        // The generator gets the numbers already used plus the current text; the status message
        // reads the order back from the new text and formats it as a policy number.
        ReceiptPolicyText = ReceiptPolicyGenerator.Generate(_generatedReceiptPolicyNumbers, ReceiptPolicyText);
        RefreshReceiptPreview();
        StatusMessage = $"New policy {ReceiptPolicyGenerator.FormatPolicyNumber(ReceiptPolicyGenerator.ExtractOrder(ReceiptPolicyText))} — press Save to store it.";
    }

    [RelayCommand]
    private void GenerateReturnReasons()
    {
        // Merges names from ReturnReasonsText, skipping names that already exist ignoring case, so
        // "damaged" is not added next to "Damaged".
        foreach (var name in SettingsReturnReasonRow.SplitList(ReturnReasonsText))
        {
            if (!ReturnReasons.Any(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)))
                ReturnReasons.Add(new SettingsReturnReasonRow(name, true));
        }
        // A generated label is added only when no row has that name, and the save then starts
        // without awaiting.
        var label = CashierReturnScreen.GeneratePolicyLabel(_generatedReturnReasonLabels);
        if (!ReturnReasons.Any(r => string.Equals(r.Name, label, StringComparison.OrdinalIgnoreCase)))
            ReturnReasons.Add(new SettingsReturnReasonRow(label, true));
        RefreshReceiptPreview();
        _ = SaveAsync();
    }

    [RelayCommand]
    private void ToggleReturnReason(SettingsReturnReasonRow? row) => row?.ToggleCommand.Execute(null);

    [RelayCommand]
    private void AddReturnReason()
    {
        // The placeholder is numbered from the current row count: with 3 rows the new one is "New
        // reason 4".
        var next = ReturnReasons.Count + 1;
        ReturnReasons.Add(new SettingsReturnReasonRow($"New reason {next}", true));
    }

    [RelayCommand]
    private void TestReceipt()
    {
        // Prints one forced test copy from the saved store record, which is why the printer hint
        // asks the user to Save before testing.
        var result = ReceiptPrinterService.Print(new StoreRepository().GetPrimaryStore(), copies: 1, forceTest: true);
        StatusMessage = result.Message;
    }

    [RelayCommand]
    private void SetReceiptType(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        // Input is upper-cased, so "label" becomes "LABEL", and label mode forces one copy.
        ReceiptType = value.ToUpperInvariant();
        if (ReceiptType == "NONE")
            StatusMessage = "Screen only — no paper receipt after sale.";
        else if (ReceiptType == "LABEL")
            ReceiptCopies = 1;
        // Outside load, each type change is saved right away.
        if (!_loading)
            _ = SaveAsync();
    }

    [RelayCommand]
    private void SetReceiptPaper(string? value)
    {
        // The layout value is handed to SetLabelLayout, then the paper flags are raised so the
        // selected button updates.
        SetLabelLayout(value);
        OnPropertyChanged(nameof(IsReceiptThermal80));
        OnPropertyChanged(nameof(IsReceiptThermal58));
        OnPropertyChanged(nameof(IsReceiptReceiptAlt));
        OnPropertyChanged(nameof(IsReceiptA4));
    }

    [RelayCommand]
    private void SetReceiptFontSize(string? value)
    {
        SetLabelLayout(value);
    }

    /// <summary>
    /// Copies and font size go through the same SetLabelLayout path; the receipt handlers raise
    /// their flags when the properties change.
    /// </summary>
    [RelayCommand]
    private void SetReceiptCopies(string? value) => SetLabelLayout(value);

    [RelayCommand]
    private void SetDiscountCap(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        // Blank input is ignored; the trimmed text drives the discount-cap preset flags.
        CashierDiscountCapText = value.Trim();
    }

    [RelayCommand]
    private void SetReceiptCodeFormat(string? value)
    {
        // Non-numeric text or a number outside BarcodeIdFormat leaves the format as it was.
        if (!int.TryParse(value, out var code)) return;
        if (!Enum.IsDefined(typeof(BarcodeIdFormat), code)) return;
        ReceiptCodeFormat = code;
    }

    [RelayCommand]
    private void SetLabelType(string? value)
    {
        // After the label type is applied, the page-layout flags are raised, since the allowed
        // layouts depend on the type.
        SetLabelLayout(value);
        OnPropertyChanged(nameof(IsPagePerLabel));
        OnPropertyChanged(nameof(IsPageOnePerRow));
        OnPropertyChanged(nameof(IsPageTwoPerRow));
        OnPropertyChanged(nameof(IsPageThreePerRow));
        OnPropertyChanged(nameof(IsPageFourPerRow));
        OnPropertyChanged(nameof(IsPageWholePage));
    }

    [RelayCommand]
    private void SetLabelBarcodesPerFace(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        // Choosing a multiple-barcode layout clears the banner selection, which also clears
        // HasCategoryBannerSelection through its handler.
        if (value is "Multiple barcodes per face" or "Many barcodes per face" && SelectedCategoryBanner is not null)
            SelectedCategoryBanner = null;
        // Only the trimmed value "Whole page" selects whole-page mode; the helper may return a
        // different layout that fits the label type, and that result is stored.
        LabelBarcodesPerFace = ProductLabelOptions.CoercePageLayoutForMode(
            LabelType,
            value.Trim() == "Whole page"
                ? ProductLabelPagePrintMode.WholePage
                : ProductLabelPagePrintMode.PerLabel,
            value);
        // Starts the save through the generated command rather than calling SaveAsync directly.
        SaveCommand.Execute(null);
    }

    [RelayCommand]
    private void SetLabelSize(string? value)
    {
        // Blank sizes are ignored; any other value is stored as given and saved.
        if (string.IsNullOrWhiteSpace(value)) return;
        LabelSize = value;
        SaveCommand.Execute(null);
    }

    [RelayCommand]
    private void SetLabelDesign(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        LabelDesign = value;
        SaveCommand.Execute(null);
    }

    [RelayCommand]
    private void SetLabelBarcode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        // The chosen barcode format is normalized before it is stored and saved.
        LabelBarcode = NormalizeLabelBarcodeFormat(value);
        SaveCommand.Execute(null);
    }
}
