/*
 * Holds first-run onboarding flags in one JSON file under local application data, loading them
 * once at construction and rewriting the whole file after each mutating call. The query properties
 * combine those flags, while the Mark, Begin and Finish methods move the state forward, some of
 * them setting several flags at once. IsFirstRunSession lives only in memory and starts false on
 * each new instance. Save failures are swallowed, so the in-memory state can run ahead of the
 * file.
 */
using System.IO;
using System.Text.Json;

namespace dalsaNo.Services.Onboarding;

/// <summary>
/// Tracks whether first-run guided onboarding was skipped, completed,
/// or should be offered after login.
/// </summary>
public sealed class FirstRunOnboardingStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _path;
    /// <summary>
    /// A missing, corrupt or null file gives defaults: every flag false except
    /// IncludeSampleDataPreferred, which starts true.
    /// </summary>
    private FirstRunState _state;

    public FirstRunOnboardingStore()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "dalsaNo");
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "first-run.json");
        _state = Load();
    }

    public bool IsOnboardingFinished => _state.Completed;

    /// <summary>
    /// Full-screen first-run wizard: only before completion and before a cloud salon exists.
    /// (Placeholder or empty salon id both allow the wizard.)
    /// </summary>
    public bool ShouldPrompt(string? cloudSalonId = null) =>
        !_state.Completed && !HasOwnedSalonId(cloudSalonId);

    /// <summary>True when the salon id is a real tenant (not the placeholder).</summary>
    public static bool HasOwnedSalonId(string? salonId)
    {
        // A null or blank id counts as not owned, so ShouldPrompt can still offer the wizard
        // before any login.
        if (string.IsNullOrWhiteSpace(salonId))
        {
            return false;
        }

        // The id is trimmed and compared case-insensitively against the single built-in
        // placeholder id; any other non-blank id counts as owned.
        return !salonId.Trim().Equals("VellaDor01", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Soft banner while onboarding is incomplete.</summary>
    public bool NeedsCloudAccountBanner(string? cloudSalonId = null) =>
        !_state.Completed;

    /// <summary>Post-completion reminder until the setup guide banner is dismissed.</summary>
    public bool NeedsSetupGuideBanner =>
        _state.Completed && !_state.SetupGuideDismissed;

    /// <summary>True while a setup guide is pending after completion and not dismissed.</summary>
    public bool ShouldOpenSetupGuide =>
        _state.Completed && !_state.SetupGuideDismissed && _state.SetupGuidePending;

    /// <summary>
    /// Set by BeginFirstRunSession and cleared by EndFirstRunSession or by skipping, completing,
    /// finishing as a joined station or starting the setup guide; it is not persisted.
    /// </summary>
    public bool IsFirstRunSession { get; private set; }

    public bool ProfileDone => _state.ProfileDone;

    public bool StaffDone => _state.StaffDone;

    public bool ServicesDone => _state.ServicesDone;

    public bool OptionalDone => _state.OptionalDone;

    public bool DeskLanTested => _state.DeskLanTested;

    public bool DeskPrinterTested => _state.DeskPrinterTested;

    public bool DeskCameraSelected => _state.DeskCameraSelected;

    public bool DeskWiringDeferred => _state.DeskWiringDeferred;

    /// <summary>
    /// For example, with LAN and printer tested but no camera selected this is false, unless the
    /// wiring was deferred.
    /// </summary>
    public bool IsDeskWiringReady =>
        (DeskLanTested && DeskPrinterTested && DeskCameraSelected) || DeskWiringDeferred;

    public bool SetupGuideDismissed => _state.SetupGuideDismissed;

    /// <summary>
    /// Sample-data preference from the wizard Welcome step.
    /// </summary>
    public bool IncludeSampleDataPreferred => _state.IncludeSampleDataPreferred;

    public void SetIncludeSampleDataPreferred(bool include)
    {
        _state.IncludeSampleDataPreferred = include;
        Save();
    }

    /// <summary>
    /// Sets the preference to false and saves, so later reads no longer report sample data as
    /// wanted.
    /// </summary>
    public void ConsumeIncludeSampleDataPreferred()
    {
        _state.IncludeSampleDataPreferred = false;
        Save();
    }

    public void BeginFirstRunSession()
    {
        IsFirstRunSession = true;
    }

    public void EndFirstRunSession()
    {
        IsFirstRunSession = false;
    }

    /// <summary>
    /// Only Skipped is set; Completed stays false, so ShouldPrompt can still return true and
    /// NeedsCloudAccountBanner stays true after a skip.
    /// </summary>
    public void MarkSkipped()
    {
        _state.Skipped = true;
        _state.UpdatedUtc = DateTime.UtcNow;
        Save();
        IsFirstRunSession = false;
    }

    /// <summary>Marks onboarding completed.</summary>
    public void MarkCompleted()
    {
        // Clearing Skipped keeps the two outcomes from both being true. The guide flags are
        // untouched, so NeedsSetupGuideBanner becomes true unless the guide was already dismissed.
        _state.Completed = true;
        _state.Skipped = false;
        _state.UpdatedUtc = DateTime.UtcNow;
        Save();
        IsFirstRunSession = false;
    }

    /// <summary>Finishes onboarding on a joined station — no guide, no banners, no offers.</summary>
    public void FinishAsJoinedStation()
    {
        // Marks all four setup steps done and the guide dismissed, so both setup guide queries
        // turn false at once; desk wiring flags are left as they were.
        _state.Completed = true;
        _state.Skipped = false;
        _state.SetupGuidePending = false;
        _state.SetupGuideDismissed = true;
        _state.ProfileDone = true;
        _state.StaffDone = true;
        _state.ServicesDone = true;
        _state.OptionalDone = true;
        _state.IncludeSampleDataPreferred = false;
        _state.UpdatedUtc = DateTime.UtcNow;
        Save();
        IsFirstRunSession = false;
    }

    /// <summary>Re-run setup without showing the first-run wizard.</summary>
    public void BeginSetupGuide()
    {
        // Setting Completed with SetupGuidePending makes ShouldPrompt false and
        // ShouldOpenSetupGuide true until the guide is consumed or dismissed.
        _state.Completed = true;
        _state.Skipped = false;
        _state.SetupGuidePending = true;
        _state.SetupGuideDismissed = false;
        _state.UpdatedUtc = DateTime.UtcNow;
        Save();
        IsFirstRunSession = false;
    }

    public void ConsumeSetupGuidePending()
    {
        // Returns early when nothing is pending, so repeated calls do not rewrite the file.
        if (!_state.SetupGuidePending)
        {
            return;
        }

        _state.SetupGuidePending = false;
        Save();
    }

    public void MarkProfileDone()
    {
        _state.ProfileDone = true;
        Save();
    }

    public void MarkStaffDone()
    {
        _state.StaffDone = true;
        Save();
    }

    public void MarkServicesDone()
    {
        _state.ServicesDone = true;
        Save();
    }

    public void MarkOptionalDone()
    {
        _state.OptionalDone = true;
        Save();
    }

    public void MarkDeskLanTested()
    {
        _state.DeskLanTested = true;
        TryCompleteDeskWiring();
    }

    public void MarkDeskPrinterTested()
    {
        _state.DeskPrinterTested = true;
        TryCompleteDeskWiring();
    }

    public void MarkDeskCameraSelected()
    {
        _state.DeskCameraSelected = true;
        TryCompleteDeskWiring();
    }

    public void MarkDeskWiringDeferred()
    {
        // Deferring also marks the optional step done, so IsDeskWiringReady becomes true without
        // any desk check.
        _state.DeskWiringDeferred = true;
        _state.OptionalDone = true;
        Save();
    }

    private void TryCompleteDeskWiring()
    {
        // When the last of the three desk checks is marked, an earlier deferral is cleared and the
        // optional step counts as done; the file is saved whether or not all three are set.
        if (_state.DeskLanTested && _state.DeskPrinterTested && _state.DeskCameraSelected)
        {
            _state.DeskWiringDeferred = false;
            _state.OptionalDone = true;
        }

        Save();
    }

    public void DismissSetupGuide()
    {
        _state.SetupGuideDismissed = true;
        _state.SetupGuidePending = false;
        _state.UpdatedUtc = DateTime.UtcNow;
        Save();
    }

    public void RequestTrialToast()
    {
        _state.PendingTrialToast = true;
        Save();
    }

    public bool ConsumePendingTrialToast()
    {
        // Returns true at most once per request: the flag is cleared and saved before returning,
        // so a second call returns false.
        if (!_state.PendingTrialToast)
        {
            return false;
        }

        _state.PendingTrialToast = false;
        Save();
        return true;
    }

    private FirstRunState Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return new FirstRunState();
            }

            return JsonSerializer.Deserialize<FirstRunState>(File.ReadAllText(_path)) ?? new FirstRunState();
        }
        catch
        {
            return new FirstRunState();
        }
    }

    private void Save()
    {
        try
        {
            File.WriteAllText(_path, JsonSerializer.Serialize(_state, JsonOptions));
        }
        catch
        {
            // Ignore persistence failures; onboarding flow still works for the current session.
        }
    }

    private sealed class FirstRunState
    {
        public bool Skipped { get; set; }

        public bool Completed { get; set; }

        public bool PendingTrialToast { get; set; }

        public bool SetupGuidePending { get; set; }

        public bool SetupGuideDismissed { get; set; }

        public bool ProfileDone { get; set; }

        public bool StaffDone { get; set; }

        public bool ServicesDone { get; set; }

        public bool OptionalDone { get; set; }

        public bool DeskLanTested { get; set; }

        public bool DeskPrinterTested { get; set; }

        public bool DeskCameraSelected { get; set; }

        public bool DeskWiringDeferred { get; set; }

        /// <summary>
        /// Defaults to true, so a fresh or missing file reports sample data as preferred until the
        /// Welcome step changes it.
        /// </summary>
        public bool IncludeSampleDataPreferred { get; set; } = true;

        public DateTime? UpdatedUtc { get; set; }
    }
}
