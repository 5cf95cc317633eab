/*
 * Drives the store-account setup screen in two modes. Create mode requests an activation SMS tied
 * to this PC's device identity, verifies it, registers the owner, logs in and registers the
 * device. Link mode verifies a login SMS and the passcode for an existing store, then either keeps
 * this PC as the main register or copies the main register's data over the LAN, falling back to a
 * cloud copy. SendOtpAsync must succeed before CreateAccountAsync or LinkExistingAsync can finish.
 * The challenge id, device-limit note and manual-Store-ID flag are fields shared between those
 * calls. Both flows end in FinishRegistrationAsync, which promotes a local owner, signs them in
 * and opens the next screen.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Configuration;
using dalsaNo.Data;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services.Interfaces;
using dalsaNo.Services.Onboarding;
using dalsaNo.Services.StationSync;
using dalsaNo.Services.Subscription;
using dalsaNo.ViewModels.Base;
using Microsoft.Extensions.DependencyInjection;

namespace dalsaNo.ViewModels;

public partial class CloudRegisterViewModel : ViewModelBase
{
    private readonly CloudRegistrationApiClient _api;
    private readonly ISalonSettingsRepository _settings;
    private readonly SalonCheckinApiOptions _apiOptions;
    private readonly SalonSubscriptionCoordinator _subscription;
    private readonly INavigationService _navigation;
    private readonly FirstRunOnboardingStore _firstRun;
    private readonly IAppToastService _toast;
    private readonly IEmployeeRepository _employees;
    private readonly IAuthService _auth;
    private readonly MainViewModel _main;
    private readonly DeviceIdentityService _devices;
    private readonly CloudSessionStore _session;
    private readonly SampleDataService _sampleData;
    private readonly SmsStoreWalletClient _sms;
    private readonly IStationSetupCloudService _setupCloud;
    private readonly IStationRoleService _stationRole;

    /// <summary>
    /// Set only by the create-mode branch of SendOtpAsync and cleared by ResetOtp.
    /// CreateAccountAsync refuses to verify while it is blank, so switching modes forces a fresh
    /// SMS request.
    /// </summary>
    private string _challengeId = string.Empty;
    private string _deviceId = string.Empty;
    /// <summary>
    /// Written by TryRegisterDeviceAsync when the cloud refuses another device, cleared when
    /// registration succeeds, and appended to the final status by FinishRegistrationAsync.
    /// </summary>
    private string _deviceLimitNote = string.Empty;
    /// <summary>
    /// Once true, renaming the salon no longer regenerates the Store ID. The shown code never sets
    /// it back to false.
    /// </summary>
    private bool _storeIdManuallyEdited;

    [ObservableProperty]
    private string _salonName = string.Empty;

    [ObservableProperty]
    private string _storeId = string.Empty;

    [ObservableProperty]
    private string _username = string.Empty;

    [ObservableProperty]
    private string _phone = string.Empty;

    [ObservableProperty]
    private string _passcode = string.Empty;

    [ObservableProperty]
    private string _confirmPasscode = string.Empty;

    [ObservableProperty]
    private string _otpCode = string.Empty;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _isOtpSent;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _title = "Create store account";

    [ObservableProperty]
    private string _subtitle = "One-time setup for your store";

    [ObservableProperty]
    private bool _isFirstRun;

    [ObservableProperty]
    private bool _isLinkMode;

    [ObservableProperty]
    private bool _hasInternet;

    [ObservableProperty]
    private bool _hasSalonName;

    [ObservableProperty]
    private bool _hasUsername;

    [ObservableProperty]
    private bool _hasPhone;

    [ObservableProperty]
    private bool _hasPasscode;

    [ObservableProperty]
    private bool _hasOtpReady;

    [ObservableProperty]
    private bool _hasLinkSalonId;

    [ObservableProperty]
    private bool _isPasscodeVisible;

    [ObservableProperty]
    private bool _useOnScreenKeyboard;

    [ObservableProperty]
    private bool _passcodesDoNotMatch;

    /// <summary>
    /// The default is replaced in the constructor by the stored first-run preference, and it is
    /// forced off whenever link mode turns on.
    /// </summary>
    [ObservableProperty]
    private bool _includeSampleData = true;

    [ObservableProperty]
    private bool _isCopying;

    [ObservableProperty]
    private int _copyPercent;

    [ObservableProperty]
    private string _copyStep = "Copying the main register";

    [ObservableProperty]
    private string _copyDetail = "Keep the main register open on this Wi-Fi.";

    public CloudRegisterViewModel(
        CloudRegistrationApiClient api,
        ISalonSettingsRepository settings,
        SalonCheckinApiOptions apiOptions,
        SalonSubscriptionCoordinator subscription,
        INavigationService navigation,
        FirstRunOnboardingStore firstRun,
        IAppToastService toast,
        IEmployeeRepository employees,
        IAuthService auth,
        MainViewModel main,
        DeviceIdentityService devices,
        CloudSessionStore session,
        SampleDataService sampleData,
        SmsStoreWalletClient sms,
        IStationSetupCloudService setupCloud,
        IStationRoleService stationRole)
    {
        _api = api;
        _settings = settings;
        _apiOptions = apiOptions;
        _subscription = subscription;
        _navigation = navigation;
        _firstRun = firstRun;
        _toast = toast;
        _employees = employees;
        _auth = auth;
        _main = main;
        _devices = devices;
        _session = session;
        _sampleData = sampleData;
        _sms = sms;
        _setupCloud = setupCloud;
        _stationRole = stationRole;
        // IsFirstRun is assigned before ApplyTitles so the first titles match the session. If the
        // value changes, OnIsFirstRunChanged applies the titles again.
        IsFirstRun = _firstRun.IsFirstRunSession;
        IncludeSampleData = _firstRun.IncludeSampleDataPreferred;
        ApplyTitles();
        UseOnScreenKeyboard = SetupKeyboardPreference.IsEnabled;
        // Not awaited. The constructor returns once the settings read yields, and the stored salon
        // name and Store ID fill in later through the property-change hooks.
        _ = PrefillAsync();
        RefreshChecklist();
    }

    public string PageTitle => Title;
    public string PageSubtitle => Subtitle;
    /// <summary>
    /// Both flags depend on IsLinkMode and IsOtpSent, so those two change handlers raise change
    /// notifications for them by hand.
    /// </summary>
    public bool CanFinishCreate => !IsLinkMode && IsOtpSent;
    public bool CanFinishLink => IsLinkMode && IsOtpSent;

    partial void OnSalonNameChanged(string value)
    {
        // Keeps the Store ID derived from the salon name until the user types their own. Setting
        // StoreId here runs OnStoreIdChanged, which sees the generated value and leaves the manual
        // flag off.
        if (!_storeIdManuallyEdited)
            StoreId = string.IsNullOrWhiteSpace(value) ? string.Empty : SalonIdGenerator.FromSalonName(value);
        RefreshChecklist();
    }

    partial void OnStoreIdChanged(string value)
    {
        // The manual flag is decided only while a salon name exists to derive from. Blanking the
        // Store ID does not count as a manual edit, and neither does typing the generated value in
        // another letter case.
        if (!string.IsNullOrWhiteSpace(SalonName))
        {
            var generated = SalonIdGenerator.FromSalonName(SalonName);
            if (!string.Equals(value?.Trim(), generated, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(value))
            {
                _storeIdManuallyEdited = true;
            }
        }
        // Entering a tester Store ID switches to link mode and fills only the blank credential
        // fields, so anything the user already typed is kept.
        MaybeApplyStoreTesterDefaults(value);
        RefreshChecklist();
    }

    partial void OnUsernameChanged(string value) => RefreshChecklist();

    partial void OnPhoneChanged(string value) => RefreshChecklist();

    partial void OnPasscodeChanged(string value) => RefreshChecklist();

    partial void OnConfirmPasscodeChanged(string value) => RefreshChecklist();

    partial void OnOtpCodeChanged(string value) => RefreshChecklist();

    partial void OnIsOtpSentChanged(bool value)
    {
        RefreshChecklist();
        OnPropertyChanged(nameof(CanFinishCreate));
        OnPropertyChanged(nameof(CanFinishLink));
    }

    partial void OnIsFirstRunChanged(bool value)
    {
        ApplyTitles();
        OnPropertyChanged(nameof(PageTitle));
        OnPropertyChanged(nameof(PageSubtitle));
    }

    partial void OnIsLinkModeChanged(bool value)
    {
        // Linking joins existing store data, so sample data is switched off here. ShowCreateMode
        // does not switch it back on.
        if (value)
            IncludeSampleData = false;
        ApplyTitles();
        OnPropertyChanged(nameof(PageTitle));
        OnPropertyChanged(nameof(PageSubtitle));
        RefreshChecklist();
        OnPropertyChanged(nameof(CanFinishCreate));
        OnPropertyChanged(nameof(CanFinishLink));
    }

    partial void OnUseOnScreenKeyboardChanged(bool value)
    {
        SetupKeyboardPreference.Set(value);
    }

    private void ApplyTitles()
    {
        // Link mode wins over first-run, so a first launch in link mode still shows the link
        // titles.
        if (IsLinkMode)
        {
            Title = "Link existing POS account";
            Subtitle = "Verify with Store ID, username, phone, passcode, and SMS code.";
            return;
        }
        if (IsFirstRun)
        {
            Title = "Set up brameTia POS";
            Subtitle = "Create a new retail account or link one you already have.";
            return;
        }
        Title = "Create POS account";
        Subtitle = "Internet + cell phone required. Creates your Store ID on ithinhtech.";
    }

    private void MaybeApplyStoreTesterDefaults(string storeId)
    {
        // Non-tester IDs change nothing here. For tester IDs, setting IsLinkMode also runs
        // OnIsLinkModeChanged, which refreshes titles and the checklist.
        if (!StoreTesterAccounts.IsTesterStore(storeId))
            return;
        IsLinkMode = true;
        if (string.IsNullOrWhiteSpace(Username))
            Username = "storetester";
        if (string.IsNullOrWhiteSpace(Phone))
            Phone = "5550001234";
        if (string.IsNullOrWhiteSpace(Passcode))
            Passcode = "2468";
    }

    [RelayCommand]
    private void ToggleOnScreenKeyboard()
    {
        UseOnScreenKeyboard = !UseOnScreenKeyboard;
    }

    /// <summary>
    /// Recomputes every checklist flag from the current fields and is called after each edit.
    /// HasInternet reflects only whether the OS reports a network adapter as available, not whether
    /// the cloud service can be reached.
    /// </summary>
    private void RefreshChecklist()
    {
        HasInternet = NetworkInterface.GetIsNetworkAvailable();
        HasSalonName = !string.IsNullOrWhiteSpace(SalonName)
                       && !string.IsNullOrWhiteSpace(StoreId);
        HasUsername = !string.IsNullOrWhiteSpace(Username);
        // Counts digits only, so a typed "(555) 000-1234" passes with its 10 digits.
        HasPhone = PhoneDigits(Phone).Length >= 10;
        var digits = new string((Passcode ?? string.Empty).Where(char.IsDigit).ToArray());
        var confirmDigits = new string((ConfirmPasscode ?? string.Empty).Where(char.IsDigit).ToArray());
        // The checklist strips non-digits before judging, so "12-34" counts as a valid 4-digit
        // passcode here, while SendOtpAsync rejects it. Link mode skips the confirmation because
        // it checks an existing PIN.
        HasPasscode = IsLinkMode
            ? digits.Length >= 4 && digits.Length <= 6
            : digits.Length >= 4 && digits.Length <= 6 && digits == confirmDigits;
        // Stays false until the confirmation has at least one digit, so the mismatch warning does
        // not show before the user starts typing it.
        PasscodesDoNotMatch = !IsLinkMode
            && confirmDigits.Length > 0
            && digits != confirmDigits;
        HasOtpReady = IsOtpSent && !string.IsNullOrWhiteSpace(OtpCode);
        HasLinkSalonId = !string.IsNullOrWhiteSpace(StoreId);
    }

    private static string PhoneDigits(string phone)
        => new((phone ?? string.Empty).Where(char.IsDigit).ToArray());

    private async Task PrefillAsync()
    {
        // Runs on the caller's context because there is no ConfigureAwait(false), so the property
        // sets below raise change notifications on the UI thread.
        var settings = await _settings.GetAsync();
        // Setting SalonName first may auto-generate a Store ID through OnSalonNameChanged. The
        // saved cloud ID below then overrides it.
        if (!string.IsNullOrWhiteSpace(settings.SalonName))
            SalonName = settings.SalonName;
        if (!string.IsNullOrWhiteSpace(settings.CloudSalonId))
        {
            // A store already linked keeps its saved ID. The flag is set before the assignment so
            // later salon-name edits cannot replace the ID.
            _storeIdManuallyEdited = true;
            StoreId = settings.CloudSalonId.Trim();
        }
        else if (!string.IsNullOrWhiteSpace(SalonName) && string.IsNullOrWhiteSpace(StoreId))
        {
            StoreId = SalonIdGenerator.FromSalonName(SalonName);
        }
        RefreshChecklist();
    }

    [RelayCommand]
    private void RefreshInternet() => RefreshChecklist();

    [RelayCommand]
    private void TogglePasscodeVisibility()
    {
        IsPasscodeVisible = !IsPasscodeVisible;
    }

    [RelayCommand]
    private void ShowCreateMode()
    {
        IsLinkMode = false;
        ResetOtp();
    }

    [RelayCommand]
    private void ShowLinkMode()
    {
        IsLinkMode = true;
        ResetOtp();
    }

    private void ResetOtp()
    {
        // Clearing the challenge also invalidates any pending create-mode verification, so the
        // next create attempt has to request a new SMS.
        _challengeId = string.Empty;
        IsOtpSent = false;
        OtpCode = string.Empty;
        StatusMessage = string.Empty;
        RefreshChecklist();
    }

    [RelayCommand]
    private async Task LinkExistingAsync()
    {
        // IsBusy doubles as a re-entry guard, because the command can be invoked again while an
        // earlier run is still awaiting the network.
        if (IsBusy)
            return;

        var id = (StoreId ?? string.Empty).Trim();
        var username = (Username ?? string.Empty).Trim();
        var phone = (Phone ?? string.Empty).Trim();
        // The passcode is reduced to its digits here. The same reduced value is later hashed for
        // the local owner and stored as the cloud login.
        var pass = new string((Passcode ?? string.Empty).Where(char.IsDigit).ToArray());
        if (string.IsNullOrWhiteSpace(id)
            || string.IsNullOrWhiteSpace(username)
            || PhoneDigits(phone).Length < 10)
        {
            StatusMessage = "Enter Salon ID, username, and the phone on the account.";
            return;
        }

        if (pass.Length < 4 || pass.Length > 6)
        {
            StatusMessage = "Passcode must be 4–6 digits — same PIN as the owner dashboard.";
            return;
        }

        if (string.IsNullOrWhiteSpace(OtpCode))
        {
            StatusMessage = "Enter the SMS code.";
            return;
        }

        IsBusy = true;
        StatusMessage = "Verifying SMS code…";

        try
        {
            // A tester match skips both SMS verification and the cloud login, and keeps the typed
            // ID as the canonical one.
            var isTester = StoreTesterAccounts.Matches(id, username, phone, pass);
            string canonicalId = id;
            if (!isTester)
            {
                var (otpOk, otpStatus, otpBody) = await _api
                    .VerifyPosLoginOtpAsync(id, phone, OtpCode.Trim())
                    .ConfigureAwait(true);
                if (!otpOk)
                {
                    // A status of 0 is how the client reports that no HTTP response arrived. Any
                    // other failure shows the server's error or message field when it has one.
                    StatusMessage = otpStatus != 0
                        ? CloudRegistrationApiClient.ReadJsonString(otpBody, "error", "message")
                          ?? "Invalid or expired code. Request a new SMS code."
                        : "No internet. Check your connection and try again.";
                    return;
                }

                StatusMessage = "Checking username and passcode…";

                var loginBody = await _api
                    .LoginAsync(id, username, pass)
                    .ConfigureAwait(true);
                // A blank login body is treated as a rejected username or passcode even though the
                // SMS code was accepted.
                if (string.IsNullOrWhiteSpace(loginBody))
                {
                    StatusMessage = "SMS matched, but username or passcode is wrong.";
                    return;
                }

                // The store ID is taken from the OTP response, which can differ from the typed
                // one, for example in letter case. The typed ID is the fallback.
                canonicalId = CloudRegistrationApiClient.ReadJsonString(otpBody, "storeId") ?? id;
                _session.SaveAuthToken(
                    CloudRegistrationApiClient.ReadJsonString(loginBody, "token", "accessToken", "verificationToken"));
            }

            var updated = await _settings.GetAsync();
            updated.CloudSalonId = canonicalId;
            RememberCloudLogin(updated, canonicalId, username, phone, pass);
            // This update keeps the peer stamp, unlike the plain UpdateAsync used when creating a
            // store.
            await _settings.UpdateKeepingPeerStampAsync(updated).ConfigureAwait(true);
            SalonCheckinApiOptionsStore.SaveSalonId(_apiOptions, canonicalId);
            // A failed subscription sync does not stop linking. The trial check below then reads
            // whatever subscription state is current.
            try { await _subscription.SyncAsync(canonicalId).ConfigureAwait(true); }
            catch
            {
            }

            var trialPhase = SubscriptionPayloadMapper.IsTrialPhase(_subscription.Current);
            // During a trial the device-limit toast is suppressed, because FinishRegistrationAsync
            // rewrites that note into a trial message.
            if (!isTester)
                await TryRegisterDeviceAsync(canonicalId, _session.AuthToken,
                                announceLimit: !trialPhase)
                    .ConfigureAwait(true);

            // This PC stays the main register unless the store already has one.
            if (await _stationRole.KeepAsMainAfterLinkAsync().ConfigureAwait(true))
            {
                StatusMessage =
                    $"This PC is the main register for {canonicalId}.";
                _toast.Show(StatusMessage);
                // When onboarding already finished, linking only refreshes Settings and the window
                // chrome and skips FinishRegistrationAsync entirely.
                if (_firstRun.IsOnboardingFinished)
                {
                    _navigation.NavigateTo<SettingsViewModel>();
                    // Settings is kept warm: it reloads the store id and cloud login just saved.
                    if (_navigation.CurrentView is SettingsViewModel linkedSettings)
                        await linkedSettings.RefreshIfStaleAsync().ConfigureAwait(true);
                    _main.RefreshChrome();
                }
                else
                {
                    await FinishRegistrationAsync(
                        passcode: pass,
                        phone: phone,
                        displayName: string.IsNullOrWhiteSpace(SalonName) ? null : SalonName,
                        status: StatusMessage).ConfigureAwait(true);
                }

                // Reached after both branches above, so the SMS credit note is appended to the
                // main-register status before returning.
                await SeedSmsWalletAsync().ConfigureAwait(true);
                return;
            }

            // Another PC already owns this store: copy it in, do not reset it.
            _devices.MarkJoinedStation(canonicalId);
            await _settings.MarkAwaitingPeerProfileAsync().ConfigureAwait(true);
            IsCopying = true;
            CopyPercent = 0;
            CopyStep = "Copying the main register";
            CopyDetail = "Keep the main register open on this Wi-Fi.";
            StatusMessage = "Copying the main register on this Wi‑Fi…";
            // Progress<T> captures the current synchronization context when it is created.
            // Callbacks into ShowCopyProgress therefore run on the UI thread while the copy
            // reports its stages.
            var copyProgress = new Progress<StationCopyProgress>(ShowCopyProgress);

            // With no LAN service available the code goes straight to the cloud fallback below.
            var lan = App.StationLan;
            if (lan is not null)
            {
                try
                {
                    await lan.NudgeAfterJoinAsync(copyProgress).ConfigureAwait(true);
                }
                catch
                {
                    // A LAN failure does not abort the join. It only changes the copy banner, and
                    // the code continues to the checks below.
                    CopyStep = "Copy paused";
                    CopyDetail = "The background sync keeps trying once the main register is visible.";
                }

                // A store name still at its factory value means the main register's profile has
                // not arrived, so the LAN copy is nudged once more. A second failure is ignored.
                if (StationJoinMerge.IsFactoryStoreName(
                        (await _settings.GetAsync().ConfigureAwait(true)).SalonName))
                {
                    CopyStep = "Still copying the main register";
                    CopyDetail = "The store name has not arrived yet. Trying again.";
                    try
                    {
                        await lan.NudgeAfterJoinAsync(copyProgress).ConfigureAwait(true);
                    }
                    catch
                    {
                    }
                }
            }

            // The cloud setup copy runs only when both LAN attempts, or no LAN at all, still leave
            // the factory store name in place.
            if (StationJoinMerge.IsFactoryStoreName(
                    (await _settings.GetAsync().ConfigureAwait(true)).SalonName))
            {
                try
                {
                    await _setupCloud.TryApplyAsync(canonicalId, copyProgress).ConfigureAwait(true);
                }
                catch
                {
                    CopyStep = "Waiting for a saved copy";
                    CopyDetail = "Wi-Fi sync keeps trying when the main register is open.";
                }
            }

            var merged = await _settings.GetAsync().ConfigureAwait(true);
            // When no real name arrived from either source, the window shows the store ID instead
            // of the factory name.
            if (!StationJoinMerge.IsFactoryStoreName(merged.SalonName))
                _main.SalonName = merged.SalonName.Trim();
            else
                _main.SalonName = canonicalId;

            await FinishRegistrationAsync(
                passcode: pass,
                phone: phone,
                displayName: StationJoinMerge.IsPlaceholderPersonName(merged.SalonName)
                    ? null
                    : merged.SalonName,
                status: $"Joined {canonicalId}. This register uses the main register's " +
                        "store, staff, and inventory.",
                joinedStation: true).ConfigureAwait(true);
            await SeedSmsWalletAsync().ConfigureAwait(true);
        }
        finally
        {
            // Runs on every exit, including early returns and exceptions, so the copy overlay and
            // busy state cannot stay on.
            IsCopying = false;
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Back()
    {
        // On first launch Back does nothing, so the user cannot leave this page before an account
        // exists.
        if (IsFirstRun)
        {
            // Do not skip through a blank app on first launch. Stay on the
            // account page until setup succeeds.
            return;
        }
        _navigation.NavigateTo<SettingsViewModel>();
        if (_navigation.CurrentView is SettingsViewModel settings)
            _ = settings.RefreshIfStaleAsync();
    }

    public void OnResumed()
    {
        // Coming back to this page always switches it to first-run titles, whatever the session
        // said at construction.
        IsFirstRun = true;
        ApplyTitles();
        RefreshChecklist();
    }

    [RelayCommand]
    private async Task SendOtpAsync()
    {
        if (IsBusy)
            return;

        // The checklist is recomputed first so the internet check below reads current network
        // state.
        RefreshChecklist();
        if (!HasInternet)
        {
            StatusMessage = "Connect to the internet, then try again.";
            return;
        }

        if (string.IsNullOrWhiteSpace(Username)
            || string.IsNullOrWhiteSpace(StoreId)
            || string.IsNullOrWhiteSpace(Phone)
            || string.IsNullOrWhiteSpace(Passcode)
            || (!IsLinkMode && string.IsNullOrWhiteSpace(ConfirmPasscode)))
        {
            StatusMessage = "Fill Salon ID, username, phone, and passcode.";
            return;
        }

        var digits = new string(Passcode.Trim().Where(char.IsDigit).ToArray());
        // Unlike the checklist, this rejects any non-digit character. "12a4" reduces to "124",
        // which differs from the trimmed passcode and fails.
        if (digits.Length < 4 || digits.Length > 6 || digits != Passcode.Trim())
        {
            StatusMessage = "Passcode must be 4–6 digits — same PIN as the owner dashboard.";
            return;
        }

        if (!IsLinkMode)
        {
            var confirmDigits = new string(ConfirmPasscode.Trim().Where(char.IsDigit).ToArray());
            if (digits != confirmDigits)
            {
                StatusMessage = "Passcodes do not match.";
                return;
            }
        }

        IsBusy = true;
        StatusMessage = "Sending SMS code…";

        try
        {
            // Tester accounts never reach the SMS service. A match marks the code as sent and
            // pre-fills it, so the finish step can run at once.
            if (StoreTesterAccounts.TryHandleOtpRequest(
                    StoreId, Username, Phone, Passcode, out var ok, out var msg))
            {
                if (!ok)
                {
                    StatusMessage = msg;
                    return;
                }
                IsOtpSent = true;
                OtpCode = "2468";
                StatusMessage = msg;
                return;
            }

            if (IsLinkMode)
            {
                // Link mode asks for a login code tied to the existing account. It does not create
                // a challenge, so _challengeId stays empty.
                var (linkOk, status, body) = await _api
                    .RequestPosLoginOtpAsync(StoreId.Trim(), Phone.Trim(), Username.Trim())
                    .ConfigureAwait(true);
                if (!linkOk)
                {
                    StatusMessage = status switch
                    {
                        429 => "Too many attempts. Wait a minute and try again.",
                        404 => "No account matches that Salon ID and phone.",
                        0 => "No internet or SMS unavailable. Check your connection and try again.",
                        _ => CloudRegistrationApiClient.ReadJsonString(body, "error", "message")
                             ?? "Could not send the SMS code. Check Salon ID and phone.",
                    };
                    return;
                }

                // The server's message is shown when present, otherwise a generic prompt.
                IsOtpSent = true;
                StatusMessage = CloudRegistrationApiClient.ReadJsonString(body, "message")
                                ?? "Code sent. Enter the SMS code below.";
                return;
            }

            // Create mode binds the activation SMS to this PC's device identity. LoadOrCreate is
            // keyed by the Store ID being created.
            var identity = _devices.LoadOrCreate(StoreId.Trim());
            _deviceId = identity.DeviceId;
            var (otpOk, otpStatus, otpBody) = await _api
                .RequestActivationOtpAsync(StoreId.Trim(), _deviceId, Phone.Trim())
                .ConfigureAwait(true);
            _challengeId = CloudRegistrationApiClient.ReadJsonString(otpBody, "challengeId")
                           ?? string.Empty;

            // A success without a challengeId still counts as a failure, because
            // CreateAccountAsync cannot verify without one.
            if (!otpOk || string.IsNullOrWhiteSpace(_challengeId))
            {
                StatusMessage = otpStatus switch
                {
                    429 => "Too many attempts. Wait a minute and try again.",
                    404 or 409 => CloudRegistrationApiClient.ReadJsonString(otpBody, "error", "message")
                                  ?? "This Salon ID already exists. Switch to Link account and use the phone on file.",
                    0 => "No internet or SMS service unavailable. Check your connection and try again.",
                    _ => CloudRegistrationApiClient.ReadJsonString(otpBody, "error", "message")
                         ?? "Could not start phone verification. Check the phone number and try again.",
                };
                return;
            }

            IsOtpSent = true;
            StatusMessage = "Code sent. Enter the SMS code below.";
        }
        finally
        {
            IsBusy = false;
            // Runs on every exit, so the checklist reflects the final IsOtpSent and OtpCode
            // values.
            RefreshChecklist();
        }
    }

    [RelayCommand]
    private async Task CreateAccountAsync()
    {
        if (IsBusy)
            return;

        // Tester credentials are routed to the link flow, which skips cloud registration.
        if (StoreTesterAccounts.Matches(StoreId, Username, Phone, Passcode))
        {
            await LinkExistingAsync().ConfigureAwait(true);
            return;
        }

        var digits = new string((Passcode ?? string.Empty).Where(char.IsDigit).ToArray());
        var confirmDigits = new string((ConfirmPasscode ?? string.Empty).Where(char.IsDigit).ToArray());
        // The comparison uses digits only, so formatting characters in either field do not count
        // as a mismatch.
        if (digits != confirmDigits)
        {
            StatusMessage = "Passcodes do not match.";
            return;
        }

        if (string.IsNullOrWhiteSpace(_challengeId))
        {
            StatusMessage = "Send the SMS code first.";
            return;
        }

        if (string.IsNullOrWhiteSpace(OtpCode))
        {
            StatusMessage = "Enter the SMS code.";
            return;
        }

        IsBusy = true;
        StatusMessage = "Verifying phone…";

        try
        {
            var verifyBody = await _api
                .VerifyActivationOtpAsync(_challengeId, OtpCode.Trim())
                .ConfigureAwait(true);
            var token = CloudRegistrationApiClient.ReadJsonString(
                verifyBody, "verificationToken", "token");
            // A missing token covers two cases. A null body is read as no connection, and any
            // other body as a bad or expired code.
            if (string.IsNullOrWhiteSpace(token))
            {
                StatusMessage = verifyBody is null
                    ? "No internet. Check your connection and try again."
                    : "Invalid or expired code. Request a new SMS code.";
                return;
            }

            StatusMessage = "Creating store account…";
            var storeId = StoreId.Trim();
            var username = Username.Trim();
            var pass = Passcode.Trim();
            var phone = Phone.Trim();
            var (registerOk, registerStatus, registerBody) = await _api
                .RegisterStoreOwnerAsync(storeId, username, phone, pass, SalonName)
                .ConfigureAwait(true);
            // A 409 is allowed to fall through to the login below. If the store and username
            // already exist, a correct passcode logs in instead of failing the setup.
            if (!registerOk && registerStatus != 409)
            {
                StatusMessage = registerStatus switch
                {
                    429 => "Too many attempts. Wait a minute and try again.",
                    0 => "No internet. Check your connection and try again.",
                    _ when !string.IsNullOrWhiteSpace(registerBody) => registerBody,
                    _ => "Could not create account. Try a different Salon ID or username.",
                };
                return;
            }

            var loginBody = await _api
                .LoginAsync(storeId, username, pass)
                .ConfigureAwait(true);
            // When the login returns no token, the phone verification token is used for device
            // registration instead.
            var authToken = CloudRegistrationApiClient.ReadJsonString(loginBody, "token", "accessToken")
                            ?? token;

            // announceLimit keeps its default of true here, so a device-limit refusal is toasted
            // even during a trial.
            await TryRegisterDeviceAsync(storeId, authToken).ConfigureAwait(true);

            var settings = await _settings.GetAsync();
            if (!string.IsNullOrWhiteSpace(SalonName))
                settings.SalonName = SalonName.Trim();
            if (!string.IsNullOrWhiteSpace(Phone))
                settings.Phone = Phone.Trim();
            settings.CloudSalonId = storeId;
            RememberCloudLogin(settings, storeId, username, phone, pass);
            // Saved before the subscription sync so the sync and later screens read the new cloud
            // ID.
            await _settings.UpdateAsync(settings);
            SalonCheckinApiOptionsStore.SaveSalonId(_apiOptions, storeId);
            try { await _subscription.SyncAsync(storeId).ConfigureAwait(true); }
            catch
            {
            }

            // With no salon name, the username becomes the owner's display name.
            await FinishRegistrationAsync(pass, phone, string.IsNullOrWhiteSpace(SalonName) ? username : SalonName,
                $"Store account ready. Store ID: {storeId}.").ConfigureAwait(true);

            await SeedSmsWalletAsync().ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task FinishRegistrationAsync(
        string passcode,
        string phone,
        string? displayName,
        string status,
        bool joinedStation = false)
    {
        // Runs first in both branches, so the owner row exists and has its new passcode hash
        // before the sign-in below.
        var ownerId = await ApplyLocalOwnerAsync(passcode, phone, displayName, joinedStation)
            .ConfigureAwait(true);

        // Joined stations skip sample data and the setup guide. They open the dashboard, then
        // Settings on the Receipts tab.
        if (joinedStation)
        {
            _firstRun.FinishAsJoinedStation();
            StatusMessage = status;
            _toast.Show(SubscriptionPayloadMapper.IsTrialPhase(_subscription.Current)
                ? "Joined the store. This trial lets every station on the Wi‑Fi check out. " +
                  "Pick this register's receipt printer, then Save."
                : "Joined the store. Station seats follow the plan: Starter 1, Growth 3, Pro 10. " +
                  "Pick this register's receipt printer, then Save.");
            if (ownerId.HasValue)
                await _auth.LoginVerifiedEmployeeAsync(ownerId.Value, "Passcode").ConfigureAwait(true);
            // Open Settings on the Receipts tab so this register picks its own printer.
            _auth.OpenDashboard();
            // The Receipts tab is only selected when the dashboard view and its Settings workspace
            // are actually current after navigation.
            if (_navigation.CurrentView is OwnerHomeViewModel home)
            {
                await home.OpenSettingsCommand.ExecuteAsync(null).ConfigureAwait(true);
                if (home.Workspace is SettingsViewModel { } sv)
                    sv.SetTabCommand.Execute("Receipts");
            }
            _main.RefreshChrome();
            IsCopying = false;
            return;
        }

        // The choice is saved before install and consumed either way, so it applies to this setup
        // only.
        _firstRun.SetIncludeSampleDataPreferred(IncludeSampleData);
        _firstRun.BeginSetupGuide();

        if (IncludeSampleData)
        {
            var sample = await _sampleData.InstallAsync().ConfigureAwait(true);
            _firstRun.ConsumeIncludeSampleDataPreferred();
            // Only a successful install marks the staff and services steps done. A failed install
            // still appends its message to the status.
            if (sample.Success)
            {
                _firstRun.MarkStaffDone();
                _firstRun.MarkServicesDone();
                status = $"{status} {sample.Message}";
            }
            else if (!string.IsNullOrWhiteSpace(sample.Message))
            {
                status = $"{status} {sample.Message}";
            }
        }
        else
        {
            _firstRun.ConsumeIncludeSampleDataPreferred();
        }

        // A device-limit note during a trial is replaced with a message saying both registers can
        // check out on the same Wi‑Fi.
        if (!string.IsNullOrWhiteSpace(_deviceLimitNote)
            && SubscriptionPayloadMapper.IsTrialPhase(_subscription.Current))
        {
            _deviceLimitNote = "This PC is an extra station. During the trial both " +
                "registers can check out on the same Wi‑Fi.";
        }

        StatusMessage = string.IsNullOrWhiteSpace(_deviceLimitNote)
            ? status
            : $"{status} {_deviceLimitNote}";
        _toast.Show(IncludeSampleData
            ? "Account ready. Sample staff & menu loaded — review them in Setup."
            : "Account ready. Finish setup: add staff and products.");

        if (ownerId.HasValue)
            await _auth.LoginVerifiedEmployeeAsync(ownerId.Value, "Passcode").ConfigureAwait(true);

        // Not awaited here, so the setup guide opens without waiting for it.
        _setupCloud.PublishIfMainAsync();
        _main.OpenSetupGuide();
    }

    private void ShowCopyProgress(StationCopyProgress progress)
    {
        // Mirrors each copy stage into the banner and the status line, so both show the same
        // detail text.
        CopyPercent = progress.Percent;
        CopyStep = progress.Step;
        CopyDetail = progress.Detail;
        StatusMessage = progress.Detail;
    }

    private async Task<int?> ApplyLocalOwnerAsync(
        string passcode,
        string phone,
        string? displayName,
        bool joinedStation = false)
    {
        var all = (await _employees.GetAllAsync().ConfigureAwait(true)).ToList();
        var digits = PhoneDigits(phone);
        // The owner is chosen by falling back in order. First an owner whose phone digits match,
        // when at least 10 digits are given. Then any owner, active before inactive, lowest Id
        // first. Then any employee with matching phone digits, then the lowest Id overall. For
        // example, with no matching phone, an inactive owner with Id 2 and an active owner with Id
        // 5, the row with Id 5 is chosen.
        var target = (digits.Length >= 10
                         ? all.FirstOrDefault(e =>
                             e.Role == EmployeeRole.Owner
                             && PhoneDigits(e.Phone) == digits)
                         : null)
                     ?? all.Where(e => e.Role == EmployeeRole.Owner)
                         .OrderByDescending(e => e.IsActive)
                         .ThenBy(e => e.Id)
                         .FirstOrDefault()
                     ?? (digits.Length >= 10
                         ? all.FirstOrDefault(e => PhoneDigits(e.Phone) == digits)
                         : null)
                     ?? all.OrderBy(e => e.Id).FirstOrDefault();

        // An empty roster or a vanished row yields null, and callers then skip the owner sign-in.
        if (target is null)
            return null;

        // The row is reloaded by Id, and only that reloaded row is changed and passed to
        // UpdateAsync.
        var tracked = await _employees.GetByIdAsync(target.Id).ConfigureAwait(true);
        if (tracked is null)
            return null;

        // Whatever row was picked becomes an active owner whose passcode hash matches the PIN just
        // verified, so that PIN signs them in.
        tracked.Role = EmployeeRole.Owner;
        tracked.IsActive = true;
        tracked.PasscodeHash = SeedData.HashPasscode(passcode);
        // A join grafts the main register's roster row; "now" would mark it as
        // this station's newest edit and LWW would overwrite the main later on.
        tracked.UpdatedAt = joinedStation ? default : DateTime.UtcNow;
        // On a new or linked store, a blank or Cashier position is relabelled Owner. Joined
        // stations keep the main register's value.
        if (!joinedStation
            && (string.IsNullOrWhiteSpace(tracked.Position)
                || tracked.Position.Equals("Cashier", StringComparison.OrdinalIgnoreCase)))
        {
            tracked.Position = "Owner";
        }

        if (!joinedStation && !string.IsNullOrWhiteSpace(phone))
            tracked.Phone = phone.Trim();
        // The name is replaced only when the current name is a placeholder and the new one is not,
        // so a real name typed earlier is kept.
        if (!joinedStation
            && !string.IsNullOrWhiteSpace(displayName)
            && !StationJoinMerge.IsPlaceholderPersonName(displayName)
            && StationJoinMerge.IsPlaceholderPersonName(tracked.FullName))
        {
            tracked.FullName = displayName.Trim();
        }

        await _employees.UpdateAsync(tracked).ConfigureAwait(true);
        return tracked.Id;
    }

    /// <summary>
    /// Copies the cloud login into the payroll fields of the settings object. The caller saves the
    /// settings afterwards.
    /// </summary>
    private static void RememberCloudLogin(
        SalonSettings settings,
        string storeId,
        string username,
        string phone,
        string passcode)
    {
        settings.CloudPayrollStoreId = storeId.Trim();
        settings.CloudPayrollUsername = username.Trim();
        settings.CloudPayrollPhone = phone.Trim();
        settings.CloudPayrollPasscode = passcode.Trim();
    }

    private async Task SeedSmsWalletAsync()
    {
        var token = _session.AuthToken;
        // With no saved session token, nothing is appended to the status.
        if (string.IsNullOrWhiteSpace(token))
            return;
        try
        {
            var wallet = await _sms.GetWalletAsync(token).ConfigureAwait(true);
            if (wallet is null)
                return;
            // A wallet reporting zero or fewer welcome credits falls back to the client's constant
            // for the message.
            var welcome = wallet.WelcomeFreeCredits > 0 ? wallet.WelcomeFreeCredits : SmsStoreWalletClient.WelcomeFreeCredits;
            var msg = wallet.CreditsRemaining <= 0
                ? " Buy SMS credit at store-portal.example."
                : $" {wallet.CreditsRemaining:N0} SMS credits ready (new accounts get {welcome:N0} free).";

            // Appended after the status set by FinishRegistrationAsync, so the credit note follows
            // the setup result.
            StatusMessage += msg;
        }
        catch
        {
            /* Wallet sync is optional — account is already active. */
        }
    }

    private async Task TryRegisterDeviceAsync(
        string storeId,
        string authToken,
        bool announceLimit = true)
    {
        // The token is saved even when it is blank or belongs to a tester store, so
        // SeedSmsWalletAsync reads whatever was passed here.
        _session.SaveAuthToken(authToken);
        if (StoreTesterAccounts.IsTesterStore(storeId) || string.IsNullOrWhiteSpace(authToken))
            return;

        try
        {
            var identity = _devices.LoadOrCreate(storeId);
            var (ok, status, body) = await _api
                .RegisterDeviceAsync(authToken, identity)
                .ConfigureAwait(true);
            if (ok)
            {
                // A successful registration marks this device licensed and clears any earlier
                // limit note.
                identity.CloudLicensed = true;
                _devices.Persist(identity);
                _deviceLimitNote = string.Empty;
                return;
            }

            var code = CloudRegistrationApiClient.ReadJsonString(body, "code", "error") ?? string.Empty;
            // A 403, a 409 or a "device_limit" code all count as the seat limit. Other failures
            // leave the identity and the note unchanged.
            var deviceLimit = status == 403
                              || status == 409
                              || code.Contains("device_limit", StringComparison.OrdinalIgnoreCase);
            if (deviceLimit)
            {
                // The refused device is persisted as unlicensed. The server message, or a default
                // note, explains that it can sync on Wi‑Fi but not check out until the plan is
                // upgraded.
                identity.CloudLicensed = false;
                _devices.Persist(identity);
                _deviceLimitNote = CloudRegistrationApiClient.ReadJsonString(body, "message")
                                   ?? "This PC is an extra station. It can sync on Wi‑Fi; upgrade to check out.";
                if (announceLimit)
                    _toast.Show(_deviceLimitNote);
            }
        }
        catch
        {
            /* Continue account setup. */
        }
    }
}
