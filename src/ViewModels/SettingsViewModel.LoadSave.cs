/*
 * Moves settings between the settings store and this view model's bound form properties, and
 * implements the settings screen's commands for receipts, labels, hours, holidays, payments,
 * power, stations and cloud features. LoadAsync shows cached store fields first, then reads the
 * store, fills every section, and keeps _loading set until the printer list is filled. SaveAsync
 * and PushCloudPayrollNowAsync read the stored settings, overlay the form with ApplyForm and
 * persist the result. Test receipt and sample label build a throwaway settings object from the
 * form, so they print what is on screen without saving. Most other commands change only the form
 * and ask the user to tap Save.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Data;
using dalsaNo.Helpers;
using dalsaNo.Services;
using dalsaNo.Models;
using dalsaNo.Services.Onboarding;
using dalsaNo.Services.PcPower;
using dalsaNo.Services.Payroll;
using dalsaNo.Services.Subscription;
using dalsaNo.ViewModels.Base;
using System.Drawing.Printing;
using System.IO;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Threading;

namespace dalsaNo.ViewModels;

public partial class SettingsViewModel : ViewModelBase, IDeskRefresh
{
    [RelayCommand]
    private async Task LoadAsync()
    {
        // Users who may not open settings are sent home before anything is read, so no form field
        // is filled for them.
        if (!_auth.CanOpenSettings)
        {
            _auth.NavigateHome();
            return;
        }

        // The flag is raised before any field is assigned and lowered only after the printer list
        // is filled, so it covers the whole load.
        _loading = true;

        // A cached copy lets store name, currency and week start appear before the awaited store
        // read. Yielding at Background priority lets the window render between steps.
        if (_settings.TryPeek(out var cached))
        {
            ApplyStoreFields(cached);
            await Dispatcher.Yield(DispatcherPriority.Background);
        }

        // The full read is applied again so any cached values are replaced by the stored ones.
        var s = await _settings.GetAsync();
        ApplyStoreFields(s);
        await Dispatcher.Yield(DispatcherPriority.Background);

        ReceiptFooter = s.ReceiptFooter;
        ReceiptPolicyEnabled = s.ReceiptPolicyEnabled;
        // Blank or whitespace policy text is replaced by the same default text that
        // GenerateReceiptPolicy fills in.
        ReceiptPolicyText = string.IsNullOrWhiteSpace(s.ReceiptPolicyText)
            ? "RETURNS & EXCHANGES\nBring this receipt within 14 days.\nUnused items in original packaging may be returned for store credit or exchanged. Pay any price difference on exchange.\nOpen cosmetics, used tools, and clearance items are final sale.\nNo cash refund without this receipt. Manager approval required for exceptions."
            : s.ReceiptPolicyText;
        ReturnReasonAskEnabled = s.ReturnReasonAskEnabled;
        OpenTime = BusinessHoursSchedule.FormatAmPm(s.OpenTime);
        CloseTime = BusinessHoursSchedule.FormatAmPm(s.CloseTime);
        KioskLockEnabled = s.KioskLockEnabled;
        AutoStartWithWindows = s.AutoStartWithWindows;
        ReceiptPrinterName = s.ReceiptPrinterName ?? string.Empty;
        InvoicePrinterName = s.InvoicePrinterName ?? string.Empty;
        ReceiptType = ReceiptTypes.Normalize(s.ReceiptType, s.ReceiptPrinterName);
        ReceiptPaper = ReceiptPapers.Normalize(s.ReceiptPaper);
        ReceiptFontSize = ReceiptFontSizes.Normalize(s.ReceiptFontSize);
        // Zero or negative copies become 1 and larger counts are capped at 3; for example, 5
        // becomes 3.
        ReceiptCopies = s.ReceiptCopies <= 0 ? 1 : Math.Clamp(s.ReceiptCopies, 1, 3);
        PrintStoreCopy = s.PrintStoreCopy;
        KickDrawer = s.KickDrawer;
        ManagerPinRequired = s.ManagerPinRequired;
        SmsReceiptAsk = s.SmsReceiptAsk;
        ReceiptCodeFormat = ReceiptTicketCodes.Normalize(s.ReceiptCodeFormat);
        ShowSkuOnReceipt = s.ShowSkuOnReceipt;
        GroupSimilarOnReceipt = s.GroupSimilarOnReceipt;
        ReceiptSlogan = s.ReceiptSlogan ?? string.Empty;
        ReceiptLogoPath = s.ReceiptLogoPath ?? string.Empty;
        ShowDateTimeOnReceipt = s.ShowDateTimeOnReceipt;
        ShowCashierOnReceipt = s.ShowCashierOnReceipt;
        // The holiday box is prefilled with tomorrow in MM/dd/yyyy, the format AddHoliday tries
        // first.
        HolidayDateText = DateTime.Today.AddDays(1).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
        HolidayNameText = "Closed";

        LoadHours(s);
        LoadHolidays(s);
        LoadPayments(s);
        LoadReturnReasons(s);
        LoadPower(s);
        LoadDisplay(s);
        StationLanSyncEnabled = s.StationLanSyncEnabled;
        LoadLabor(s);
        LoadWebsite(s);
        // ConfigureAwait(true) resumes on the UI thread, so the bound properties set afterwards
        // are still assigned there.
        await LoadMerchShelvesAsync(s).ConfigureAwait(true);
        LoadLabels(s);
        RefreshStations();

        // The station role is refreshed and applied only after the station list has been rebuilt
        // above.
        var stationDecision = await _stationRole.RefreshAsync();
        ApplyStationRole(stationDecision);

        await RefreshPrintersOffUiAsync();
        _loading = false;
        // The snapshot is taken from a fresh store read rather than from s, and is taken again
        // after each save.
        _loadedRow = System.Text.Json.JsonSerializer.Serialize(await _settings.GetAsync());
        NotifyReceiptVisuals();
        NotifyTransferChips();
        RefreshReceiptPreview();
        RefreshLabelPreview();
        // This call is not awaited, so loading finishes while the wallet request runs; that method
        // catches its own failures.
        RefreshSmsCreditAsync();
    }

    /// <summary>
    /// This command reads the printer list on the calling thread, unlike the background read used
    /// during load.
    /// </summary>
    [RelayCommand]
    private void RefreshPrinters()
        => FillPrinters(ReadInstalledPrinters());

    /// <summary>
    /// Printers are enumerated on the thread pool. ConfigureAwait(true) brings the result back to
    /// the UI thread because FillPrinters changes the bound Printers collection.
    /// </summary>
    private async Task RefreshPrintersOffUiAsync()
    {
        var names = await Task.Run(ReadInstalledPrinters).ConfigureAwait(true);
        FillPrinters(names);
    }

    /// <summary>
    /// Blank names are skipped. Any exception while enumerating keeps the names gathered so far, or
    /// an empty list, and the screen then offers only the None entry plus saved names.
    /// </summary>
    private static List<string> ReadInstalledPrinters()
    {
        var names = new List<string>();
        try
        {
            foreach (string name in PrinterSettings.InstalledPrinters)
            {
                if (!string.IsNullOrWhiteSpace(name))
                    names.Add(name);
            }
        }
        catch
        {
        }

        return names;
    }

    private void FillPrinters(IReadOnlyList<string> names)
    {
        // The receipt printer name is captured before the list is rebuilt and used for the
        // selection below, while the label and invoice names are read as they are at selection
        // time.
        string current = ReceiptPrinterName ?? string.Empty;
        Printers.Clear();
        // The empty-name entry always goes first, so Printers[0] is the fallback selection for all
        // three pickers.
        Printers.Add(new PrinterChoice(string.Empty, "None — screen only"));
        foreach (string name in names)
            Printers.Add(new PrinterChoice(name, name));

        RememberPrinter(current);
        RememberPrinter(LabelPrinterName);
        RememberPrinter(InvoicePrinterName);
        // Names are matched with case-sensitive equality; a saved name with no matching entry
        // selects None.
        SelectedPrinter = Printers.FirstOrDefault(p => p.Name == current) ?? Printers[0];
        SelectedLabelPrinter = Printers.FirstOrDefault(p => p.Name == LabelPrinterName) ?? Printers[0];
        SelectedInvoicePrinter = Printers.FirstOrDefault(p => p.Name == InvoicePrinterName) ?? Printers[0];
    }

    /// <summary>
    /// Blank language becomes "en". Blank currency becomes "USD", and other currency codes are
    /// trimmed and upper-cased, so " usd " becomes "USD". Each picker falls back to its first
    /// choice when the code is not in its list.
    /// </summary>
    private void ApplyStoreFields(SalonSettings s)
    {
        StoreName = s.SalonName;
        Phone = s.Phone ?? string.Empty;
        Address = s.Address ?? string.Empty;
        CloudStoreId = s.CloudSalonId ?? string.Empty;
        TaxRate = s.TaxRatePercent;
        Language = string.IsNullOrWhiteSpace(s.Language) ? "en" : s.Language;
        SelectedLanguage = LanguageChoices.FirstOrDefault(x => x.Code == Language) ?? LanguageChoices[0];
        Currency = string.IsNullOrWhiteSpace(s.Currency) ? "USD" : s.Currency.Trim().ToUpperInvariant();
        SelectedCurrency = CurrencyChoices.FirstOrDefault(x => x.Code == Currency) ?? CurrencyChoices[0];
        WeekStartsOn = WeekCalendar.Normalize(s.WeekStartsOn);
        SelectedWeekStart = WeekStartChoices.FirstOrDefault(x => x.Value == WeekStartsOn) ?? WeekStartChoices[0];
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Unlike LoadAsync, a user without settings access is not redirected here; the save simply
        // does nothing.
        if (!_auth.CanOpenSettings)
            return;

        if (!SubscriptionUiGate.EnsureMutation("Settings"))
            return;

        // The form is written onto the stored settings object rather than a blank one before it is
        // persisted.
        var s = await _settings.GetAsync();
        ApplyForm(s);
        await PersistSettingsAsync(s);
        _loadedRow = System.Text.Json.JsonSerializer.Serialize(await _settings.GetAsync());
        await SyncCategoryDescriptionsAsync();
        // Language and kiosk lock are applied only after the settings are persisted.
        _loc.SetLanguage(Language);
        _kiosk.ApplyEnabled(KioskLockEnabled);
        // A failure while applying power settings still reports a successful save, because the
        // settings were already persisted. A non-empty power note is appended to the status.
        try
        {
            string powerNote = _power.Apply(PcPowerService.FromSettings(s));
            StatusMessage = string.IsNullOrWhiteSpace(powerNote)
                ? "Settings saved."
                : "Settings saved. " + powerNote;
        }
        catch
        {
            StatusMessage = "Settings saved.";
        }
        _toast.Show("Settings saved.");
        HoursTodayHint = BuildTodayHint(s);
        await _customerDisplay.ApplySettingsAsync();
        RefreshDisplayHint();
        // The storefront is told about inventory only when the saved settings have it enabled.
        if (s.StorefrontEnabled)
            _storefront.NotifyInventoryChanged();
    }

    [RelayCommand]
    private void GenerateReceiptPolicy()
    {
        // The policy is switched on and filled with default text in the form only; nothing is
        // stored until Save.
        ReceiptPolicyEnabled = true;
        ReceiptPolicyText = "RETURNS & EXCHANGES\nBring this receipt within 14 days.\nUnused items in original packaging may be returned for store credit or exchanged. Pay any price difference on exchange.\nOpen cosmetics, used tools, and clearance items are final sale.\nNo cash refund without this receipt. Manager approval required for exceptions.";
        StatusMessage = "Default return and exchange policy filled in. Tap Save.";
        _toast.Show(StatusMessage);
    }

    [RelayCommand]
    private void GenerateReturnReasons()
    {
        ReturnReasonAskEnabled = true;
        // The reason rows are rebuilt from the default list, and the new-reason box is emptied.
        LoadReturnReasons(ReturnReasons.DefaultJson);
        NewReturnReasonText = string.Empty;
        StatusMessage = "Default return and exchange reasons filled in. Tap chips to turn them on or off, then Save.";
        _toast.Show(StatusMessage);
    }

    [RelayCommand]
    private void ToggleReturnReason(SettingsReturnReasonRow? row)
    {
        // A null row, such as a command fired with no parameter, is ignored.
        if (row is null)
            return;
        row.IsEnabled = !row.IsEnabled;
        StatusMessage = row.IsEnabled
            ? row.Name + " is on for cashiers."
            : row.Name + " is off for cashiers.";
    }

    [RelayCommand]
    private void AddReturnReason()
    {
        // An empty name after normalization only shows a prompt, and no row is added.
        string name = ReturnReasons.Normalize(NewReturnReasonText);
        if (name.Length == 0)
        {
            StatusMessage = "Type a reason, then tap Add.";
            return;
        }

        // Duplicates are matched without regard to case. Typing "damaged" when "Damaged" exists
        // turns the existing row on and keeps its original spelling.
        var existing = ReturnReasonRows.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            existing.IsEnabled = true;
            NewReturnReasonText = string.Empty;
            StatusMessage = existing.Name + " is on for cashiers.";
            return;
        }

        ReturnReasonRows.Add(new SettingsReturnReasonRow { Name = name, IsEnabled = true });
        NewReturnReasonText = string.Empty;
        StatusMessage = "Added " + name + ". Tap Save.";
    }

    [RelayCommand]
    private void TestReceipt()
    {
        // A blank settings object filled from the form lets the test print unsaved choices without
        // touching the store.
        var s = new SalonSettings();
        ApplyForm(s);
        if (string.IsNullOrWhiteSpace(s.ReceiptPrinterName))
        {
            StatusMessage = "Pick a receipt printer on this tab, then tap Test receipt.";
            _toast.Show(StatusMessage);
            return;
        }
        // The initializer's Total and ChangeDue are recomputed below from Subtotal and TaxTotal.
        var sample = new SaleOrder
        {
            OrderNumber = "TEST",
            Subtotal = 11.99m,
            TaxTotal = Math.Round(11.99m * s.TaxRatePercent / 100m, 2),
            Total = 11.99m + Math.Round(11.99m * s.TaxRatePercent / 100m, 2),
            Tendered = 20m,
            ChangeDue = 20m - (11.99m + Math.Round(11.99m * s.TaxRatePercent / 100m, 2)),
            PaymentMethod = PaymentMethod.Cash,
            PaidAt = DateTime.Now,
            CreatedAt = DateTime.Now,
            Employee = _auth.CurrentEmployee ?? new Employee { FullName = "Owner" },
        };
        sample.Lines.Add(new SaleLine
        {
            ProductName = "Test item",
            Sku = "TEST",
            Quantity = 1m,
            UnitPrice = 11.99m,
            LineTotal = 11.99m,
        });
        // With 8.25% tax, 11.99 × 0.0825 = 0.989175 rounds to 0.99, so the total is 12.98 and
        // change is 7.02. Above about 66.8% tax the total passes 20, and change is floored at 0
        // instead of going negative.
        sample.Total = sample.Subtotal + sample.TaxTotal;
        sample.ChangeDue = Math.Max(0m, sample.Tendered - sample.Total);
        string note = _receipts.Print(sample, s);
        // The test prints even when the receipt type is NONE, and the note explains that real
        // sales will not print.
        if (ReceiptType == "NONE")
            note += " Sales still skip print until you pick Ask or Print automatically, then Save.";
        StatusMessage = note;
        _toast.Show(note);
    }

    [RelayCommand]
    private void SetReceiptType(string type)
    {
        ReceiptType = ReceiptTypes.Normalize(type, ReceiptPrinterName);
        // Choosing AUTO without a printer only warns; the type stays AUTO.
        if (ReceiptType == "AUTO" && string.IsNullOrWhiteSpace(ReceiptPrinterName))
            StatusMessage = "Choose a printer for auto-print, or keep Ask after each sale.";
    }

    [RelayCommand]
    private void SetReceiptPaper(string paper) => ReceiptPaper = ReceiptPapers.Normalize(paper);

    [RelayCommand]
    private void SetReceiptFontSize(string size) => ReceiptFontSize = ReceiptFontSizes.Normalize(size);

    [RelayCommand]
    private void SetReceiptCopies(string value)
    {
        // Non-numeric input is ignored. Numbers are clamped to 1 through 3, so "0" becomes 1.
        if (int.TryParse(value, out int copies))
            ReceiptCopies = Math.Clamp(copies, 1, 3);
    }

    /// <summary>
    /// The chip flags compare the parsed cap, so text such as "40.00" still marks the 40 chip.
    /// </summary>
    public bool IsDiscountCap40 => ReadDiscountCap(CashierDiscountCapText) == 40m;
    public bool IsDiscountCap45 => ReadDiscountCap(CashierDiscountCapText) == 45m;

    /// <summary>
    /// The parsed cap is written back with up to two decimals, so "45.50" becomes "45.5" and
    /// unparsable input becomes "0".
    /// </summary>
    [RelayCommand]
    private void SetDiscountCap(string value)
        => CashierDiscountCapText = ReadDiscountCap(value).ToString("0.##");

    /// <summary>
    /// The current culture is tried first and then the invariant one. Null or unparsable text gives
    /// 0. The value is rounded to two places and kept between 0 and 100, so "150" gives 100 and
    /// "-5" gives 0.
    /// </summary>
    private static decimal ReadDiscountCap(string? text)
    {
        if (!decimal.TryParse(text, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture, out decimal value)
            && !decimal.TryParse(text, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out value))
            return 0m;
        return Math.Clamp(Math.Round(value, 2), 0m, 100m);
    }

    [RelayCommand]
    private void SetReceiptCodeFormat(string value)
    {
        ReceiptCodeFormat = ReceiptTicketCodes.Normalize(value);
        RefreshReceiptPreview();
        NotifyReceiptVisuals();
    }

    [RelayCommand]
    private void SetLabelType(string type)
    {
        // Barcode counts follow the type: WRAP needs at least 2, SINGLE drops 2 to 1 but leaves 3,
        // and TWIN and HANGTAG always use 2.
        LabelType = ProductLabelTypes.Normalize(type);
        if (LabelType == "WRAP" && LabelBarcodesPerFace < 2)
            LabelBarcodesPerFace = 2;
        if (LabelType == "SINGLE" && LabelBarcodesPerFace == 2)
            LabelBarcodesPerFace = 1;
        if (LabelType is "TWIN" or "HANGTAG")
            LabelBarcodesPerFace = 2;
        RefreshLabelPreview();
    }

    [RelayCommand]
    private void SetLabelBarcodesPerFace(string value)
    {
        if (!int.TryParse(value, out int n))
            return;
        // The count is clamped to 1 through 3 and then picks the type: 1 gives SINGLE, 2 gives
        // TWIN, and 3 keeps WRAP or else becomes SINGLE. For example, "5" with type TWIN gives 3
        // and SINGLE.
        LabelBarcodesPerFace = Math.Clamp(n, 1, 3);
        if (LabelBarcodesPerFace == 1)
            LabelType = "SINGLE";
        else if (LabelBarcodesPerFace == 2)
            LabelType = "TWIN";
        else if (LabelType != "WRAP")
            LabelType = "SINGLE";
        RefreshLabelPreview();
    }

    [RelayCommand]
    private void SetLabelSize(string size)
    {
        LabelSize = ProductLabelSizes.Normalize(size);
        RefreshLabelPreview();
    }

    [RelayCommand]
    private void SetLabelDesign(string design)
    {
        LabelDesign = ProductLabelDesigns.Normalize(design);
        // Some designs set other fields: JEWELRY sets the size, COMPACT hides store name and SKU,
        // and SHELF turns on store name, SKU, product name and price. Other designs change only
        // the design.
        if (LabelDesign == "JEWELRY")
            LabelSize = "1.5x1";
        if (LabelDesign == "COMPACT")
        {
            LabelShowStoreName = false;
            LabelShowSku = false;
        }
        if (LabelDesign == "SHELF")
        {
            LabelShowStoreName = true;
            LabelShowSku = true;
            LabelShowProductName = true;
            LabelShowPrice = true;
        }
        RefreshLabelPreview();
    }

    [RelayCommand]
    private void SetLabelBarcode(string format)
    {
        LabelBarcodeFormat = ProductLabelBarcodes.Normalize(format);
        RefreshLabelPreview();
    }

    [RelayCommand]
    private void PrintSampleLabel()
    {
        // The sample label uses settings built from the form, and the printer name comes from the
        // captured label options rather than from the store.
        var s = new SalonSettings();
        ApplyForm(s);
        var options = CaptureLabelOptions();
        if (string.IsNullOrWhiteSpace(options.PrinterName))
        {
            StatusMessage = "Pick a label printer first.";
            _toast.Show(StatusMessage);
            return;
        }
        var sample = _labels.Sample(s);
        string report = _labels.Print(sample, options);
        StatusMessage = report;
        LabelPrintNote = report;
        _toast.Show(report);
    }

    [RelayCommand]
    private void PickLogo()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Receipt logo",
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All files|*.*",
        };
        if (dlg.ShowDialog() != true)
            return;

        try
        {
            // The picked image is copied under a fixed "logo" name in the per-user local app data
            // folder, so a later pick with the same extension overwrites it.
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "dalsaNo",
                "Receipts");
            Directory.CreateDirectory(folder);
            string ext = Path.GetExtension(dlg.FileName);
            // A file without an extension is stored as ".png".
            if (string.IsNullOrWhiteSpace(ext))
                ext = ".png";
            string dest = Path.Combine(folder, "logo" + ext);
            // The loaded logo is cleared before the file at dest is overwritten and the path is
            // reassigned.
            ReceiptLogo = null;
            File.Copy(dlg.FileName, dest, overwrite: true);
            ReceiptLogoPath = dest;
            StatusMessage = "Logo added. Save settings to keep it.";
            RefreshReceiptPreview();
        }
        catch (Exception ex)
        {
            // On a copy failure, the existing logo path is left unchanged and the exception
            // message is shown.
            StatusMessage = "Could not copy logo: " + ex.Message;
        }
    }

    [RelayCommand]
    private void ClearLogo()
    {
        // Only the path and the loaded image are cleared; any copied file stays on disk.
        ReceiptLogo = null;
        ReceiptLogoPath = string.Empty;
        StatusMessage = "Logo removed. Save settings to keep this change.";
        RefreshReceiptPreview();
    }

    [RelayCommand]
    private void ToggleHoursDay(SettingsHoursRow? row)
    {
        if (row is null)
            return;
        // Toggling a day's open flag changes only that row, then the hours hint is rebuilt.
        row.IsOpen = !row.IsOpen;
        RefreshHoursHint();
    }

    [RelayCommand]
    private void ApplyHoursToAll()
    {
        // Only open days receive the default times; closed days keep whatever text they had.
        foreach (var row in HoursDays.Where(r => r.IsOpen))
        {
            row.OpenText = OpenTime;
            row.CloseText = CloseTime;
        }
        StatusMessage = "Default hours copied to every open day.";
        RefreshHoursHint();
    }

    [RelayCommand]
    private void ApplyHoursWeekdays()
    {
        // Monday through Friday are consecutive DayOfWeek values, so a single range pattern
        // selects the weekdays.
        foreach (var row in HoursDays.Where(r => r.IsOpen && r.Day is >= DayOfWeek.Monday and <= DayOfWeek.Friday))
        {
            row.OpenText = OpenTime;
            row.CloseText = CloseTime;
        }
        StatusMessage = "Default hours copied to weekdays.";
        RefreshHoursHint();
    }

    [RelayCommand]
    private void ApplyHoursWeekend()
    {
        foreach (var row in HoursDays.Where(r => r.IsOpen && r.Day is DayOfWeek.Saturday or DayOfWeek.Sunday))
        {
            row.OpenText = OpenTime;
            row.CloseText = CloseTime;
        }
        StatusMessage = "Default hours copied to Saturday and Sunday.";
        RefreshHoursHint();
    }

    [RelayCommand]
    private void SetTab(string? tab)
    {
        // Blank tab names are ignored, and other names are trimmed before use.
        if (string.IsNullOrWhiteSpace(tab))
            return;
        SettingsTab = tab.Trim();
    }

    [RelayCommand]
    private async Task PreviewCustomerDisplayAsync()
    {
        await _customerDisplay.PreviewAsync();
        RefreshDisplayHint();
        StatusMessage = _customerDisplay.StatusHint;
        _toast.Show(StatusMessage);
    }

    [RelayCommand]
    private void SetPowerMode(string? mode)
    {
        // Any value other than "Shutdown", in any letter case and including null, selects Sleep.
        // Both flags are raised because they derive from this one field.
        PowerOffMode = string.Equals(mode, "Shutdown", StringComparison.OrdinalIgnoreCase) ? "Shutdown" : "Sleep";
        OnPropertyChanged(nameof(IsPowerSleep));
        OnPropertyChanged(nameof(IsPowerShutdown));
    }

    [RelayCommand]
    private void TogglePayMethod(SettingsPaymentRow? row)
    {
        if (row is null)
            return;
        // The last enabled pay method cannot be turned off, so at least one stays available for
        // selling.
        if (row.IsEnabled && PayRows.Count(p => p.IsEnabled) <= 1)
        {
            StatusMessage = "Keep at least one pay method on Sell.";
            return;
        }
        row.IsEnabled = !row.IsEnabled;
    }

    [RelayCommand]
    private void AddHoliday()
    {
        // The MM/dd/yyyy form the box is filled with is tried first, then the current culture. An
        // existing holiday on the same calendar day is renamed instead of duplicated.
        if (!DateTime.TryParseExact(HolidayDateText, "MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date)
            && !DateTime.TryParse(HolidayDateText, out date))
        {
            StatusMessage = "Use a date like 12/25/2026.";
            return;
        }

        // A blank name becomes "Closed".
        string name = string.IsNullOrWhiteSpace(HolidayNameText) ? "Closed" : HolidayNameText.Trim();
        // Matching is by calendar day only, so a second entry for the same day renames the
        // existing holiday.
        var existing = Holidays.FirstOrDefault(h => h.Date.Date == date.Date);
        if (existing is not null)
        {
            existing.Name = name;
            StatusMessage = "Updated " + existing.DateLabel + ".";
            RefreshHoursHint();
            return;
        }

        // The time part is stripped so later same-day matches compare equal. The label uses the
        // current culture's day and month names.
        Holidays.Add(new SettingsHolidayRow
        {
            Date = date.Date,
            DateLabel = date.ToString("ddd MMM d, yyyy"),
            Name = name,
        });
        // The list is re-sorted after each add, and HasHolidays is raised because the list may
        // have been empty before.
        SortHolidays();
        OnPropertyChanged(nameof(HasHolidays));
        StatusMessage = name + " added as a closed date.";
        RefreshHoursHint();
    }

    [RelayCommand]
    private void RemoveHoliday(SettingsHolidayRow? row)
    {
        if (row is null)
            return;
        // Removing the last holiday changes HasHolidays, so it is raised after every removal.
        Holidays.Remove(row);
        OnPropertyChanged(nameof(HasHolidays));
        RefreshHoursHint();
    }

    [RelayCommand]
    private void TestPowerSoon()
    {
        // The test uses whatever power settings are already applied; unsaved form changes are not
        // used.
        _power.TestInOneMinute();
        StatusMessage = "This PC will sleep or shut down in about one minute. Save first if you changed times.";
        _toast.Show("Power-off test starts in one minute.");
    }

    [RelayCommand]
    private void OpenAssignedAccess() => _power.OpenAssignedAccessSettings();

    [RelayCommand]
    private void OpenBilling() => _billing.Open(null);


    [RelayCommand]
    private void OpenRegister() => _navigation.NavigateTo<CloudRegisterViewModel>();

    [RelayCommand]
    private async Task RefreshSmsCreditAsync()
    {
        string? token = _session.AuthToken;
        // Tester stores and sessions without a token skip the wallet call and show the general
        // summary.
        if (StoreTesterAccounts.IsTesterStore(CloudStoreId) || string.IsNullOrWhiteSpace(token))
        {
            SmsCreditUsageSummary = "200 free on new accounts · buy more at pos-vendor.example";
            return;
        }

        try
        {
            SmsStoreWalletClient.SmsWalletSnapshot? wallet = await _sms.GetWalletAsync(token);
            // A missing wallet or a failed request shows the same general summary instead of a
            // credit count.
            if (wallet is null)
            {
                SmsCreditUsageSummary = "200 free on new accounts · buy more at pos-vendor.example";
                return;
            }

            // Zero or negative credits read as 0. Other counts use N0 grouping, so 1200 shows as
            // "1,200".
            SmsCreditUsageSummary = wallet.CreditsRemaining <= 0
                ? "0 credits left · 200 free on new accounts · buy at pos-vendor.example"
                : $"{wallet.CreditsRemaining:N0} credits left · 200 free on new accounts · buy at pos-vendor.example";
        }
        catch
        {
            SmsCreditUsageSummary = "200 free on new accounts · buy more at pos-vendor.example";
        }
    }

    [RelayCommand]
    private void BuySmsCredit() => _billing.OpenSmsPurchase();

    [RelayCommand]
    private void OpenSetup() => _navigation.NavigateTo<SetupGuideViewModel>();

    [RelayCommand]
    private async Task SyncStationsAsync()
    {
        StatusMessage = "Syncing stations on this Wi‑Fi…";
        await _sync.SyncNowAsync();
        RefreshStations();
        // The status shown comes from the station service after the sync and the list refresh.
        StatusMessage = _stations.StatusText;
        _toast.Show(StatusMessage);
    }

    [RelayCommand]
    private void SelectCloudPayrollSchedule(string? value)
    {
        // The normalized value is stored and the chip bindings are raised so the selected chip
        // updates.
        CloudPayrollPushSchedule = CloudPayrollPushSchedules.Normalize(value);
        NotifyPayrollChips();
    }

    [RelayCommand]
    private void SelectCloudPayrollPeriod(string? value)
    {
        CloudPayrollPeriodMode = CloudPayrollPeriodModes.Normalize(value);
        NotifyPayrollChips();
    }

    [RelayCommand]
    private async Task PushCloudPayrollNowAsync()
    {
        if (!_auth.CanOpenSettings)
            return;
        if (!SubscriptionUiGate.EnsureMutation("Settings"))
            return;

        // The form is saved first so the push uses the values now on screen; the labor status is
        // refreshed before the result is shown.
        var s = await _settings.GetAsync();
        ApplyForm(s);
        await PersistSettingsAsync(s);
        StatusMessage = "Pushing labor package…";
        (bool ok, string message) = await _cloudPayroll.PushNowAsync();
        await RefreshLaborStatusAsync();
        StatusMessage = ok ? "Labor push OK: " + message : "Labor push failed: " + message;
        _toast.Show(StatusMessage);
    }

    [RelayCommand]
    private void UseDocumentsBackup()
    {
        // Only the form field changes; the backup folder is stored only when settings are saved.
        BackupFolder = PosPaths.DefaultBackupFolder;
        StatusMessage = "Backup folder set to " + BackupFolder;
    }
}
