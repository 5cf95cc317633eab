/*
 * Drives a four-step first-run setup for a retail register: store profile, staff, catalog, then
 * scan camera and receipt printer. On construction it loads saved settings and onboarding flags
 * and opens the first unfinished step. Each step's command records completion both in the
 * first-run store and in this view model's flags. CurrentStep drives all step-dependent display
 * text, and entering the hardware step reloads the printer and camera lists. The catalog download
 * command chains confirm dialogs, a fresh download or a saved resume file, an import, and an
 * optional empty-shelf load, all sharing one catalog work session for progress, stop and quit
 * handling.
 */
using System;
using System.Collections.ObjectModel;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Configuration;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services;
using dalsaNo.Services.Interfaces;
using dalsaNo.Services.Onboarding;
using dalsaNo.ViewModels.Base;

namespace dalsaNo.ViewModels;

public partial class SetupGuideViewModel : ViewModelBase
{
    /// <summary>
    /// Used as the initial footer, and again by LoadAsync when the saved settings have no footer
    /// (null).
    /// </summary>
    private const string DefaultReceiptFooter = "Thank you for shopping with us!";
    /// <summary>
    /// Shown as the count line during download, because download progress reports only a percent
    /// and no product counts.
    /// </summary>
    private const string DownloadingCountText = "The file is downloading. The product count starts when it is saved into the cache.";

    private readonly ISalonSettingsRepository _settings;
    private readonly SalonCheckinApiOptions _apiOptions;
    private readonly INavigationService _navigation;
    private readonly FirstRunOnboardingStore _firstRun;
    private readonly IAppToastService _toast;
    private readonly IAuthService _auth;
    private readonly MainViewModel _main;
    private readonly SampleDataService _sampleData;
    private readonly IProductCatalogIoService _catalogIo;
    private readonly IManufacturerCatalogClient _manufacturer;
    private readonly IBarcodeCameraService _camera;
    private readonly MotionOptions _motionOptions;
    /// <summary>
    /// Shared session for long catalog work: Begin and End bracket each run, and its Token,
    /// StopRequested and QuitConfirmed are checked after each awaited stage.
    /// </summary>
    private readonly CatalogWorkSession _catalogWork;
    private readonly IKioskConfirmService _confirm;

    /// <summary>
    /// Step index 0 to 3; changes reach the derived step properties only through
    /// OnCurrentStepChanged.
    /// </summary>
    [ObservableProperty]
    private int _currentStep;

    [ObservableProperty]
    private string _salonName = string.Empty;

    [ObservableProperty]
    private string _cloudSalonId = string.Empty;

    [ObservableProperty]
    private string _phone = string.Empty;

    [ObservableProperty]
    private string _address = string.Empty;

    [ObservableProperty]
    private string _openTime = "09:00 AM";

    [ObservableProperty]
    private string _closeTime = "07:00 PM";

    [ObservableProperty]
    private decimal _taxRate;

    [ObservableProperty]
    private string _receiptFooter = DefaultReceiptFooter;

    [ObservableProperty]
    private string _receiptPrinterName = string.Empty;

    [ObservableProperty]
    private bool _profileDone;

    [ObservableProperty]
    private bool _staffDone;

    [ObservableProperty]
    private bool _servicesDone;

    [ObservableProperty]
    private bool _optionalDone;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isCatalogBusy;

    [ObservableProperty]
    private int _catalogBusyPercent;

    [ObservableProperty]
    private string _catalogBusyCountText = string.Empty;

    [ObservableProperty]
    private string _busyMessage = string.Empty;

    /// <summary>
    /// Starts true, but the constructor replaces it with the stored preference.
    /// </summary>
    [ObservableProperty]
    private bool _includeSampleData = true;

    [ObservableProperty]
    private bool _hasSampleData;

    [ObservableProperty]
    private bool _printerTested;

    [ObservableProperty]
    private bool _cameraSelected;

    [ObservableProperty]
    private string _printerTestMessage = string.Empty;

    [ObservableProperty]
    private string _cameraTestMessage = string.Empty;

    /// <summary>
    /// Null when no camera is listed; SaveCamera refuses to save in that case.
    /// </summary>
    [ObservableProperty]
    private CameraChoice _selectedCamera;

    /// <summary>
    /// Rebuilt by RefreshHardwareLists with an empty first entry meaning "no printer", followed by
    /// the system's installed printers.
    /// </summary>
    public ObservableCollection<string> InstalledPrinters { get; } = new();

    public ObservableCollection<CameraChoice> Cameras { get; } = new();

    public SetupGuideViewModel(
        ISalonSettingsRepository settings,
        SalonCheckinApiOptions apiOptions,
        INavigationService navigation,
        FirstRunOnboardingStore firstRun,
        IAppToastService toast,
        IAuthService auth,
        MainViewModel main,
        SampleDataService sampleData,
        IProductCatalogIoService catalogIo,
        IManufacturerCatalogClient manufacturer,
        IBarcodeCameraService camera,
        MotionOptions motionOptions,
        CatalogWorkSession catalogWork,
        IKioskConfirmService confirm)
    {
        _settings = settings;
        _apiOptions = apiOptions;
        _navigation = navigation;
        _firstRun = firstRun;
        _toast = toast;
        _auth = auth;
        _main = main;
        _sampleData = sampleData;
        _catalogIo = catalogIo;
        _manufacturer = manufacturer;
        _camera = camera;
        _motionOptions = motionOptions;
        _catalogWork = catalogWork;
        _confirm = confirm;

        _firstRun.ConsumeSetupGuidePending();
        IncludeSampleData = _firstRun.IncludeSampleDataPreferred;
        // Fire-and-forget: the constructor returns before settings arrive, so fields show their
        // defaults until LoadAsync assigns them and sets CurrentStep.
        _ = LoadAsync();
    }

    public bool IsProfileStep => CurrentStep == 0;

    public bool IsStaffStep => CurrentStep == 1;

    public bool IsServicesStep => CurrentStep == 2;

    public bool IsOptionalStep => CurrentStep == 3;

    /// <summary>
    /// True once any one of these holds: desk wiring is ready in the first-run store, a camera was
    /// saved, or the printer step was saved. Being computed, it only refreshes when something
    /// raises it, as RefreshDoneFlags and DeferRegister do.
    /// </summary>
    public bool CanFinishRegister => _firstRun.IsDeskWiringReady || CameraSelected || PrinterTested;

    /// <summary>
    /// Any index past 2 falls to the camera title, matching SelectStep's clamp to 3.
    /// </summary>
    public string StepTitle => CurrentStep switch
    {
        0 => "This store",
        1 => "Who is on the register?",
        2 => "What do you sell?",
        _ => "Wire the scan camera",
    };

    public string StepSubtitle => CurrentStep switch
    {
        0 => "Store name, hours, tax, and the receipt footer customers see.",
        1 => "Owner PIN is 1000. Add cashiers with their own passcodes.",
        2 => "Load a demo catalog, or open Inventory and add SKUs now.",
        _ => "Pick the camera used for scan-to-sale. Receipt printer is optional.",
    };

    /// <summary>
    /// Shown one-based, so CurrentStep 2 reads "Step 3 of 4".
    /// </summary>
    public string StepProgressText => $"Step {CurrentStep + 1} of 4 · retail register";

    public string ContinueText => CurrentStep switch
    {
        0 => "Save & continue",
        3 => "Finish setup",
        _ => "Mark done & continue",
    };

    /// <summary>
    /// The computed step properties don't track CurrentStep themselves, so each is raised here.
    /// Clearing StatusMessage here means any message meant for the new step must be set after
    /// CurrentStep changes.
    /// </summary>
    partial void OnCurrentStepChanged(int value)
    {
        OnPropertyChanged(nameof(IsProfileStep));
        OnPropertyChanged(nameof(IsStaffStep));
        OnPropertyChanged(nameof(IsServicesStep));
        OnPropertyChanged(nameof(IsOptionalStep));
        OnPropertyChanged(nameof(StepTitle));
        OnPropertyChanged(nameof(StepSubtitle));
        OnPropertyChanged(nameof(StepProgressText));
        OnPropertyChanged(nameof(ContinueText));
        StatusMessage = string.Empty;

        // Re-enumerates devices on entering the hardware step, so a camera or printer attached
        // after load appears.
        if (value == 3)
            RefreshHardwareLists();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        var settings = await _settings.GetAsync();
        SalonName = settings.SalonName;
        // The saved id wins; if blank, the configured API id is used; both blank give an empty
        // string.
        CloudSalonId = FirstNonEmpty(settings.CloudSalonId, _apiOptions.SalonId);
        Phone = settings.Phone ?? string.Empty;
        Address = settings.Address ?? string.Empty;
        TaxRate = settings.TaxRatePercent;
        ReceiptFooter = settings.ReceiptFooter ?? DefaultReceiptFooter;
        ReceiptPrinterName = settings.ReceiptPrinterName ?? string.Empty;
        // Stored times are shown as AM/PM text; SaveProfileAsync parses them back.
        OpenTime = BusinessHoursSchedule.FormatAmPm(settings.OpenTime);
        CloseTime = BusinessHoursSchedule.FormatAmPm(settings.CloseTime);
        HasSampleData = await _sampleData.HasSampleDataAsync(default);

        RefreshDoneFlags();
        RefreshHardwareLists();

        // Resumes at the first step the first-run store lists as unfinished; with all three done
        // it lands on the hardware step. Setting the same value again raises no change, so
        // OnCurrentStepChanged runs only when the step actually moves.
        if (!_firstRun.ProfileDone)
            CurrentStep = 0;
        else if (!_firstRun.StaffDone)
            CurrentStep = 1;
        else if (!_firstRun.ServicesDone)
            CurrentStep = 2;
        else
            CurrentStep = 3;
    }

    [RelayCommand]
    private async Task ContinueStepAsync()
    {
        // Step 0 saves the profile, which advances only on a valid save; steps 1 and 2 mark done
        // and advance; any other step finishes the guide.
        switch (CurrentStep)
        {
            case 0:
                await SaveProfileAsync();
                break;
            case 1:
                MarkStaffDone();
                break;
            case 2:
                MarkServicesDone();
                break;
            default:
                Finish();
                break;
        }
    }

    [RelayCommand]
    private void SelectStep(object step)
    {
        // Accepts any parameter whose ToString parses as an int, such as a XAML string "2".
        // Out-of-range values are clamped ("7" gives step 3), and null or non-numeric input is
        // ignored.
        if (int.TryParse(step?.ToString(), out var index))
            CurrentStep = Math.Clamp(index, 0, 3);
    }

    [RelayCommand]
    private async Task SaveProfileAsync()
    {
        // The finally block clears IsBusy on every exit, including the early return for a blank
        // name.
        IsBusy = true;
        try
        {
            // A blank name leaves the step where it is and saves nothing.
            if (string.IsNullOrWhiteSpace(SalonName))
            {
                StatusMessage = "Store name is required.";
                return;
            }

            // Reads fresh settings and overwrites only the profile fields, so values such as the
            // receipt printer name are kept.
            var settings = await _settings.GetAsync();
            settings.SalonName = SalonName.Trim();
            settings.Phone = Phone.Trim();
            settings.Address = Address.Trim();
            settings.TaxRatePercent = TaxRate;
            settings.ReceiptFooter = ReceiptFooter.Trim();
            // A blank store id doesn't erase one already stored.
            if (!string.IsNullOrWhiteSpace(CloudSalonId))
                settings.CloudSalonId = CloudSalonId.Trim();
            // Times that fail to parse keep the stored values, and no message says so.
            if (BusinessHoursSchedule.TryParseTime(OpenTime, out var open))
                settings.OpenTime = open;
            if (BusinessHoursSchedule.TryParseTime(CloseTime, out var close))
                settings.CloseTime = close;

            await _settings.UpdateAsync(settings);
            // Pushes the new name to the main view model so the shell shows it at once.
            _main.SalonName = settings.SalonName;
            _firstRun.SetIncludeSampleDataPreferred(IncludeSampleData);
            _firstRun.MarkProfileDone();
            ProfileDone = true;
            // The step advances before the sample install, so the status set below survives the
            // clear in OnCurrentStepChanged.
            CurrentStep = 1;

            // Installs samples only when opted in and none exist yet, so saving twice doesn't
            // install twice.
            if (IncludeSampleData && !HasSampleData)
            {
                var sample = await _sampleData.InstallAsync(default);
                HasSampleData = await _sampleData.HasSampleDataAsync(default);
                StatusMessage = sample.Message;
            }
            else
            {
                StatusMessage = "Store profile saved.";
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void OpenStaff()
    {
        // Leaves the guide for the staff screen without marking the step done.
        _navigation.NavigateTo<EmployeeViewModel>();
        _main.RefreshChrome();
        StatusMessage = "Add cashiers, then tap Continue setup in the banner.";
    }

    [RelayCommand]
    private void MarkStaffDone()
    {
        _firstRun.MarkStaffDone();
        StaffDone = true;
        CurrentStep = 2;
        // Set after CurrentStep so OnCurrentStepChanged doesn't wipe it.
        StatusMessage = "Staff step saved. Owner PIN is 1000 until you change it.";
    }

    [RelayCommand]
    private void OpenCatalog()
    {
        _navigation.NavigateTo<InventoryViewModel>();
        _main.RefreshChrome();
    }

    [RelayCommand]
    private async Task InstallSampleAsync()
    {
        // HasSampleData is re-queried instead of read from the result. Only a successful install
        // marks the catalog step done, and the step doesn't advance.
        var result = await _sampleData.InstallAsync(default);
        HasSampleData = await _sampleData.HasSampleDataAsync(default);
        StatusMessage = result.Message;

        if (result.Success)
        {
            _firstRun.MarkServicesDone();
            ServicesDone = true;
        }
    }

    [RelayCommand]
    private async Task RemoveSampleDataAsync()
    {
        // Removing samples leaves the catalog step marked done.
        var result = await _sampleData.RemoveAsync(default);
        HasSampleData = await _sampleData.HasSampleDataAsync(default);
        StatusMessage = result.Message;
    }

    [RelayCommand]
    private void MarkServicesDone()
    {
        _firstRun.MarkServicesDone();
        ServicesDone = true;
        CurrentStep = 3;
        // Refreshed here too, because OnCurrentStepChanged skips the refresh when the guide is
        // already on step 3.
        RefreshHardwareLists();
        StatusMessage = "Catalog step saved. You can add SKUs anytime from Inventory.";
    }

    [RelayCommand]
    private async Task SavePrinterAsync()
    {
        var settings = await _settings.GetAsync();
        // A blank choice is stored as null, meaning no printer. The footer is saved along with it.
        settings.ReceiptPrinterName = string.IsNullOrWhiteSpace(ReceiptPrinterName) ? null : ReceiptPrinterName.Trim();
        settings.ReceiptFooter = ReceiptFooter.Trim();
        await _settings.UpdateAsync(settings);

        // Marked tested even with no printer chosen, so choosing none still satisfies
        // CanFinishRegister.
        _firstRun.MarkDeskPrinterTested();
        PrinterTested = true;
        PrinterTestMessage = string.IsNullOrWhiteSpace(ReceiptPrinterName)
            ? "No printer selected — receipts stay on screen."
            : "Saved " + ReceiptPrinterName + ".";
        RefreshDoneFlags();
    }

    [RelayCommand]
    private void SaveCamera()
    {
        if (SelectedCamera is null)
        {
            CameraTestMessage = "Pick a camera, or skip this step.";
            return;
        }

        // The choice goes both to the live camera service and to MotionOptionsStore.
        _camera.SetPreferredCamera(SelectedCamera.Index, SelectedCamera.Name);
        MotionOptionsStore.SaveCamera(_motionOptions, SelectedCamera.Index, SelectedCamera.Name);
        _firstRun.MarkDeskCameraSelected();
        CameraSelected = true;
        CameraTestMessage = "Scan-to-sale will use " + SelectedCamera.Name + ".";
        RefreshDoneFlags();
    }

    [RelayCommand]
    private async Task DownloadManufacturerCacheAsync()
    {
        // Ignored while busy, which covers a profile save and any catalog run, since
        // ShowCatalogWaitAsync sets IsBusy.
        if (IsBusy)
            return;

        var choice = await _confirm.ChooseAsync(
            "Which cache do you want?",
            "Public cache is the shared manufacturer file for every store. This store's catalog is the CSV exported for the store name and store ID above.",
            "Public cache",
            "This store",
            "Cancel",
            default);
        if (choice == KioskConfirmResult.Dismissed)
            return;

        // Yes means the public cache, No means this store's catalog, and Dismissed cancels.
        var storeCatalog = choice == KioskConfirmResult.No;
        // Both values are passed to the store download, so both are required.
        if (storeCatalog && (string.IsNullOrWhiteSpace(SalonName) || string.IsNullOrWhiteSpace(CloudSalonId)))
        {
            StatusMessage = "Enter this store's name and store ID to download its catalog.";
            return;
        }

        var resume = false;
        // A resume file exists from an earlier load: Yes continues from CatalogResume.Path, and
        // "Download again" fetches a fresh file.
        if (CatalogResume.Exists)
        {
            var resumeChoice = await _confirm.ChooseAsync(
                "Continue catalog load",
                "A catalog load was saved on this register. Continue that file? Products already written are kept either way.",
                "Continue",
                "Download again",
                "Cancel",
                default);
            if (resumeChoice == KioskConfirmResult.Dismissed)
                return;
            resume = resumeChoice == KioskConfirmResult.Yes;
        }

        try
        {
            // Set only for a fresh download; the inner finally deletes it whatever the import
            // outcome.
            string tempDownload = null;
            string importPath;

            if (resume)
            {
                importPath = CatalogResume.Path;
            }
            else
            {
                // Progress<T> posts its callbacks to the context it was created on, so these
                // property writes run on the UI thread.
                var downloadProgress = new Progress<int>(percent =>
                {
                    CatalogBusyPercent = percent;
                    CatalogBusyCountText = DownloadingCountText;
                });

                await ShowCatalogWaitAsync("Downloading the catalog. This can take a few minutes.");
                CatalogBusyCountText = DownloadingCountText;

                var (ok, message, path) = storeCatalog
                    ? await _manufacturer.DownloadAsync(CloudSalonId, SalonName, _catalogWork.Token, downloadProgress)
                    : await _manufacturer.DownloadPublicAsync(_catalogWork.Token, downloadProgress);

                // On stop or quit after download it returns quietly, before any resume record is
                // kept; the outer finally ends the session.
                if (_catalogWork.QuitConfirmed || _catalogWork.StopRequested)
                    return;

                if (!ok || string.IsNullOrWhiteSpace(path))
                {
                    StatusMessage = message;
                    _toast.Show(message);
                    return;
                }

                // The resume record is written before import, so a stopped or failed import can be
                // continued later.
                CatalogResume.Keep(path);
                tempDownload = path;
                importPath = CatalogResume.Path;
            }

            try
            {
                await ShowCatalogWaitAsync(resume ? "Continuing the saved catalog." : "Importing the catalog into this register.");

                var importProgress = new Progress<CatalogWorkProgress>(ApplyCatalogProgress);
                var import = await _catalogIo.ImportFromFileAsync(importPath, importProgress);

                // After a confirmed quit, no message or toast is shown.
                if (_catalogWork.QuitConfirmed)
                    return;

                // A stopped import keeps the resume record, so the next run can offer Continue.
                if (import.Stopped || _catalogWork.StopRequested)
                {
                    StatusMessage = import.Summary;
                    _toast.Show(import.Summary);
                    return;
                }

                // A completed import clears the resume record even when some rows had errors; the
                // toast then shows the summary.
                CatalogResume.Clear();
                StatusMessage = import.Summary;
                _toast.Show(import.Errors.Count == 0 ? "Manufacturer cache is on this register." : import.Summary);

                // Thanks to short-circuit evaluation, the shelf is counted only when the import
                // had no errors; the offer appears only for an empty shelf.
                var offerShelf = import.Errors.Count == 0 && await _catalogIo.ShelfCountAsync() == 0;
                if (!offerShelf)
                    return;

                // Busy state and the work session end before the dialog. If the user accepts,
                // ShowCatalogWaitAsync begins a new session, and the outer finally ends whichever
                // is current.
                IsBusy = false;
                IsCatalogBusy = false;
                _catalogWork.End();

                var loadShelf = await _confirm.ConfirmAsync(
                    "Load empty shelf",
                    "Load the cache onto this empty shelf? Manufacturer names are used. A shop name is kept for search only when it belongs to that same item.",
                    "Load shelf",
                    "Not now",
                    default);
                if (!loadShelf)
                    return;

                await ShowCatalogWaitAsync("Loading the catalog onto this empty shelf.");
                var shelfProgress = new Progress<CatalogWorkProgress>(ApplyCatalogProgress);
                // Always fetches this store's catalog, whichever cache was imported. The ok flag
                // and message are discarded, and only the percent is shown while it downloads.
                var (_, _, storePath) = await _manufacturer.DownloadAsync(
                    CloudSalonId,
                    SalonName,
                    _catalogWork.Token,
                    new Progress<int>(percent => CatalogBusyPercent = percent));

                var seed = await _catalogIo.LoadEmptyShelfFromCacheAsync(storePath, shelfProgress);
                if (_catalogWork.QuitConfirmed)
                    return;

                // A failed delete is ignored and doesn't change the reported result.
                if (!string.IsNullOrWhiteSpace(storePath))
                {
                    try
                    {
                        File.Delete(storePath);
                    }
                    catch
                    {
                    }
                }

                StatusMessage = seed.Message;
                _toast.Show(seed.Message);
            }
            finally
            {
                if (!string.IsNullOrWhiteSpace(tempDownload))
                {
                    try
                    {
                        File.Delete(tempDownload);
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Token cancellation lands here: silent after a confirmed quit, otherwise the user is
            // told the load can resume.
            if (!_catalogWork.QuitConfirmed)
            {
                StatusMessage = "Catalog load stopped. Import again later to continue.";
                _toast.Show(StatusMessage);
            }
        }
        finally
        {
            // Runs on every path, including each early return above.
            IsBusy = false;
            IsCatalogBusy = false;
            _catalogWork.End();
        }
    }

    /// <summary>
    /// Shows the wait overlay, begins the work session, then awaits an empty dispatcher job at
    /// Render priority so the overlay is drawn before long work starts. Without a WPF Application
    /// that wait is skipped.
    /// </summary>
    private async Task ShowCatalogWaitAsync(string message)
    {
        BusyMessage = message;
        CatalogBusyPercent = 0;
        CatalogBusyCountText = string.Empty;
        IsBusy = true;
        IsCatalogBusy = true;
        _catalogWork.Begin();
        StatusMessage = message;
        _toast.Show(message);

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null)
            await dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render).Task;
    }

    [RelayCommand]
    private void CancelCatalogWork()
    {
        // The message changes only when RequestStop returns true; otherwise nothing happens.
        if (!_catalogWork.RequestStop())
            return;

        BusyMessage = "Stopping the load. Products already written stay saved.";
        StatusMessage = BusyMessage;
    }

    private void ApplyCatalogProgress(CatalogWorkProgress progress)
    {
        // After a stop request, later reports are ignored, so the percent and count stay at their
        // last values.
        if (_catalogWork.StopRequested)
            return;

        CatalogBusyPercent = progress.Percent;
        // A percent of 51 or more counts as the write phase. Percent 60, Loaded 1200, Total 5000
        // gives "Written 1,200 of 5,000"; Percent 30 gives the "Reading … Not in the cache yet"
        // text. N0 separators follow the current culture.
        var writing = progress.Percent >= 51;

        // A Total of zero or less means the row count isn't known yet.
        if (progress.Total <= 0)
            CatalogBusyCountText = "Reading the catalog file…";
        else if (writing)
            CatalogBusyCountText = $"Written {progress.Loaded:N0} of {progress.Total:N0}";
        else
            CatalogBusyCountText = $"Reading {progress.Loaded:N0} of {progress.Total:N0}. Not in the cache yet.";

        // Only the import, continue or reading headlines switch to "Saving", so the empty-shelf
        // "Loading" message stays as it is.
        if (writing
            && (BusyMessage.StartsWith("Importing", StringComparison.Ordinal)
                || BusyMessage.StartsWith("Continuing", StringComparison.Ordinal)
                || BusyMessage.StartsWith("Reading", StringComparison.Ordinal)))
        {
            BusyMessage = "Saving the catalog into this register.";
        }
    }

    [RelayCommand]
    private void DeferRegister()
    {
        // Deferring marks the optional step done locally and in the store, but doesn't dismiss the
        // guide.
        _firstRun.MarkDeskWiringDeferred();
        OptionalDone = true;
        StatusMessage = "You can pick a camera later in Settings.";
        OnPropertyChanged(nameof(CanFinishRegister));
    }

    [RelayCommand]
    private void Finish()
    {
        // Every unfinished step is marked done, so skipped steps count as finished before the
        // guide is dismissed.
        if (!_firstRun.ProfileDone)
            _firstRun.MarkProfileDone();
        if (!_firstRun.StaffDone)
            _firstRun.MarkStaffDone();
        if (!_firstRun.ServicesDone)
            _firstRun.MarkServicesDone();
        if (!_firstRun.OptionalDone)
            _firstRun.MarkOptionalDone();

        _firstRun.DismissSetupGuide();
        OptionalDone = true;
        _toast.Show("Register is ready. Scan to sale from the coral button.");
        _auth.NavigateHome();
        _main.RefreshChrome();
    }

    [RelayCommand]
    private void Skip()
    {
        // Dismisses the guide without marking any step, unlike Finish.
        _firstRun.DismissSetupGuide();
        _auth.NavigateHome();
        _main.RefreshChrome();
    }

    private void RefreshDoneFlags()
    {
        // Reloads every flag from the first-run store, then raises CanFinishRegister, which
        // depends on two of them.
        ProfileDone = _firstRun.ProfileDone;
        StaffDone = _firstRun.StaffDone;
        ServicesDone = _firstRun.ServicesDone;
        OptionalDone = _firstRun.OptionalDone;
        PrinterTested = _firstRun.DeskPrinterTested;
        CameraSelected = _firstRun.DeskCameraSelected;
        OnPropertyChanged(nameof(CanFinishRegister));
    }

    private void RefreshHardwareLists()
    {
        // Remembered before the list is rebuilt and assigned again after it, so the printer choice
        // survives the Clear.
        var currentPrinter = ReceiptPrinterName;
        InstalledPrinters.Clear();
        InstalledPrinters.Add(string.Empty);
        try
        {
            // If enumeration throws, the list keeps just the empty entry.
            foreach (string printer in PrinterSettings.InstalledPrinters)
                InstalledPrinters.Add(printer);
        }
        catch
        {
        }
        ReceiptPrinterName = currentPrinter ?? string.Empty;

        // Prefers the current selection's name, else the camera name saved in motion options.
        var selectedName = SelectedCamera?.Name ?? _motionOptions.MotionCameraName;
        Cameras.Clear();
        try
        {
            foreach (var device in _camera.ListCameras())
                Cameras.Add(new CameraChoice(device.Index, device.Name));
        }
        catch
        {
        }

        // Matching goes by name (ignoring case), then by saved index, then takes the first camera,
        // and gives null when none is listed. A camera saved as "USB Cam" at index 0 but now
        // listed as "usb cam" at index 2 is still found by name.
        SelectedCamera = Cameras.FirstOrDefault(c => !string.IsNullOrWhiteSpace(selectedName) && c.Name.Equals(selectedName, StringComparison.OrdinalIgnoreCase))
            ?? Cameras.FirstOrDefault(c => c.Index == _motionOptions.MotionCameraIndex)
            ?? Cameras.FirstOrDefault();
    }

    private static string FirstNonEmpty(params string[] values)
    {
        // Returns the first non-blank value, trimmed, or empty when all are blank or null; ("", "
        // abc ") gives "abc".
        return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? string.Empty;
    }

    public sealed record CameraChoice(int Index, string Name)
    {
        /// <summary>
        /// Returns Name, so a list control without a template shows the camera's name.
        /// </summary>
        public override string ToString() => Name;
    }
}
