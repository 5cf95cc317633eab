/*
 * Backs the settings screen's storefront, label, backup, transfer and display sections by moving
 * values between stored salon settings and bound view properties. LoadLabels copies stored values
 * into the properties, and CaptureLabelOptions reads the label ones back into an options object.
 * RefreshLabelPreview normalizes that object, sizes and renders a sample label, and writes hint
 * text. The shared _loading flag stops preview refreshes while a load is in progress. The Notify
 * methods raise change events for the derived chip properties so the bound controls redraw.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Services;
using dalsaNo.Services.Subscription;

namespace dalsaNo.ViewModels;

public partial class SettingsViewModel
{
	[RelayCommand]
	private async Task PublishStorefrontNowAsync()
	{
		// A failed permission check returns without any message, while the subscription gate is
		// handed the section name "Settings".
		if (!_auth.CanOpenSettings)
			return;

		if (!SubscriptionUiGate.EnsureMutation("Settings"))
			return;

		// The form is applied to freshly read settings and saved, and category descriptions are
		// synced, before publishing, so the publish uses what is on screen rather than the last
		// saved state.
		var s = await _settings.GetAsync();
		ApplyForm(s);
		await PersistSettingsAsync(s);
		await SyncCategoryDescriptionsAsync();

		StatusMessage = "Checking the last publish…";
		// Passing default as the cancellation token means this publish cannot be cancelled from
		// here.
		var (ok, message) = await _storefront.PublishNowAsync(default);
		// Settings are reloaded after the publish, and the outcome message is written only after
		// that reload.
		await LoadAsync();
		StatusMessage = ok ? $"Website OK: {message}" : $"Website publish failed: {message}";
		_toast.Show(StatusMessage);
	}

	[RelayCommand]
	private void OpenStorefrontSite()
	{
		// An explicit public URL wins after trimming; otherwise the URL is derived from the slug,
		// and if both are blank the user is told to set a slug instead.
		var url = string.IsNullOrWhiteSpace(StorefrontPublicUrl)
			? Helpers.StorefrontSlug.PublicUrl(StorefrontSlug)
			: StorefrontPublicUrl.Trim();
		if (string.IsNullOrWhiteSpace(url))
		{
			StatusMessage = "Set a website slug, Save, then Publish catalog.";
			return;
		}

		try
		{
			// With UseShellExecute set, the URL is handed to the operating system's default
			// handler; a launch failure shows the exception text rather than throwing.
			Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
			StatusMessage = url;
		}
		catch (Exception ex)
		{
			StatusMessage = ex.Message;
		}
	}

	private void LoadLabels(SalonSettings settings)
	{
		// Label fields come through the label service's FromSettings, while the other sections
		// copy stored settings directly.
		var options = _labels.FromSettings(settings);
		LabelPrinterName = options.PrinterName;
		LabelType = options.Type;
		LabelSize = options.Size;
		LabelDesign = options.Design;
		LabelBarcodeFormat = options.BarcodeFormat;
		LabelBarcodesPerFace = options.BarcodesPerFace;
		LabelCopies = options.Copies;
		LabelQuantityText = LabelCopies.ToString();
		LabelShowStoreName = options.ShowStoreName;
		LabelShowProductName = options.ShowProductName;
		LabelShowPrice = options.ShowPrice;
		LabelShowSku = options.ShowSku;
		LabelShowBarcodeText = options.ShowBarcodeText;
		PhotoRoomApiKey = settings.PhotoRoomApiKey ?? string.Empty;
		PhotoRoomRemoveBackground = settings.PhotoRoomRemoveBackground;
		KickDrawer = settings.KickDrawer;
		ManagerPinRequired = settings.ManagerPinRequired;
		// The "0.##" format shows 12.5 as "12.5" and 10 as "10".
		CashierDiscountCapText = settings.CashierDiscountCapPercent.ToString("0.##");
		SmsReceiptAsk = settings.SmsReceiptAsk;
		ReceiptCodeFormat = ReceiptTicketCodes.Normalize(settings.ReceiptCodeFormat);
		BackupEnabled = settings.BackupEnabled;
		BackupFolder = string.IsNullOrWhiteSpace(settings.BackupFolder)
			? PosPaths.DefaultBackupFolder
			: settings.BackupFolder;
		// With no stored status the text is "No backup yet." even if a time exists; with both, it
		// reads "status · local time".
		BackupLastText = string.IsNullOrWhiteSpace(settings.BackupLastStatus)
			? "No backup yet."
			: settings.BackupLastUtc is { } lastBackup
				? $"{settings.BackupLastStatus} · {lastBackup.ToLocalTime():g}"
				: settings.BackupLastStatus;

		// Transfer fields are filled only when blank, so values the user already typed survive a
		// reload.
		if (string.IsNullOrWhiteSpace(TransferStoreId))
			TransferStoreId = settings.CloudSalonId ?? string.Empty;
		if (string.IsNullOrWhiteSpace(TransferUsername))
			TransferUsername = settings.CloudPayrollUsername ?? string.Empty;
		if (string.IsNullOrWhiteSpace(TransferPhone))
			TransferPhone = settings.CloudPayrollPhone ?? string.Empty;

		// Chip states depend on the values just set, so their change events are raised last.
		NotifyLabelVisuals();
	}

	private ProductLabelOptions CaptureLabelOptions()
	{
		return new ProductLabelOptions
		{
			PrinterName = SelectedLabelPrinter?.Name ?? LabelPrinterName,
			Type = LabelType,
			Size = LabelSize,
			Design = LabelDesign,
			BarcodeFormat = LabelBarcodeFormat,
			BarcodesPerFace = LabelBarcodesPerFace,
			Copies = ReadLabelQuantity(),
			ShowStoreName = LabelShowStoreName,
			ShowProductName = LabelShowProductName,
			ShowPrice = LabelShowPrice,
			ShowSku = LabelShowSku,
			ShowBarcodeText = LabelShowBarcodeText
		};
	}

	private void RefreshLabelPreview()
	{
		// Values are being assigned one by one during load, so previews would be built from
		// half-loaded state.
		if (_loading)
			return;

		NotifyLabelVisuals();
		var options = CaptureLabelOptions();
		// Normalize runs before Paper so the sheet size comes from corrected options.
		options.Normalize();
		var (labelWidthHundredths, labelHeightHundredths) = ProductLabelOptions.Paper(options);
		var widthIn = labelWidthHundredths / 100.0;
		var heightIn = labelHeightHundredths / 100.0;
		var combo = options.Columns > 1;
		// Multi-column sheets scale by 0.95 within 280–560, and single labels by 1.15 within
		// 160–360; a 200-hundredths single label gives 230, and a 400-hundredths combo sheet gives
		// 380.
		LabelPreviewWidth = Math.Clamp(labelWidthHundredths * (combo ? 0.95 : 1.15), combo ? 280 : 160, combo ? 560 : 360);
		LabelPreviewHeight = Math.Clamp(labelHeightHundredths * 1.15, 80, 240);

		// The preview uses a sample product built from settings that carry only the current store
		// name.
		var sample = new SalonSettings { SalonName = StoreName };
		try
		{
			var p = _labels.Sample(sample);
			LabelPreview = _labels.RenderPreview(p, options);
			// Columns are floored at 1, so a zero column count still yields a single-label
			// description.
			var cols = Math.Max(1, options.Columns);
			var barcodes = ProductLabelLayout.BarcodesOnEachFace(options);
			var perFace = cols > 1
				? $"{cols} full labels side by side"
				: barcodes <= 1
					? "1 barcode"
					: $"{barcodes} barcodes on one label";
			var qty = ReadLabelQuantity();
			var printTotal = qty * cols;
			// With 3 columns and 10 sheets the hint reads "10 sheets prints 30 labels".
			LabelQuantityHint = cols > 1
				? $"{cols} labels on each sheet. {qty} sheets prints {printTotal} labels. 240 on hand is {ProductLabelLayout.SheetsForQuantity(240, cols)} sheets."
				: $"{qty} sheets prints {printTotal} labels.";
			var sheetLine = $"{widthIn:0.##} × {heightIn:0.##} in sheet";
			var hint = $"{ProductLabelTypes.Display(options.Type)} · {ProductLabelSizes.Display(options.Size)} · {perFace} · {sheetLine}";
			LabelPreviewHint = string.IsNullOrWhiteSpace(options.PrinterName) ? $"{hint} · pick a printer to print" : $"{hint} · {options.PrinterName}";
		}
		catch (Exception ex)
		{
			// Any rendering or layout failure clears the image and shows the error as the hint
			// instead of propagating.
			LabelPreview = null;
			LabelPreviewHint = ex.Message;
		}
	}

	private void NotifyLabelVisuals()
	{
		OnPropertyChanged(nameof(IsLabelTypeSingle));
		OnPropertyChanged(nameof(IsLabelTypeTwin));
		OnPropertyChanged(nameof(IsLabelTypeHangTag));
		OnPropertyChanged(nameof(IsLabelTypeWrap));
		OnPropertyChanged(nameof(IsLabelBarcodes1));
		OnPropertyChanged(nameof(IsLabelBarcodes2));
		OnPropertyChanged(nameof(IsLabelBarcodes3));
		OnPropertyChanged(nameof(IsLabelSize15));
		OnPropertyChanged(nameof(IsLabelSize2));
		OnPropertyChanged(nameof(IsLabelSize225));
		OnPropertyChanged(nameof(IsLabelSize3));
		OnPropertyChanged(nameof(IsLabelSize4));
		OnPropertyChanged(nameof(IsLabelClassic));
		OnPropertyChanged(nameof(IsLabelCompact));
		OnPropertyChanged(nameof(IsLabelShelf));
		OnPropertyChanged(nameof(IsLabelJewelry));
		OnPropertyChanged(nameof(IsLabelCode128));
		OnPropertyChanged(nameof(IsLabelCode39));
		OnPropertyChanged(nameof(IsLabelUpc));
		OnPropertyChanged(nameof(IsLabelEan));
		OnPropertyChanged(nameof(IsLabelQr));
	}

	private int ReadLabelQuantity()
	{
		// A typed positive number is clamped, so "5000" becomes 2000; text like "0" or "abc" falls
		// back to LabelCopies, where 0 becomes 1 and a negative value clamps to 1.
		if (int.TryParse((LabelQuantityText ?? string.Empty).Trim(), out var typed) && typed > 0)
			return Math.Clamp(typed, 1, 2000);
		return Math.Clamp(LabelCopies == 0 ? 1 : LabelCopies, 1, 2000);
	}

	private async Task RefreshLaborStatusAsync()
	{
		var s = await _settings.GetAsync();
		CloudPayrollLastPushText = FormatLaborStatus(s);
	}

	/// <summary>
	/// A push time shows "local time · status" even when the status is blank; with no time, the
	/// status or a placeholder is shown.
	/// </summary>
	private static string FormatLaborStatus(SalonSettings s) =>
		s.CloudPayrollLastPushUtc is { } when
			? $"{when.ToLocalTime():g} · {s.CloudPayrollLastPushStatus}"
			: string.IsNullOrWhiteSpace(s.CloudPayrollLastPushStatus)
				? "No labor push yet."
				: s.CloudPayrollLastPushStatus;

	/// <summary>
	/// Returns the first value that is not null or whitespace, trimmed, or an empty string when
	/// none is.
	/// </summary>
	private static string FirstNonEmpty(params string[] values)
	{
		foreach (var value in values)
			if (!string.IsNullOrWhiteSpace(value))
				return value.Trim();
		return string.Empty;
	}

	private void NotifyPayrollChips()
	{
		OnPropertyChanged(nameof(IsPayrollScheduleDayClose));
		OnPropertyChanged(nameof(IsPayrollScheduleNightly));
		OnPropertyChanged(nameof(IsPayrollScheduleManual));
		OnPropertyChanged(nameof(IsPayrollPeriodWeekly));
		OnPropertyChanged(nameof(IsPayrollPeriodBiweekly));
		OnPropertyChanged(nameof(IsPayrollPeriodMonthly));
	}

	private void NotifyTransferChips()
	{
		OnPropertyChanged(nameof(IsExportPackage));
		OnPropertyChanged(nameof(IsExportJson));
		OnPropertyChanged(nameof(IsExportCsv));
		OnPropertyChanged(nameof(IsExportSqlite));
		OnPropertyChanged(nameof(IsTransferCloud));
		OnPropertyChanged(nameof(IsTransferSql));
		OnPropertyChanged(nameof(IsTransferMySql));
		OnPropertyChanged(nameof(IsTransferDatabase));
		OnPropertyChanged(nameof(IsTransferSqliteFile));
		OnPropertyChanged(nameof(TransferDatabaseHostLabel));
		OnPropertyChanged(nameof(IsSqlWindowsAuth));
		OnPropertyChanged(nameof(IsSqlPasswordAuth));
		OnPropertyChanged(nameof(ShowTransferSqlLoginFields));
		OnPropertyChanged(nameof(HasRemoteTables));
		OnPropertyChanged(nameof(HasRemoteDatabases));
		OnPropertyChanged(nameof(HasSelectedRemoteDatabase));
		OnPropertyChanged(nameof(CanOpenRemoteImport));
	}

	private void RefreshDisplayHint()
	{
		var count = _customerDisplay.ScreenCount;
		// A count of 0 or 1 both produce the single-screen advice.
		var hint = count <= 1
			? "This PC currently has 1 screen. Extend a second monitor in Windows (not Duplicate)."
			: $"This PC sees {count} screens. The customer window uses the extra monitor.";
		CustomerDisplayHint = string.IsNullOrWhiteSpace(_customerDisplay.StatusHint)
			? hint
			: $"{_customerDisplay.StatusHint} {hint}";
	}

	/// <summary>
	/// Each holiday becomes an override with a yyyy-MM-dd date and the fixed day type "HOLIDAY".
	/// </summary>
	private string BuildHolidayJson()
	{
		var schedule = new BusinessHoursSchedule
		{
			Holidays = Holidays.Select(h => new HolidayHoursOverride
			{
				Date = h.Date.ToString("yyyy-MM-dd"),
				Name = h.Name,
				DayType = "HOLIDAY"
			}).ToList()
		};
		return schedule.ToHolidayJson();
	}

	private void SortHolidays()
	{
		// ToList materializes the ordering before Clear, because the lazy OrderBy would otherwise
		// read an already emptied collection; the collection is refilled in place rather than
		// replaced, and equal dates keep their existing order.
		var sorted = Holidays.OrderBy(h => h.Date).ToList();
		Holidays.Clear();
		foreach (var h in sorted)
			Holidays.Add(h);
	}
}
