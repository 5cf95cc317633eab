/*
 * Backs a WPF staff-management page: it loads employees, filters and sorts them for display, and
 * drives one add/edit form whose Edit* properties are copied to and from an Employee on save.
 * LoadAsync fills EmployeesList and the salon's fallback hours, and ApplyFilter builds
 * FilteredEmployees from that list whenever the search or a filter changes. BeginAdd and BeginEdit
 * fill the form, and SaveAsync, DeleteAsync and ToggleActiveAsync write through the repository,
 * log an audit entry, reload, and start the schedule and catalog publish calls. The avatar camera
 * is wired to the shared camera service only while the form's camera panel is open, and is shut
 * again on cancel, save, delete or sign-out.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.ViewModels.Base;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services;
using dalsaNo.Services.Interfaces;

namespace dalsaNo.ViewModels;

public partial class EmployeeViewModel : ViewModelBase, IDeskRefresh
{
    private readonly IEmployeeRepository _employees;
    private readonly IBarcodeCameraService _camera;
    private readonly IFaceRecognitionService _face;
    private readonly IAuditService _audit;
    private readonly IAuthService _auth;
    private readonly IAppointmentService _appointments;
    private readonly ICatalogSyncService _catalog;
    private readonly ILanguageService _loc;
    private readonly ITechnicianSkillService _skills;
    private readonly ISalonSettingsRepository _settings;
    private readonly ISalonCheckinApiClient _cloud;
    /// <summary>
    /// Fallback shift hours used when a work-day time can't be parsed or a schedule is missing;
    /// they start at 9:00 to 19:00 and are replaced by the salon's open and close times on each
    /// LoadAsync with staff rights.
    /// </summary>
    private TimeSpan _fallbackOpen = new(9, 0, 0);
    private TimeSpan _fallbackClose = new(19, 0, 0);
    /// <summary>
    /// UTC time of the last LoadAsync start, read by RefreshIfStaleAsync through DeskStamp.Due;
    /// ForgetDeskSession resets it to default.
    /// </summary>
    private DateTime _deskStamp;

    [ObservableProperty] private ObservableCollection<Employee> _employeesList = new();
    [ObservableProperty] private ObservableCollection<Employee> _filteredEmployees = new();
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string _roleFilter = "All";
    [ObservableProperty] private string _statusFilter = "All";
    /// <summary>
    /// The employee being edited; null while the form is adding a new one, which is how IsAdding,
    /// SaveAsync and the passcode rules tell add from edit.
    /// </summary>
    [ObservableProperty] private Employee? _selectedEmployee;

    public Array Roles => Enum.GetValues(typeof(EmployeeRole));
    public Array SalaryTypes => Enum.GetValues(typeof(SalaryType));
    public Array TaxForms => Enum.GetValues(typeof(TaxForm));

    /// <summary>The join-floor option is hidden.</summary>
    public bool ShowJoinFloor => false;

    /// <summary>Employee categories are hidden.</summary>
    public bool ShowEmployeeCategories => false;

    /// <summary>Technician-only fields are hidden.</summary>
    public bool ShowTechnicianFields => false;

    public ObservableCollection<TechnicianCategoryChoice> CategoryChoices { get; } = new();

    public ObservableCollection<TechnicianWorkDayRow> WorkDays { get; } = new();

    /// <summary>
    /// Display labels for the form's role picker; OnEditRoleChanged and OnEditRoleChoiceChanged
    /// keep EditRoleChoice and EditRole pointing at the same entry.
    /// </summary>
    public IReadOnlyList<RoleChoice> RoleChoices { get; } =
    [
        new RoleChoice(EmployeeRole.Technician, "Cashier"),
        new RoleChoice(EmployeeRole.Helper, "Stock"),
        new RoleChoice(EmployeeRole.Manager, "Manager"),
        new RoleChoice(EmployeeRole.Owner, "Owner")
    ];

    /// <summary>
    /// Filter labels compared as strings in ApplyFilter and the IsRole* properties; "All" skips
    /// role filtering.
    /// </summary>
    public string[] RoleFilters { get; } = new[] { "All", "Cashier", "Stock", "Manager", "Owner" };

    [ObservableProperty] private string _editName = string.Empty;
    [ObservableProperty] private string _editPhone = string.Empty;
    [ObservableProperty] private EmployeeRole _editRole = EmployeeRole.Technician;
    [ObservableProperty] private RoleChoice? _editRoleChoice;
    [ObservableProperty] private int _editSkillLevel = 1;
    [ObservableProperty] private string _editPasscode = string.Empty;
    [ObservableProperty] private SalaryType _editSalaryType = SalaryType.Hourly;
    [ObservableProperty] private decimal _editHourlyRate;
    [ObservableProperty] private decimal _editMonthlySalary;
    [ObservableProperty] private decimal _editCommissionPercent;
    [ObservableProperty] private bool _editAllowOwnBatch;
    [ObservableProperty] private TaxForm _editTaxForm = TaxForm.W2;
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private bool _isOwnerOrManager;
    [ObservableProperty] private bool _editDayOffToday;
    [ObservableProperty] private bool _editWorksOnFloor;
    [ObservableProperty] private string? _editAvatarPath;
    [ObservableProperty] private bool _isAvatarCameraOpen;
    [ObservableProperty] private bool _isCameraRunning;
    [ObservableProperty] private BitmapSource? _cameraPreview;
    [ObservableProperty] private string _cameraStatus = string.Empty;

    public bool IsAdding => IsEditing && SelectedEmployee == null;

    /// <summary>
    /// False for the signed-in user's own row, so the UI can hide delete for self; DeleteAsync
    /// checks the same rule again.
    /// </summary>
    public bool CanDelete =>
        SelectedEmployee != null && SelectedEmployee.Id != _auth.CurrentEmployee?.Id;

    /// <summary>
    /// True when any search text or a non-"All" filter is set, so ClearSearch has something to
    /// reset.
    /// </summary>
    public bool HasSearch =>
        !string.IsNullOrWhiteSpace(SearchText) || RoleFilter != "All" || StatusFilter != "All";

    public bool HasNoMatches => FilteredEmployees.Count == 0;

    public int FilteredCount => FilteredEmployees.Count;

    public int TotalCount => EmployeesList.Count;

    /// <summary>
    /// Counted over the full loaded list, not the filtered one, so the totals don't change as the
    /// user searches.
    /// </summary>
    public int ActiveCount => EmployeesList.Count(e => e.IsActive);

    public int InactiveCount => EmployeesList.Count(e => !e.IsActive);

    public bool IsStatusAll => StatusFilter == "All";

    public bool IsStatusActive => StatusFilter == "Active";

    public bool IsStatusInactive => StatusFilter == "Inactive";

    public bool IsRoleAll => RoleFilter == "All";

    public bool IsRoleCashier => RoleFilter == "Cashier";

    public bool IsRoleStock => RoleFilter == "Stock";

    public bool IsRoleManager => RoleFilter == "Manager";

    public bool IsRoleOwner => RoleFilter == "Owner";

    /// <summary>
    /// Checks the disk on every read, so a deleted or moved image file reads as no avatar even when
    /// EditAvatarPath is set.
    /// </summary>
    public bool HasEditAvatar
        => !string.IsNullOrWhiteSpace(EditAvatarPath) && File.Exists(EditAvatarPath);

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    /// <summary>
    /// Raises change notice on every IsRole* flag because each depends on RoleFilter and none is an
    /// observable property itself, then rebuilds the filtered list.
    /// </summary>
    partial void OnRoleFilterChanged(string value)
    {
        OnPropertyChanged(nameof(IsRoleAll));
        OnPropertyChanged(nameof(IsRoleCashier));
        OnPropertyChanged(nameof(IsRoleStock));
        OnPropertyChanged(nameof(IsRoleManager));
        OnPropertyChanged(nameof(IsRoleOwner));
        ApplyFilter();
    }

    partial void OnStatusFilterChanged(string value)
    {
        OnPropertyChanged(nameof(IsStatusAll));
        OnPropertyChanged(nameof(IsStatusActive));
        OnPropertyChanged(nameof(IsStatusInactive));
        ApplyFilter();
    }

    /// <summary>
    /// IsAdding and CanDelete are computed from SelectedEmployee, so the UI must be told when it
    /// changes.
    /// </summary>
    partial void OnSelectedEmployeeChanged(Employee? value)
    {
        OnPropertyChanged(nameof(IsAdding));
        OnPropertyChanged(nameof(CanDelete));
    }

    /// <summary>
    /// ShowJoinFloor and ShowEmbeddedCategories are refreshed here in case they come to depend on
    /// the role; the role picker is then moved to the matching choice, and the Equals guard stops
    /// the two change handlers from calling each other in a loop.
    /// </summary>
    partial void OnEditRoleChanged(EmployeeRole value)
    {
        OnPropertyChanged(nameof(ShowJoinFloor));
        OnPropertyChanged(nameof(ShowEmployeeCategories));

        var match = RoleChoices.FirstOrDefault(c => c.Role == value);
        if (!Equals(EditRoleChoice, match))
        {
            EditRoleChoice = match;
        }
    }

    /// <summary>
    /// A null choice leaves EditRole untouched, so clearing the picker never resets the role.
    /// </summary>
    partial void OnEditRoleChoiceChanged(RoleChoice? value)
    {
        if (value != null && EditRole != value.Role)
        {
            EditRole = value.Role;
        }
    }

    partial void OnIsEditingChanged(bool value)
    {
        OnPropertyChanged(nameof(IsAdding));
        OnPropertyChanged(nameof(CanDelete));
    }

    partial void OnEditWorksOnFloorChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowEmployeeCategories));
    }

    partial void OnEditAvatarPathChanged(string? value) => OnPropertyChanged(nameof(HasEditAvatar));

    /// <summary>
    /// All services arrive by injection; the first load starts at the end without being awaited, so
    /// the page shows before employees arrive.
    /// </summary>
    public EmployeeViewModel(
        IEmployeeRepository employees,
        IBarcodeCameraService camera,
        IFaceRecognitionService face,
        IAuditService audit,
        IAuthService auth,
        IAppointmentService appointments,
        ICatalogSyncService catalog,
        ILanguageService loc,
        ITechnicianSkillService skills,
        ISalonSettingsRepository settings,
        ISalonCheckinApiClient cloud)
    {
        _employees = employees;
        _camera = camera;
        _face = face;
        _audit = audit;
        _auth = auth;
        _appointments = appointments;
        _catalog = catalog;
        _loc = loc;
        _skills = skills;
        _settings = settings;
        _cloud = cloud;
        // Read once here; later permission changes are not reflected in this flag, though each
        // command checks _auth.CanManageStaff again.
        IsOwnerOrManager = _auth.CanManageStaff;
        // Whenever the signed-in user changes, drop this page's session state
        // if nobody is signed in any more.
        _auth.AuthChanged += (_, _) => ForgetDeskSession();
        // LoadAsync runs without awaiting, so any exception it throws is not observed here.
        _ = LoadAsync();
    }

    /// <inheritdoc />
    public Task RefreshIfStaleAsync()
    {
        // Skips the reload while the form is open so a refresh can't replace the list under an
        // edit in progress; otherwise reloads only when DeskStamp.Due reports the stamp as stale.
        return IsEditing || !DeskStamp.Due(_deskStamp) ? Task.CompletedTask : LoadAsync();
    }

    /// <summary>
    /// After a sign-out, clears the load stamp so the next visit reloads,
    /// closes the edit form and stops the camera.
    /// </summary>
    private void ForgetDeskSession()
    {
        // AuthChanged fires for sign-in as well as sign-out, so a signed-in user keeps the loaded
        // list and any open form.
        if (_auth.CurrentEmployee != null)
        {
            return; // still signed in
        }
        _deskStamp = default;
        if (IsEditing)
        {
            IsEditing = false;
        }
        Leave();
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        await LoadAsync();
    }

    [RelayCommand]
    private void GoHome()
    {
        _auth.NavigateHome();
    }

    /// <summary>
    /// Loads in a fixed order: the stamp first, then employees, then salon hours, then category
    /// choices, and ApplyFilter last because it reads EmployeesList, which the earlier steps
    /// replace.
    /// </summary>
    private async Task LoadAsync()
    {
        // The stamp is set before the rights check, so a denied load also counts as fresh for
        // RefreshIfStaleAsync.
        _deskStamp = DateTime.UtcNow;
        if (!_auth.CanManageStaff)
        {
            StatusMessage = "Only the owner can manage employees.";
            // Replacing the list with an empty one keeps staff data off screen for users without
            // rights.
            EmployeesList = new ObservableCollection<Employee>();
            // Anyone without staff rights who lands here is sent home.
            _auth.NavigateHome();
            return;
        }

        var employees = await _employees.GetAllAsync();
        // Sorted by name here; ApplyFilter sorts again with active staff first, so this order
        // shows only through TotalCount-style reads of EmployeesList.
        EmployeesList = new ObservableCollection<Employee>(employees.OrderBy(e => e.FullName));
        var settings = await _settings.GetAsync();
        // These become the defaults for LoadWorkDays and SaveWorkDaysJson when a day's time text
        // can't be parsed.
        _fallbackOpen = settings.OpenTime;
        _fallbackClose = settings.CloseTime;
        await LoadCategoryChoicesAsync();
        ApplyFilter();
    }

    /// <summary>
    /// The role is normalised first and then looked up in RoleChoices; a normalised role with no
    /// entry there leaves EditRoleChoice null.
    /// </summary>
    private void SetEditRole(EmployeeRole role)
    {
        EditRole = EmployeeRoleDisplay.Normalize(role);
        EditRoleChoice = RoleChoices.FirstOrDefault(c => c.Role == EditRole);
    }

    [RelayCommand]
    private void ClearSearch()
    {
        // Each assignment fires its change handler, so ApplyFilter runs up to three times here;
        // the last run sees all three cleared.
        SearchText = string.Empty;
        RoleFilter = "All";
        StatusFilter = "All";
    }

    [RelayCommand]
    private void PickStatusFilter(string? value)
    {
        // Blank or null command parameters fall back to "All" so the filter never holds an empty
        // string.
        StatusFilter = string.IsNullOrWhiteSpace(value) ? "All" : value;
    }

    [RelayCommand]
    private void PickRoleFilter(string? value)
    {
        RoleFilter = string.IsNullOrWhiteSpace(value) ? "All" : value;
    }

    /// <summary>
    /// Applies role, then status, then text matching to EmployeesList, sorts the result and raises
    /// the count and flag notices the view binds to.
    /// </summary>
    private void ApplyFilter()
    {
        var q = SearchText.Trim();
        // Only the digits of the search text, for phone matching regardless of punctuation; for
        // "555-12" this is "55512".
        var digits = new string(q.Where(char.IsDigit).ToArray());
        IEnumerable<Employee> matches = EmployeesList;
        if (!string.Equals(RoleFilter, "All", StringComparison.OrdinalIgnoreCase))
        {
            // A role label that ParseFilter can't map leaves the list unfiltered by role rather
            // than empty.
            if (EmployeeRoleDisplay.ParseFilter(RoleFilter) is { } roleFilter)
            {
                matches = matches.Where(e =>
                    EmployeeRoleDisplay.Normalize(e.Role) == roleFilter);
            }
        }

        if (string.Equals(StatusFilter, "Active", StringComparison.OrdinalIgnoreCase))
        {
            matches = matches.Where(e => e.IsActive);
        }
        else if (string.Equals(StatusFilter, "Inactive", StringComparison.OrdinalIgnoreCase))
        {
            matches = matches.Where(e => !e.IsActive);
        }

        // Text matches name, role label or the raw phone; also, with two or more digits typed, the
        // phone with dashes and spaces removed is searched for those digits, so "555-12" finds
        // "555 123-4567" through "5551234567" containing "55512".
        if (q.Length > 0)
        {
            matches = matches.Where(e =>
                e.FullName.Contains(q, StringComparison.OrdinalIgnoreCase)
                || e.RoleLabel.Contains(q, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(e.Phone) && e.Phone.Contains(q, StringComparison.OrdinalIgnoreCase))
                || (digits.Length >= 2
                    && (e.Phone ?? string.Empty).Replace("-", "").Replace(" ", "").Contains(digits)));
        }

        // Active staff first, then by name within each group; a fresh collection is assigned so
        // the bound list is replaced in one change.
        FilteredEmployees = new ObservableCollection<Employee>(
            matches.OrderByDescending(e => e.IsActive)
                .ThenBy(e => e.FullName));

        OnPropertyChanged(nameof(HasSearch));
        OnPropertyChanged(nameof(HasNoMatches));
        OnPropertyChanged(nameof(FilteredCount));
        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(ActiveCount));
        OnPropertyChanged(nameof(InactiveCount));
    }

    [RelayCommand]
    private void BeginAdd()
    {
        if (!_auth.CanManageStaff)
        {
            return;
        }

        // Clearing the selection first is what makes IsAdding true and makes SaveAsync create a
        // new record.
        SelectedEmployee = null;
        EditName = string.Empty;
        EditPhone = string.Empty;
        SetEditRole(EmployeeRole.Technician);
        EditSkillLevel = 1;
        // Offers a passcode that SuggestUnused picks against the loaded staff list, starting from
        // 2100 as its second argument.
        EditPasscode = PasscodeHelper.SuggestUnused(EmployeesList, 2100);
        EditSalaryType = SalaryType.Hourly;
        EditHourlyRate = 0;
        EditMonthlySalary = 0;
        EditCommissionPercent = 0;
        EditAllowOwnBatch = false;
        EditTaxForm = TaxForm.W2;
        EditDayOffToday = false;
        EditWorksOnFloor = false;
        // A null schedule lets TechnicianWorkSchedule.Parse fill the rows from the current
        // fallback hours.
        LoadWorkDays(null);
        ApplyCategorySelections(Array.Empty<string>());
        EditAvatarPath = null;
        IsEditing = true;
    }

    [RelayCommand]
    private void BeginEdit(Employee? employee)
    {
        // A null row parameter from the view is ignored.
        if (!_auth.CanManageStaff || employee == null)
        {
            return;
        }

        SelectedEmployee = employee;
        EditName = employee.FullName;
        EditPhone = employee.Phone ?? string.Empty;
        SetEditRole(employee.Role);
        EditSkillLevel = employee.SkillLevel;
        EditPasscode = string.Empty; // blank keeps the existing 4-digit PIN
        EditSalaryType = employee.SalaryType;
        // Older rows may keep their pay only in SalaryAmount; when the specific field is zero the
        // matching SalaryAmount is shown instead, so an hourly employee with HourlyRate 0 and
        // SalaryAmount 18 edits as 18.
        EditHourlyRate = employee.HourlyRate > 0
            ? employee.HourlyRate
            : (employee.SalaryType == SalaryType.Hourly ? employee.SalaryAmount : 0m);
        EditMonthlySalary = employee.MonthlySalary > 0
            ? employee.MonthlySalary
            : (employee.SalaryType == SalaryType.Salary ? employee.SalaryAmount : 0m);
        // Commission and Hybrid both read SalaryAmount as a percent when CommissionPercent is
        // zero, which mirrors PrimaryPayAmount on save.
        EditCommissionPercent = employee.CommissionPercent > 0
            ? employee.CommissionPercent
            : (employee.SalaryType is SalaryType.Commission or SalaryType.Hybrid
                ? employee.SalaryAmount
                : 0m);
        EditAllowOwnBatch = employee.AllowOwnBatch;
        EditTaxForm = employee.TaxForm;
        // Checked only when the stored day off is today's date.
        EditDayOffToday = employee.DayOffOn?.Date == DateTime.Today;
        EditWorksOnFloor = employee.WorksOnFloor;
        LoadWorkDays(employee.WorkScheduleJson);
        // A stored path whose file is gone is dropped, so HasEditAvatar is false and the preview
        // doesn't point at a missing image.
        EditAvatarPath = File.Exists(employee.AvatarImagePath) ? employee.AvatarImagePath : null;
        IsEditing = true;
        // Category ticks load after the form is already open, without being awaited.
        _ = LoadAssignedCategoriesAsync(employee.Id);
    }

    [RelayCommand]
    private void ToggleEmployeeCategory(TechnicianCategoryChoice? choice)
    {
        if (choice == null)
        {
            return;
        }

        // Flips the choice in place; SelectedCategoryNames reads these flags at save time.
        choice.IsSelected = !choice.IsSelected;
    }

    [RelayCommand]
    private void CancelEdit()
    {
        // The camera is closed before the form so the preview stops with it.
        CloseAvatarCamera();
        IsEditing = false;
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (!_auth.CanManageStaff || SelectedEmployee == null)
        {
            return;
        }

        // Browse-only on the free plan — block the actual DELETE here so a
        // ViewModel command can't sneak past the read-only WPF gating.
        if (!dalsaNo.Services.Subscription.SubscriptionUiGate.EnsureMutation("Employees"))
        {
            return;
        }

        // Captured before the awaits below so later changes to SelectedEmployee can't switch the
        // target.
        var target = SelectedEmployee;
        if (_auth.CurrentEmployee?.Id == target.Id)
        {
            StatusMessage = _loc.T("EmployeeDeleteSelf");
            return;
        }

        // Never delete the last active owner — that would lock the salon out
        // of staff management. Promote a replacement owner first.
        if (target.Role == EmployeeRole.Owner)
        {
            // Checked against the loaded list, so an owner added elsewhere since the last load
            // isn't counted.
            var hasOtherActiveOwner = EmployeesList.Any(e =>
                e.IsActive && e.Role == EmployeeRole.Owner && e.Id != target.Id);
            if (!hasOtherActiveOwner)
            {
                StatusMessage = _loc.T("EmployeeDeleteLastOwner");
                return;
            }
        }

        var confirm = MessageBox.Show(
            _loc.T("EmployeeDeleteConfirm", target.FullName),
            _loc.T("EmployeeDelete"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        // The name is copied before the row is deleted, for the audit entry and the final message.
        var name = target.FullName;
        await _employees.DeleteStaffAsync(target.Id);
        await _audit.LogAsync("EmployeeDeleted", name);
        CloseAvatarCamera();
        IsEditing = false;
        await LoadAsync();
        // Set after the reload, which can itself set StatusMessage when rights are missing, so the
        // deletion message is the one shown.
        StatusMessage = _loc.T("EmployeeDeleted", name);
        // Both publish calls are started without awaiting, so the method returns before they
        // finish.
        _appointments.PublishOnlineScheduleAsync();
        _catalog.PublishToCloudAsync();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (!_auth.CanManageStaff)
        {
            StatusMessage = "Only the owner can save employees.";
            return;
        }

        if (!dalsaNo.Services.Subscription.SubscriptionUiGate.EnsureMutation("Employees"))
        {
            return;
        }

        // A brand-new staff member also counts against the plan's staff limit.
        if (SelectedEmployee == null)
        {
            // New staff are counted against the plan's cap using active employees only; inactive
            // rows don't use a slot.
            var activeStaff = EmployeesList.Count(e => e.IsActive);
            var (ok, capMessage) = App.WorkspaceSubscription.CanAddStaff(activeStaff);
            if (!ok)
            {
                StatusMessage = capMessage ?? "Staff limit reached for your plan. Upgrade at posvendor.example.";
                return;
            }
        }

        if (string.IsNullOrWhiteSpace(EditName))
        {
            StatusMessage = "Name is required.";
            return;
        }

        // A PIN is required for a new staff member. When editing, leaving it
        // blank keeps the existing PIN. A typed PIN must be exactly 4 digits
        // and unique.
        if (SelectedEmployee == null || !string.IsNullOrWhiteSpace(EditPasscode))
        {
            if (!PasscodeHelper.IsFourDigit(EditPasscode))
            {
                StatusMessage = "Passcode must be exactly 4 digits.";
                return;
            }
            // Uniqueness is checked against a fresh repository read rather than the cached list,
            // and the employee's own Id is excluded so re-typing the same PIN doesn't clash with
            // itself.
            var allEmployees = await _employees.GetAllAsync();
            if (PasscodeHelper.IsTaken(EditPasscode, allEmployees, SelectedEmployee?.Id))
            {
                StatusMessage = "That passcode is already used. Each tech needs a unique PIN.";
                return;
            }
        }

        // A phone with no digits at all skips the uniqueness check and is saved as typed.
        var phone = (EditPhone ?? string.Empty).Trim();
        if (phone.Length > 0)
        {
            var digits = new string(phone.Where(char.IsDigit).ToArray());
            if (digits.Length > 0)
            {
                var allEmployees = await _employees.GetAllAsync();
                // Phones are compared by digits only, so "(555) 123" and "555-123" collide; for a
                // new employee the Id compared against is 0.
                var phoneOwner = allEmployees.FirstOrDefault(e =>
                    e.Id != (SelectedEmployee?.Id ?? 0)
                    && !string.IsNullOrWhiteSpace(e.Phone)
                    && new string(e.Phone.Where(char.IsDigit).ToArray()) == digits);
                if (phoneOwner != null)
                {
                    StatusMessage = "Phone is already used by " + phoneOwner.FullName + ". Each cashier needs a unique number for payroll.";
                    return;
                }
            }
        }

        if (SelectedEmployee == null)
        {
            // WorksOnFloor is kept only for Technician or Helper roles, since the is-pattern binds
            // before &&; SalaryAmount stores the pay field chosen by the salary type.
            var emp = new Employee
            {
                FullName = EditName.Trim(),
                Phone = EditPhone,
                Position = EmployeeRoleDisplay.Name(EditRole),
                Role = EditRole,
                SkillLevel = EditSkillLevel,
                SalaryType = EditSalaryType,
                HourlyRate = EditHourlyRate,
                MonthlySalary = EditMonthlySalary,
                CommissionPercent = EditCommissionPercent,
                AllowOwnBatch = EditAllowOwnBatch,
                TaxForm = EditTaxForm,
                SmsNotifyEnabled = false,
                DayOffOn = EditDayOffToday ? DateTime.Today : null,
                WorkScheduleJson = SaveWorkDaysJson(),
                WorksOnFloor = EditRole is EmployeeRole.Technician or EmployeeRole.Helper && EditWorksOnFloor,
                SalaryAmount = PrimaryPayAmount(),
                PasscodeHash = PasscodeHelper.Hash(EditPasscode),
                LoginQrToken = Guid.NewGuid().ToString("N"),
                StartDate = DateTime.Today,
                IsActive = true,
                AvatarImagePath = EditAvatarPath,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };

            await _employees.AddAsync(emp);
            // The face service enrolls only when a photo path was captured.
            if (!string.IsNullOrWhiteSpace(EditAvatarPath))
            {
                await _face.EnrollAsync(emp.Id, EditAvatarPath);
            }
            // Category assignments are written only when the category section is shown.
            if (ShowEmployeeCategories)
            {
                await _skills.ReplaceAssignedCategoriesAsync(emp.Id, SelectedCategoryNames());
            }
            await _audit.LogAsync("EmployeeCreated", emp.FullName);
        }
        else
        {
            // Edits are applied to the shared selected object itself, so the list row shows the
            // new values before UpdateAsync finishes.
            SelectedEmployee.FullName = EditName.Trim();
            SelectedEmployee.Phone = EditPhone;
            SelectedEmployee.Position = EmployeeRoleDisplay.Name(EditRole);
            SelectedEmployee.Role = EditRole;
            SelectedEmployee.SkillLevel = EditSkillLevel;
            SelectedEmployee.SalaryType = EditSalaryType;
            SelectedEmployee.HourlyRate = EditHourlyRate;
            SelectedEmployee.MonthlySalary = EditMonthlySalary;
            SelectedEmployee.CommissionPercent = EditCommissionPercent;
            SelectedEmployee.AllowOwnBatch = EditAllowOwnBatch;
            SelectedEmployee.TaxForm = EditTaxForm;
            SelectedEmployee.SmsNotifyEnabled = false;
            SelectedEmployee.DayOffOn = EditDayOffToday ? DateTime.Today : null;
            SelectedEmployee.WorkScheduleJson = SaveWorkDaysJson();
            SelectedEmployee.WorksOnFloor = EditRole is EmployeeRole.Technician or EmployeeRole.Helper && EditWorksOnFloor;
            SelectedEmployee.SalaryAmount = PrimaryPayAmount();
            SelectedEmployee.UpdatedAt = DateTime.UtcNow;

            // A blank PIN leaves the stored hash untouched, which is how editing keeps the old
            // PIN.
            if (!string.IsNullOrWhiteSpace(EditPasscode))
            {
                SelectedEmployee.PasscodeHash = PasscodeHelper.Hash(EditPasscode);
            }

            // An empty avatar path keeps the stored image rather than clearing it.
            if (!string.IsNullOrWhiteSpace(EditAvatarPath))
            {
                SelectedEmployee.AvatarImagePath = EditAvatarPath;
            }

            await _employees.UpdateAsync(SelectedEmployee);
            if (!string.IsNullOrWhiteSpace(EditAvatarPath))
            {
                await _face.EnrollAsync(SelectedEmployee.Id, EditAvatarPath);
            }
            if (ShowEmployeeCategories)
            {
                await _skills.ReplaceAssignedCategoriesAsync(SelectedEmployee.Id, SelectedCategoryNames());
            }
            await _audit.LogAsync("EmployeeUpdated", SelectedEmployee.FullName);
        }

        // The form closes before the reload so RefreshIfStaleAsync-style checks on IsEditing see
        // it closed.
        IsEditing = false;
        CloseAvatarCamera();
        await LoadAsync();
        _appointments.PublishOnlineScheduleAsync();
        _catalog.PublishToCloudAsync();
    }

    /// <summary>
    /// Rebuilds the editable rows from stored JSON; times that don't parse fall back to salon hours
    /// and are shown in AM/PM text.
    /// </summary>
    private void LoadWorkDays(string? json)
    {
        var schedule = TechnicianWorkSchedule.Parse(json, _fallbackOpen, _fallbackClose);
        WorkDays.Clear();
        foreach (var item in schedule)
        {
            // The stored day number is cast directly to DayOfWeek, so 0 is Sunday.
            var day = (DayOfWeek)item.Day;
            var open = BusinessHoursSchedule.TryParseTime(item.Open, out var parsedOpen) ? parsedOpen : _fallbackOpen;
            var close = BusinessHoursSchedule.TryParseTime(item.Close, out var parsedClose) ? parsedClose : _fallbackClose;
            WorkDays.Add(new TechnicianWorkDayRow
            {
                Day = day,
                DayLabel = DayLabel(day),
                Working = item.Working,
                OpenText = BusinessHoursSchedule.FormatAmPm(open),
                CloseText = BusinessHoursSchedule.FormatAmPm(close)
            });
        }
    }

    /// <summary>
    /// Reverses LoadWorkDays: AM/PM text from each row is parsed back, with unparseable text
    /// falling back to salon hours, and written with Format rather than FormatAmPm.
    /// </summary>
    private string? SaveWorkDaysJson()
    {
        var schedule = WorkDays.Select(row =>
        {
            var open = BusinessHoursSchedule.TryParseTime(row.OpenText, out var parsedOpen) ? parsedOpen : _fallbackOpen;
            var close = BusinessHoursSchedule.TryParseTime(row.CloseText, out var parsedClose) ? parsedClose : _fallbackClose;
            return new TechnicianWorkDay
            {
                Day = (int)row.Day,
                Working = row.Working,
                Open = BusinessHoursSchedule.Format(open),
                Close = BusinessHoursSchedule.Format(close)
            };
        }).ToList();
        return TechnicianWorkSchedule.ToJson(schedule);
    }

    [RelayCommand]
    private void ToggleWorkDay(TechnicianWorkDayRow? row)
    {
        if (row == null)
        {
            return;
        }

        row.Working = !row.Working;
    }

    /// <summary>
    /// Any value that isn't Sunday to Friday, including out-of-range numbers, gets the Saturday
    /// label.
    /// </summary>
    private string DayLabel(DayOfWeek day) => day switch
    {
        DayOfWeek.Sunday => _loc.T("DaySunday"),
        DayOfWeek.Monday => _loc.T("DayMonday"),
        DayOfWeek.Tuesday => _loc.T("DayTuesday"),
        DayOfWeek.Wednesday => _loc.T("DayWednesday"),
        DayOfWeek.Thursday => _loc.T("DayThursday"),
        DayOfWeek.Friday => _loc.T("DayFriday"),
        _ => _loc.T("DaySaturday")
    };

    private async Task LoadCategoryChoicesAsync()
    {
        var names = await _skills.GetCatalogCategoryNamesAsync();
        // Cleared and refilled on every LoadAsync, which drops any ticks set on the old choices.
        CategoryChoices.Clear();
        foreach (var name in names)
        {
            CategoryChoices.Add(new TechnicianCategoryChoice { Name = name });
        }
    }

    private async Task LoadAssignedCategoriesAsync(int employeeId)
    {
        // Loads the catalog first if it is empty so there are choices to tick.
        if (CategoryChoices.Count == 0)
        {
            await LoadCategoryChoicesAsync();
        }

        var assigned = await _skills.GetAssignedCategoriesAsync(employeeId);
        ApplyCategorySelections(assigned);
    }

    /// <summary>
    /// Names are trimmed and matched without case; when every catalog category is assigned, none is
    /// ticked, so with catalog {Nails, Hair} and assigned {nails, hair} both stay unticked, while
    /// assigned {Nails} ticks only Nails.
    /// </summary>
    private void ApplyCategorySelections(IReadOnlyList<string> assigned)
    {
        var assignedSet = new HashSet<string>(
            assigned.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()),
            StringComparer.OrdinalIgnoreCase);
        var catalogNames = CategoryChoices.Select(c => c.Name).ToList();
        var allMatch = catalogNames.Count > 0 && catalogNames.All(assignedSet.Contains);

        foreach (var choice in CategoryChoices)
        {
            choice.IsSelected = !allMatch && assignedSet.Contains(choice.Name);
        }
    }

    private IReadOnlyList<string> SelectedCategoryNames()
    {
        return CategoryChoices
            .Where(c => c.IsSelected)
            .Select(c => c.Name)
            .ToList();
    }

    /// <summary>
    /// Any salary type other than Hourly or Salary stores the commission percent as the primary
    /// amount.
    /// </summary>
    private decimal PrimaryPayAmount()
    {
        return EditSalaryType switch
        {
            SalaryType.Hourly => EditHourlyRate,
            SalaryType.Salary => EditMonthlySalary,
            _ => EditCommissionPercent
        };
    }

    [RelayCommand]
    private void CaptureAvatar()
    {
        if (!_auth.CanManageStaff)
        {
            return;
        }

        OpenAvatarCamera();
    }

    [RelayCommand]
    private async Task TakeAvatarPhotoAsync()
    {
        if (!_auth.CanManageStaff)
        {
            return;
        }

        // The file label prefers the name typed in the form, then the selected employee's name,
        // then "staff".
        var label = !string.IsNullOrWhiteSpace(EditName)
            ? EditName.Trim()
            : SelectedEmployee?.FullName ?? "staff";

        var path = AvatarFilePath(label);
        // TrySaveSnapshot fails while no preview frame is ready; the form stays open so the user
        // can retry.
        if (!_camera.TrySaveSnapshot(path))
        {
            CameraStatus = "Wait for the live preview, then take the photo.";
            StatusMessage = CameraStatus;
            return;
        }

        // Stop the preview as soon as the photo is saved.
        _camera.SetPreviewEnabled(false);
        CloseAvatarCamera();
        EditAvatarPath = path;
        OnPropertyChanged(nameof(HasEditAvatar));

        // An existing employee gets the photo saved and enrolled at once; a new one only holds the
        // path until SaveAsync creates the record.
        if (SelectedEmployee != null)
        {
            var employeeId = SelectedEmployee.Id;
            var name = SelectedEmployee.FullName;
            SelectedEmployee.AvatarImagePath = path;
            SelectedEmployee.UpdatedAt = DateTime.UtcNow;
            await _employees.UpdateAsync(SelectedEmployee);

            var enroll = await _face.EnrollAsync(employeeId, path);
            // The photo is kept even when enrollment fails; the failure message from the face
            // service is shown after it.
            StatusMessage = enroll.Success
                ? _loc.T("EmployeeAvatarSaved", name)
                : "Photo saved. " + enroll.Message;
        }
        else
        {
            StatusMessage = "Photo saved. Save the employee to keep it.";
        }

        // Reloads the list so the row shows the new avatar.
        await LoadAsync();
    }

    [RelayCommand]
    private void CloseAvatarCamera()
    {
        // Nothing to do when the camera was never opened, so callers like CancelEdit and Leave can
        // call this freely.
        if (!IsAvatarCameraOpen && !IsCameraRunning)
        {
            return;
        }

        // Handlers are removed before stopping so no late frame or status reaches the page; Stop
        // runs only while the service reports it is busy.
        DetachCamera();
        if (_camera.IsBusy)
        {
            _camera.Stop();
        }

        IsCameraRunning = false;
        IsAvatarCameraOpen = false;
        CameraPreview = null;
    }

    /// <summary>Called when the admin page is closed so the webcam stops.</summary>
    public void Leave()
    {
        CloseAvatarCamera();
    }

    /// <summary>
    /// The hint is shown first; if Start fails, the service's status text replaces it and the panel
    /// stays open with the camera marked not running.
    /// </summary>
    private void OpenAvatarCamera()
    {
        IsAvatarCameraOpen = true;
        CameraStatus = _loc.T("EmployeeAvatarHint");
        AttachCamera();
        _camera.SetPreviewEnabled(true);
        if (!_camera.Start())
        {
            IsCameraRunning = false;
            CameraStatus = _camera.Status;
            StatusMessage = CameraStatus;
            return;
        }

        IsCameraRunning = true;
        CameraStatus = _camera.Status;
    }

    private void AttachCamera()
    {
        // Removing before adding keeps one subscription of each handler even when the camera is
        // opened several times.
        _camera.PreviewUpdated -= OnPreview;
        _camera.StatusChanged -= OnCameraStatus;
        _camera.PreviewUpdated += OnPreview;
        _camera.StatusChanged += OnCameraStatus;
    }

    private void DetachCamera()
    {
        _camera.PreviewUpdated -= OnPreview;
        _camera.StatusChanged -= OnCameraStatus;
    }

    /// <summary>
    /// Frames may arrive off the UI thread, so the property is set through RunOnUi; frames arriving
    /// after the panel closed are dropped.
    /// </summary>
    private void OnPreview(object? sender, BitmapSource frame)
    {
        RunOnUi(() =>
        {
            if (!IsAvatarCameraOpen)
            {
                return;
            }

            if (!ReferenceEquals(CameraPreview, frame))
            {
                CameraPreview = frame;
            }
        });
    }

    private void OnCameraStatus(object? sender, string status)
    {
        RunOnUi(() =>
        {
            if (IsAvatarCameraOpen)
            {
                CameraStatus = status;
            }
        });
    }

    /// <summary>
    /// Invalid file-name characters become underscores, so "Ann/Lee" gives a prefix of "Ann_Lee";
    /// an empty label becomes "staff", and a UTC timestamp to the second is appended, so two shots
    /// of one label in the same second share a name.
    /// </summary>
    private static string AvatarFilePath(string label)
    {
        var safe = string.Join("_", (label ?? "staff")
            .Split(Path.GetInvalidFileNameChars()));
        if (string.IsNullOrWhiteSpace(safe))
        {
            safe = "staff";
        }

        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "dalsaNo", "Avatars");
        // Creates the avatar folder under local app data if it isn't there yet.
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, $"{safe}_{DateTime.UtcNow:yyyyMMddHHmmss}.jpg");
    }

    /// <summary>
    /// Runs inline when there is no application dispatcher or when already on its thread; otherwise
    /// queues the action without waiting.
    /// </summary>
    private static void RunOnUi(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        _ = dispatcher.BeginInvoke(action);
    }

    [RelayCommand]
    private async Task ToggleActiveAsync(Employee? employee)
    {
        if (!_auth.CanManageStaff || employee == null)
        {
            return;
        }

        // Reload the row by Id and toggle that copy.
        var tracked = await _employees.GetByIdAsync(employee.Id);
        if (tracked == null)
        {
            return;
        }

        // Switching off follows the same rules as delete: not your own account, not the last active owner.
        if (tracked.IsActive)
        {
            if (_auth.CurrentEmployee?.Id == tracked.Id)
            {
                StatusMessage = _loc.T("EmployeeDeleteSelf");
                return;
            }

            // The other-owner check reads the loaded list, like DeleteAsync.
            if (tracked.Role == EmployeeRole.Owner
                && !EmployeesList.Any(e => e.IsActive && e.Role == EmployeeRole.Owner && e.Id != tracked.Id))
            {
                StatusMessage = _loc.T("EmployeeDeleteLastOwner");
                return;
            }
        }

        tracked.IsActive = !tracked.IsActive;
        tracked.UpdatedAt = DateTime.UtcNow;
        await _employees.UpdateAsync(tracked);
        await _audit.LogAsync(tracked.IsActive ? "EmployeeActivated" : "EmployeeDeactivated", tracked.FullName);
        await LoadAsync();
        // Read after the reload, so the message reflects the new state of the tracked copy.
        StatusMessage = tracked.IsActive
            ? _loc.T("EmployeeTurnedOn", tracked.FullName)
            : _loc.T("EmployeeTurnedOff", tracked.FullName);
        _appointments.PublishOnlineScheduleAsync();
        _catalog.PublishToCloudAsync();
    }

    [RelayCommand]
    private async Task RevokePhoneAppAsync(Employee? employee)
    {
        if (!_auth.CanManageStaff || employee == null)
        {
            return;
        }

        // The cloud access call is keyed by phone, so an employee without one can't be changed.
        if (string.IsNullOrWhiteSpace(employee.Phone))
        {
            StatusMessage = _loc.T("EmployeePhoneAppNeedPhone");
            return;
        }

        var confirm = MessageBox.Show(
            _loc.T("EmployeeRevokePhoneAppConfirm", employee.FullName),
            _loc.T("EmployeeRevokePhoneApp"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        // ConfigureAwait(true) resumes on the captured context, so StatusMessage is set on the UI
        // thread; only a successful call is audited.
        var ok = await _cloud.SetStaffMobileAccessAsync(employee.Phone, employee.FullName, revoke: true)
            .ConfigureAwait(true);
        StatusMessage = ok
            ? _loc.T("EmployeePhoneAppRevoked", employee.FullName)
            : _loc.T("EmployeePhoneAppCloudFail");
        if (ok)
        {
            await _audit.LogAsync("StaffPhoneAppRevoked", employee.FullName);
        }
    }

    [RelayCommand]
    private async Task AllowPhoneAppAsync(Employee? employee)
    {
        if (!_auth.CanManageStaff || employee == null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(employee.Phone))
        {
            StatusMessage = _loc.T("EmployeePhoneAppNeedPhone");
            return;
        }

        // Unlike revoke, allowing access asks for no confirmation.
        var ok = await _cloud.SetStaffMobileAccessAsync(employee.Phone, employee.FullName, revoke: false)
            .ConfigureAwait(true);
        StatusMessage = ok
            ? _loc.T("EmployeePhoneAppAllowed", employee.FullName)
            : _loc.T("EmployeePhoneAppCloudFail");
        if (ok)
        {
            await _audit.LogAsync("StaffPhoneAppAllowed", employee.FullName);
        }
    }
}
