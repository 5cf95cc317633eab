/*
 * Backs the customer screen of a register: a searchable, filterable list of customers, an editor
 * with Profile, Wallet and History panels, a ticket preview with reprint and return, and
 * owner-only import and export through a file, SQL Server or a cloud backup unlocked by a code
 * sent to the owner's phone. RefreshAsync is the one path that reloads the list. Search text
 * changes reach it after a 180 ms debounce, filter changes call it directly, and most edits call
 * it after writing through the repository. Each refresh takes a generation number, so a slower,
 * older lookup cannot overwrite the result of a newer one. Editor state lives in the generated
 * Edit* properties plus _editId, where 0 means an unsaved customer. Many bound flags are computed,
 * so NotifyList and NotifyEditor must run after the values they read change.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services;
using dalsaNo.Services.DataTransfer;
using dalsaNo.Services.Interfaces;

namespace dalsaNo.ViewModels;

public partial class CustomersViewModel : Base.ViewModelBase, Base.IDeskRefresh
{
    /// <summary>
    /// Services are set once in the constructor and never reassigned. _customers carries every
    /// customer read and write, including wallet adjustments, the ledger and the list summary.
    /// </summary>
    private readonly ICustomerRepository _customers;
    private readonly ISaleRepository _sales;
    private readonly ISalonSettingsRepository _settings;
    private readonly IReceiptPrintService _receipts;
    private readonly IAuthService _auth;
    private readonly IKioskConfirmService _confirm;
    private readonly IAppToastService _toast;
    /// <summary>
    /// _returns performs the actual ticket return. This class only asks the confirmation questions
    /// and passes along whether to add store credit.
    /// </summary>
    private readonly ISaleReturnService _returns;
    private readonly IReportPrintService _reports;
    private readonly ICustomerTransferService _transfer;
    private readonly ICustomerBackupClient _backup;
    /// <summary>
    /// Id of the customer open in the editor, or 0 for a new, unsaved one. It decides whether
    /// SaveAsync updates or adds, and it gates wallet, statement and delete actions. Because it is
    /// a plain field, CanEditWallet and CanDelete reach the view only when NotifyEditor runs.
    /// </summary>
    private int _editId;
    /// <summary>
    /// Order shown in the ticket preview, used by ReprintAsync and ReturnTicketAsync. Closing the
    /// preview only hides it, so this field keeps the last order opened.
    /// </summary>
    private SaleOrder? _selectedTicket;
    /// <summary>
    /// Token source for the pending debounced search. Each keystroke cancels the previous one so
    /// that only the last pause triggers a lookup.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// Incremented by every RefreshAsync call. A refresh whose number no longer matches drops its
    /// results instead of writing them.
    /// </summary>
    private int _refreshGen;
    /// <summary>
    /// Maximum rows fetched for the list. ListHint repeats the number 80 in its text, so changing
    /// this means changing those strings too.
    /// </summary>
    private const int PageSize = 80;
    /// <summary>
    /// UTC time of the last refresh start. It is reset to default on sign-out and handed to
    /// Base.DeskStamp.Due to decide whether RefreshIfStaleAsync reloads.
    /// </summary>
    private DateTime _deskStamp;

    public CustomersViewModel(
        ICustomerRepository customers,
        ISaleRepository sales,
        ISalonSettingsRepository settings,
        IReceiptPrintService receipts,
        IAuthService auth,
        IKioskConfirmService confirm,
        IAppToastService toast,
        ISaleReturnService returns,
        IReportPrintService reports,
        ICustomerTransferService transfer,
        ICustomerBackupClient backup)
    {
        _customers = customers;
        _sales = sales;
        _settings = settings;
        _receipts = receipts;
        _auth = auth;
        _confirm = confirm;
        _toast = toast;
        _returns = returns;
        _reports = reports;
        _transfer = transfer;
        _backup = backup;
        // Every sign-in change reaches ForgetDeskSession, which acts only when nobody is signed in
        // afterwards.
        _auth.AuthChanged += (_, _) => ForgetDeskSession();
        // The first load starts without being awaited, because a constructor cannot await. A
        // failed lookup is caught inside RefreshAsync and shown as a status message.
        _ = RefreshAsync();
    }

    /// <summary>
    /// Leaves the list alone while the editor or a ticket preview is open, so a background reload
    /// never runs under a panel in use. Otherwise it reloads only when DeskStamp.Due reports the
    /// stamp as due.
    /// </summary>
    public Task RefreshIfStaleAsync() =>
        IsEditing || IsTicketOpen || !Base.DeskStamp.Due(_deskStamp)
            ? Task.CompletedTask
            : RefreshAsync();

    /// <summary>
    /// Clears what the previous employee was looking at once the session has no employee.
    /// </summary>
    private void ForgetDeskSession()
    {
        // A switch from one employee to another keeps the screen as it is.
        if (_auth.CurrentEmployee is not null)
            return;

        // A default stamp is what the next RefreshIfStaleAsync passes to Due.
        _deskStamp = default;
        IsEditing = false;
        IsTicketOpen = false;
        // Clearing a non-empty search fires OnSearchTextChanged, which schedules a debounced
        // reload of the unfiltered list.
        if (!string.IsNullOrEmpty(SearchText))
            SearchText = string.Empty;
    }

    /// <summary>
    /// The CommunityToolkit generator turns each of these fields into a public notifying property
    /// and emits the partial On…Changed hooks used near the end of the class. Collections are
    /// replaced wholesale rather than mutated, so the view sees a property change, not item-level
    /// events.
    /// </summary>
    [ObservableProperty] private ObservableCollection<Customer> _items = [];
    [ObservableProperty] private ObservableCollection<EmployeeTicketRow> _tickets = [];
    [ObservableProperty] private ObservableCollection<CustomerFavoriteRow> _favorites = [];
    [ObservableProperty] private ObservableCollection<CustomerLedger> _ledger = [];
    [ObservableProperty] private string _searchText = string.Empty;
    /// <summary>
    /// Filter key passed straight to BrowseAsync. SetFilter lets any trimmed text through, and the
    /// six IsFilter flags cover the known values.
    /// </summary>
    [ObservableProperty] private string _filter = "All";
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private bool _isSearchOpen;
    [ObservableProperty] private bool _isTicketOpen;
    [ObservableProperty] private string _editorTitle = "New customer";
    [ObservableProperty] private string _editorPanel = "Profile";
    [ObservableProperty] private string _editName = string.Empty;
    [ObservableProperty] private string _editPhone = string.Empty;
    [ObservableProperty] private string _editEmail = string.Empty;
    [ObservableProperty] private string _editAddress = string.Empty;
    [ObservableProperty] private string _editNotes = string.Empty;
    [ObservableProperty] private string _editBirthdayText = string.Empty;
    [ObservableProperty] private string _editTier = "Regular";
    [ObservableProperty] private string _editTaxExemptNumber = string.Empty;
    /// <summary>
    /// Path to a copy of the certificate photo stored on this register, or null. BeginEditAsync
    /// keeps it only when the file still exists.
    /// </summary>
    [ObservableProperty] private string? _editTaxExemptImagePath;
    [ObservableProperty] private string _editTaxExemptExpiresText = string.Empty;
    [ObservableProperty] private string _editContact = "SMS";
    [ObservableProperty] private bool _editOptIn = true;
    [ObservableProperty] private bool _editActive = true;
    /// <summary>
    /// The credit limit is clamped to zero or more when saved, and TermsDays of zero or less is
    /// stored as 30.
    /// </summary>
    [ObservableProperty] private decimal _editCreditLimit;
    [ObservableProperty] private int _editTermsDays = 30;
    /// <summary>
    /// Placeholder until LoadProfileExtrasAsync replaces it with HouseStatement.Summary for a saved
    /// customer.
    /// </summary>
    [ObservableProperty] private string _statementSummary = "Save the customer, then open Wallet to see aging.";
    /// <summary>
    /// Selects which balance AdjustWalletAsync changes. Neither BeginAdd nor BeginEditAsync resets
    /// it, so the last choice carries over between customers.
    /// </summary>
    [ObservableProperty] private string _walletKind = "Points";
    [ObservableProperty] private decimal _walletAmount;
    [ObservableProperty] private string _walletNote = string.Empty;
    [ObservableProperty] private string _walletSummary = string.Empty;
    /// <summary>
    /// Built from the order and settings in OpenTicketAsync for the ticket panel.
    /// </summary>
    [ObservableProperty] private TicketReceiptPreview? _receiptPreview;
    /// <summary>
    /// These totals come from SummarizeAsync. They are refreshed only on lookups without search
    /// text, so they keep their last values while a search is active.
    /// </summary>
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private int _vipCount;
    [ObservableProperty] private decimal _pointsTotal;
    [ObservableProperty] private decimal _creditTotal;
    [ObservableProperty] private decimal _debitTotal;
    [ObservableProperty] private bool _isBusy;
    /// <summary>
    /// True when more shoppers may exist than are shown. RefreshAsync sets it, and the hints below
    /// read it.
    /// </summary>
    [ObservableProperty] private bool _listTruncated;

    public bool IsFilterAll => Filter == "All";
    public bool IsFilterVip => Filter == "VIP";
    public bool IsFilterLapsed => Filter == "Lapsed";
    public bool IsFilterBirthday => Filter == "Birthday";
    public bool IsFilterCredit => Filter == "Credit";
    public bool IsFilterDebit => Filter == "Debit";
    public bool IsPanelProfile => EditorPanel == "Profile";
    public bool IsPanelWallet => EditorPanel == "Wallet";
    public bool IsPanelHistory => EditorPanel == "History";
    public bool IsTierRegular => EditTier == "Regular";
    public bool IsTierVip => EditTier == "VIP";
    public bool IsTierWholesale => EditTier == "Wholesale";
    /// <summary>
    /// Checks the disk on every read, so a photo deleted outside the app turns this false the next
    /// time it is evaluated.
    /// </summary>
    public bool HasTaxCertImage =>
        !string.IsNullOrWhiteSpace(EditTaxExemptImagePath) && File.Exists(EditTaxExemptImagePath);

    /// <summary>
    /// Three cases. A non-Wholesale tier gives the switch hint. Wholesale with neither a number nor
    /// an existing photo gives the warning. Wholesale with either one reads as on file.
    /// </summary>
    public string TaxCertHint =>
        !IsTierWholesale
            ? "Switch to Wholesale to store a tax-exempt certificate."
            : !HasTaxCertImage && string.IsNullOrWhiteSpace(EditTaxExemptNumber)
                ? "Wholesale checkout needs a certificate number or a photo of the tax-exempt form."
                : "Certificate on file. Wholesale checkout and tax exemption use this.";

    public bool IsContactSms => EditContact == "SMS";
    public bool IsContactPhone => EditContact == "Phone";
    public bool IsContactEmail => EditContact == "Email";
    public bool IsWalletPoints => WalletKind == "Points";
    public bool IsWalletCredit => WalletKind == "Credit";
    public bool IsWalletDebit => WalletKind == "Debit";
    public bool HasItems => Items.Count > 0;
    public bool IsEmpty => Items.Count == 0;
    public bool HasActiveSearch => !string.IsNullOrWhiteSpace(SearchText);
    public bool HasSearchHits => Items.Count > 0;
    public bool ShowSearchEmpty => HasActiveSearch && Items.Count == 0 && !IsBusy;
    public bool ShowSearchIdle => !HasActiveSearch && Items.Count == 0 && !IsBusy;
    public bool ShowSearchBusy => IsBusy && Items.Count == 0;
    public bool HasTickets => Tickets.Count > 0;
    public bool HasFavorites => Favorites.Count > 0;
    public bool HasLedger => Ledger.Count > 0;
    /// <summary>
    /// The wallet and delete actions need a saved row. A new customer has _editId 0 until SaveAsync
    /// stores the created id.
    /// </summary>
    public bool CanEditWallet => _editId > 0;
    public bool CanDelete => _editId > 0;
    /// <summary>
    /// Example: filter "VIP", no search, not busy, no rows: the view shows the "No customers match
    /// this filter" text. With search " ann " the text quotes the trimmed “ann”.
    /// </summary>
    public string EmptyHint =>
        IsBusy
            ? "Looking up shoppers…"
            : !HasActiveSearch
                ? Filter == "All"
                    ? "No customers yet. Search a name or phone, or tap New."
                    : "No customers match this filter. Search to find someone in the full book."
                : $"No shopper matches “{SearchText.Trim()}”.";
    /// <summary>
    /// Example: filter All, no search, 80 rows, TotalCount 250, truncated: "Recent 80 of 250
    /// shoppers. Search to find anyone." Untruncated with 1 row: "1 shopper." With a search of 3
    /// hits: "3 matches for “ann”."
    /// </summary>
    public string ListHint =>
        IsBusy
            ? "Looking up shoppers…"
            : !HasActiveSearch
                ? Filter == "All"
                    ? ListTruncated
                        ? $"Recent {Items.Count} of {TotalCount:N0} shoppers. Search to find anyone."
                        : $"{Items.Count} shopper{(Items.Count == 1 ? "" : "s")}."
                    : $"{Items.Count} in this filter{(ListTruncated ? " · showing first 80" : "")}. Search to find anyone."
                : $"{Items.Count} match{(Items.Count == 1 ? "" : "es")} for “{SearchText.Trim()}”{(ListTruncated ? " · showing first 80" : "")}.";
    /// <summary>
    /// Uses only Items.Count and the trimmed search, so it is raised from both NotifyList and
    /// OnIsBusyChanged.
    /// </summary>
    public string SearchHint => !HasActiveSearch
        ? Items.Count > 0
            ? "Recent shoppers below. Type a name or phone to search everyone."
            : "Type a name or phone. Matches appear as you type."
        : $"{Items.Count} match{(Items.Count == 1 ? "" : "es")} for “{SearchText.Trim()}”.";
    public string SearchButtonLabel => !HasActiveSearch ? "Search" : "Search · on";
    public string HistoryEmpty => "No paid tickets for this customer yet.";
    /// <summary>
    /// Fixed text built from literal constants, which format to 1, 1.5 and 100. It does not read
    /// LoyaltyRules, so a change there leaves this hint unchanged.
    /// </summary>
    public string LoyaltyHint => $"Earn {1m:0.##} pt per $1 · VIP ×{1.5m:0.#} · {100m:0} pts = $1";

    /// <summary>
    /// Reloads the list and, when there is no search text, the summary totals. It reads SearchText
    /// and Filter once at the start, so edits made during the await start their own refresh rather
    /// than changing this one.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        _deskStamp = DateTime.UtcNow;
        // Example: typing "an" starts generation 5, then "ann" starts 6. When 5's lookup returns
        // later, 5 no longer equals 6, and its rows are discarded.
        var gen = Interlocked.Increment(ref _refreshGen);
        var query = SearchText;
        var filter = Filter;
        IsBusy = true;
        try
        {
            IReadOnlyList<Customer> list;
            try
            {
                // Asks for at most PageSize rows for the captured query and filter.
                list = await _customers.BrowseAsync(query, filter, PageSize);
            }
            catch (Exception)
            {
                // A failure from a superseded lookup stays silent. A current failure shows a
                // message and an empty list.
                if (gen != _refreshGen)
                    return;

                StatusMessage = "Could not look up shoppers.";
                list = Array.Empty<Customer>();
            }

            if (gen != _refreshGen)
                return;

            // The collection is replaced, so NotifyList must follow to update the properties that
            // count Items.
            Items = new ObservableCollection<Customer>(list);
            // With no search and filter All, truncation compares against the active total, which
            // on this first pass is still the previous summary. Otherwise a full page of 80 rows
            // is taken to mean that more may exist.
            ListTruncated = string.IsNullOrWhiteSpace(query)
                ? filter == "All" ? TotalCount > Items.Count : Items.Count >= PageSize
                : Items.Count >= PageSize;
            // IsBusy is cleared before the summary call, so the list and its hints appear without
            // waiting for the totals.
            IsBusy = false;
            NotifyList();

            // Searches skip the summary, and the totals keep their earlier values.
            if (!string.IsNullOrWhiteSpace(query))
                return;

            try
            {
                // Summary failures are swallowed, so the list stays shown with the old totals.
                var summary = await _customers.SummarizeAsync();
                if (gen != _refreshGen)
                    return;

                TotalCount = summary.Active;
                VipCount = summary.Vip;
                PointsTotal = summary.Points;
                CreditTotal = summary.Credit;
                DebitTotal = summary.Debit;
                // Recomputed now that TotalCount is current. Example: 80 rows with 250 active
                // customers gives true, while 42 rows with 42 active gives false.
                ListTruncated = filter == "All"
                    ? TotalCount > Items.Count
                    : Items.Count >= PageSize;
                NotifyList();
            }
            catch (Exception)
            {
            }
        }
        finally
        {
            // Only the newest refresh clears IsBusy, so an older one finishing late cannot hide
            // the busy state of a lookup still running.
            if (gen == _refreshGen)
                IsBusy = false;
        }
    }

    /// <summary>
    /// A blank argument resets to All. Setting a new value triggers OnFilterChanged, which reloads
    /// right away without the search debounce.
    /// </summary>
    [RelayCommand]
    private void SetFilter(string filter) => Filter = string.IsNullOrWhiteSpace(filter) ? "All" : filter.Trim();

    [RelayCommand]
    private void OpenSearch()
    {
        // The search command toggles, so a second press closes the panel.
        if (IsSearchOpen)
        {
            IsSearchOpen = false;
            return;
        }

        // Opening search closes the editor and ticket panels, so only one overlay shows at a time.
        IsTicketOpen = false;
        IsEditing = false;
        IsSearchOpen = true;
    }

    [RelayCommand]
    private void CloseSearch() => IsSearchOpen = false;

    [RelayCommand]
    private void ClearSearch()
    {
        SearchText = string.Empty;
        StatusMessage = "Search cleared.";
    }

    [RelayCommand]
    private async Task PickSearchResultAsync(Customer? customer)
    {
        if (customer is null)
            return;

        // The search panel closes before the editor opens.
        IsSearchOpen = false;
        await BeginEditAsync(customer);
    }

    [RelayCommand]
    private void BeginAdd()
    {
        IsSearchOpen = false;
        // _editId 0 marks the editor as unsaved, which disables wallet and delete and makes
        // SaveAsync add a row.
        _editId = 0;
        EditorTitle = "New customer";
        EditorPanel = "Profile";
        EditName = string.Empty;
        EditPhone = string.Empty;
        EditEmail = string.Empty;
        EditAddress = string.Empty;
        EditNotes = string.Empty;
        EditBirthdayText = string.Empty;
        EditTier = "Regular";
        EditTaxExemptNumber = string.Empty;
        EditTaxExemptImagePath = null;
        EditTaxExemptExpiresText = string.Empty;
        EditContact = "SMS";
        EditOptIn = true;
        EditActive = true;
        EditCreditLimit = 0;
        EditTermsDays = 30;
        StatementSummary = "Save the customer, then open Wallet to see aging.";
        WalletAmount = 0;
        WalletNote = string.Empty;
        WalletSummary = "Save the profile first, then add points or credit.";
        // Empty collections stop the previous customer's history from showing under the new form.
        Tickets = new ObservableCollection<EmployeeTicketRow>();
        Favorites = new ObservableCollection<CustomerFavoriteRow>();
        Ledger = new ObservableCollection<CustomerLedger>();
        NotifyEditor();
        // Opening the editor last means the panel appears only after every field is reset.
        IsEditing = true;
    }

    [RelayCommand]
    private async Task BeginEditAsync(Customer? customer)
    {
        if (customer is null)
            return;

        // A fresh read picks up changes made since the list row was loaded. If the row is gone,
        // the list's copy still fills the form.
        var person = await _customers.GetByIdAsync(customer.Id) ?? customer;
        _editId = person.Id;
        EditorTitle = person.FullName;
        EditorPanel = "Profile";
        EditName = person.FullName;
        EditPhone = person.Phone ?? string.Empty;
        EditEmail = person.Email ?? string.Empty;
        EditAddress = person.Address ?? string.Empty;
        EditNotes = person.Notes ?? string.Empty;
        // Written as invariant MM/dd/yyyy, the first format TryParseDate accepts, so an unchanged
        // date saves back exactly.
        EditBirthdayText = person.Birthday?.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) ?? string.Empty;
        EditTier = person.Tier switch
        {
            CustomerTier.Vip => "VIP",
            CustomerTier.Wholesale => "Wholesale",
            _ => "Regular"
        };
        EditTaxExemptNumber = person.TaxExemptNumber ?? string.Empty;
        // File.Exists returns false for a null or missing path, so the form never points at a
        // photo that is not on this register.
        EditTaxExemptImagePath = File.Exists(person.TaxExemptImagePath) ? person.TaxExemptImagePath : null;
        EditTaxExemptExpiresText = person.TaxExemptExpiresAt?.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) ?? string.Empty;
        // A blank stored contact shows as SMS. Other stored text is kept as is, even if it is none
        // of the three buttons.
        EditContact = string.IsNullOrWhiteSpace(person.PreferredContact) ? "SMS" : person.PreferredContact;
        EditOptIn = person.MarketingOptIn;
        EditActive = person.IsActive;
        EditCreditLimit = person.CreditLimit;
        // A zero or negative term is shown as the 30-day default.
        EditTermsDays = person.TermsDays <= 0 ? 30 : person.TermsDays;
        WalletAmount = 0;
        WalletNote = string.Empty;
        WalletSummary = person.WalletLabel;
        NotifyEditor();
        // The editor opens before the history loads, so tickets, favorites and ledger fill in
        // afterwards.
        IsEditing = true;
        await LoadProfileExtrasAsync(person.Id);
    }

    [RelayCommand]
    private void Cancel()
    {
        // Cancel only hides the panels. Unsaved Edit* values stay until the next BeginAdd or
        // BeginEditAsync overwrites them.
        IsTicketOpen = false;
        IsEditing = false;
    }

    [RelayCommand]
    private void SetPanel(string panel)
    {
        // Any trimmed text is accepted. A value other than Profile, Wallet or History leaves all
        // three panel flags false.
        EditorPanel = string.IsNullOrWhiteSpace(panel) ? "Profile" : panel.Trim();
        NotifyEditor();
    }

    [RelayCommand]
    private void SetTier(string tier)
    {
        // Unknown input falls back to Regular, so EditTier always holds one of the three values
        // the save switch maps.
        EditTier = tier switch
        {
            "VIP" => "VIP",
            "Wholesale" => "Wholesale",
            _ => "Regular"
        };
        NotifyEditor();
    }

    [RelayCommand]
    private void SetContact(string contact)
    {
        EditContact = contact switch
        {
            "Phone" => "Phone",
            "Email" => "Email",
            _ => "SMS"
        };
        NotifyEditor();
    }

    [RelayCommand]
    private void SetWalletKind(string kind)
    {
        // Unknown input falls back to Points, matching the default arm of the ledger-kind switch
        // in AdjustWalletAsync.
        WalletKind = kind switch
        {
            "Credit" => "Credit",
            "Debit" => "Debit",
            _ => "Points"
        };
        NotifyEditor();
    }

    [RelayCommand]
    private async Task ImportCustomersAsync()
    {
        // Checks the subscription gate and the owner role before any dialog appears.
        if (!EnsureCustomerTransfer("Import customers")) return;
        // Yes is the default button, so pressing Enter goes straight to the cloud path.
        var q = MessageBox.Show("Bring customers back from this store's cloud backup?\n\nYes = this store's cloud (owner phone code)\nNo = file or SQL Server\nCancel = stop",
            "Import customers", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes);
        if (q == MessageBoxResult.Cancel) return;
        // ConfigureAwait(true) keeps the continuation on the UI thread, which is needed because
        // the code after it sets bound properties and shows windows.
        if (q == MessageBoxResult.Yes) { await TransferCloudAsync(false).ConfigureAwait(true); return; }
        // The second question separates the file source from SQL Server, and Cancel stops at
        // either step.
        var source = MessageBox.Show("Import customers from a CSV or JSON file?\n\nYes = file\nNo = SQL Server\nCancel = stop",
            "Import customers", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes);
        if (source == MessageBoxResult.Cancel)
            return;

        try
        {
            string message;
            if (source == MessageBoxResult.Yes)
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "Customer file|*.csv;*.json|CSV (*.csv)|*.csv|JSON (*.json)|*.json",
                    Title = "Import customers",
                };
                if (dialog.ShowDialog() != true)
                    return;

                StatusMessage = "Importing customers...";
                // The transfer service returns a message that becomes both the status line and the
                // toast.
                message = await _transfer.ImportFileAsync(dialog.FileName).ConfigureAwait(true);
            }
            else
            {
                var login = AskSql(export: false);
                if (login is null)
                    return;

                StatusMessage = "Importing customers from SQL Server...";
                message = await _transfer.ImportSqlAsync(login).ConfigureAwait(true);
            }

            StatusMessage = message;
            _toast.Show(message);
            // Only a successful import reloads the list. Any exception is shown as its own message
            // instead.
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
            _toast.Show(ex.Message);
        }
    }

    [RelayCommand]
    private async Task ExportCustomersAsync()
    {
        if (!EnsureCustomerTransfer("Export customers")) return;
        var q = MessageBox.Show("Save customers for this store so another register can bring them back?\n\nYes = this store's cloud (owner phone code)\nNo = file or SQL Server\nCancel = stop",
            "Export customers", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes);
        if (q == MessageBoxResult.Cancel) return;
        // Same three-way choice as the import. A finished export does not reload, because the
        // local data is unchanged.
        if (q == MessageBoxResult.Yes) { await TransferCloudAsync(true).ConfigureAwait(true); return; }
        var destination = MessageBox.Show("Export customers to a CSV or JSON file?\n\nYes = file\nNo = SQL Server\nCancel = stop",
            "Export customers", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes);
        if (destination == MessageBoxResult.Cancel)
            return;

        try
        {
            string message;
            if (destination == MessageBoxResult.Yes)
            {
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "CSV (*.csv)|*.csv|JSON (*.json)|*.json",
                    FileName = "customers.csv",
                    Title = "Export customers",
                };
                if (dialog.ShowDialog() != true)
                    return;

                StatusMessage = "Exporting customers...";
                message = await _transfer.ExportFileAsync(dialog.FileName).ConfigureAwait(true);
            }
            else
            {
                var login = AskSql(export: true);
                if (login is null)
                    return;

                StatusMessage = "Exporting customers to SQL Server...";
                // Returns early with no message when the SQL dialog is cancelled.
                message = await _transfer.ExportSqlAsync(login).ConfigureAwait(true);
            }

            StatusMessage = message;
            _toast.Show(message);
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
            _toast.Show(ex.Message);
        }
    }

    /// <summary>
    /// Cloud sharing in four steps: request a code for the owner's phone, ask for it, verify it to
    /// get a token, then upload or download with that token. The same purpose text goes to both the
    /// request and the verify calls.
    /// </summary>
    private async Task TransferCloudAsync(bool export)
    {
        var settings = await _settings.GetAsync().ConfigureAwait(true);
        // Both the store id and the store name come from setup, and a blank in either stops the
        // transfer before any network call.
        var storeId = settings.CloudSalonId?.Trim() ?? string.Empty;
        var storeName = settings.SalonName?.Trim() ?? string.Empty;
        if (storeId.Length == 0 || storeName.Length == 0)
        {
            StatusMessage = "Set the store name and store ID in setup before sharing customers.";
            _toast.Show(StatusMessage);
            return;
        }
        var purpose = export ? "export" : "import";
        try
        {
            StatusMessage = "Sending a code to the owner phone...";
            // When no code is sent, the hint explains why and the flow stops there.
            var (sent, hint) = await _backup.RequestOtpAsync(storeId, storeName, purpose).ConfigureAwait(true);
            if (!sent) { StatusMessage = hint; _toast.Show(hint); return; }
            // Null means the owner dialog was cancelled, which ends the flow without a message.
            var entered = AskOtp(hint);
            if (entered is null) return;
            StatusMessage = "Checking the owner code...";
            (bool verified, string message, string token) = await _backup
                .VerifyOtpAsync(storeId, storeName, purpose, entered).ConfigureAwait(true);
            // A success flag without a usable token is treated as a failure.
            if (!verified || string.IsNullOrWhiteSpace(token))
            {
                StatusMessage = message; _toast.Show(message); return;
            }
            if (export)
            {
                // A temporary JSON file with a fresh GUID in its name gives each export its own
                // file.
                var path = Path.Combine(Path.GetTempPath(), "brametia-customers-" + Guid.NewGuid().ToString("N") + ".json");
                try
                {
                    StatusMessage = "Saving customers for this store...";
                    // The local export message is kept, so a successful upload reports both how
                    // much was gathered and where it went.
                    var gathered = await _transfer.ExportFileAsync(path).ConfigureAwait(true);
                    (bool ok, string uploadMessage) = await _backup.UploadAsync(storeId, storeName, token, path).ConfigureAwait(true);
                    // On upload failure the service's message replaces the gathered text.
                    StatusMessage = ok ? gathered + " Saved in the cloud for " + storeName + " (" + storeId + ")." : uploadMessage;
                }
                finally { try { File.Delete(path); } catch { } }
            }
            else
            {
                // The temporary file is deleted in the finally, whether the import succeeds or
                // throws, and a failed delete is ignored.
                StatusMessage = "Bringing back this store's customers...";
                (bool ok, string msg, string downloadedPath) = await _backup.DownloadAsync(storeId, storeName, token).ConfigureAwait(true);
                // A failed or empty download ends here with its own toast, skipping the shared one
                // below.
                if (!ok || string.IsNullOrWhiteSpace(downloadedPath)) { StatusMessage = msg; _toast.Show(msg); return; }
                try
                {
                    // The downloaded file goes through the same file import as a manual one, and
                    // the list reloads afterwards.
                    var importMessage = await _transfer.ImportFileAsync(downloadedPath).ConfigureAwait(true);
                    StatusMessage = importMessage; await RefreshAsync();
                }
                finally { try { File.Delete(downloadedPath); } catch { } }
            }
            // Shows whatever the chosen branch left in StatusMessage.
            _toast.Show(StatusMessage);
        }
        catch (Exception ex)
        {
            // Exceptions from any step, including the code request, end up in the status line and
            // a toast.
            StatusMessage = ex.Message; _toast.Show(ex.Message);
        }
    }

    /// <summary>
    /// Returns the entered code, or null when the dialog closes without confirmation.
    /// </summary>
    private static string? AskOtp(string hint)
    {
        // The dialog is owned by the active window, falling back to the main window, so it stays
        // on top of the screen that opened it.
        var dialog = new Views.Dialogs.CustomerOtpWindow(hint)
        {
            Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                ?? Application.Current?.MainWindow
        };
        return dialog.ShowDialog() == true ? dialog.Code : null;
    }

    /// <summary>
    /// Cloud, file and SQL transfers all pass through here first.
    /// </summary>
    private bool EnsureCustomerTransfer(string action)
    {
        // A refused subscription check returns quietly, with no message from this method.
        if (!Services.Subscription.SubscriptionUiGate.EnsureMutation("Customers")) return false;
        var role = _auth.CurrentEmployee?.Role;
        // Only the Owner role passes. No signed-in employee gives a null role and is refused like
        // any other role.
        if (role is Models.EmployeeRole.Owner) return true;
        StatusMessage = action + " stays with the owner.";
        _toast.Show(StatusMessage);
        return false;
    }

    /// <summary>
    /// Returns the SQL login entered in the dialog, or null when it is cancelled.
    /// </summary>
    private static PosSqlLogin? AskSql(bool export)
    {
        var dialog = new Views.Dialogs.CustomerSqlWindow(export)
        {
            Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                ?? Application.Current?.MainWindow
        };
        return dialog.ShowDialog() == true ? dialog.Login : null;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Validation runs in order: subscription gate, name, birthday, certificate expiry. The
        // first failure sets a message and stops without saving anything.
        if (!Services.Subscription.SubscriptionUiGate.EnsureMutation("Customers")) return;
        if (string.IsNullOrWhiteSpace(EditName))
        {
            StatusMessage = "Name is required.";
            return;
        }

        // A blank birthday saves as null. Text that fails to parse blocks the save instead of
        // being dropped.
        DateTime? birthday = null;
        if (!string.IsNullOrWhiteSpace(EditBirthdayText))
        {
            if (!TryParseDate(EditBirthdayText, out var parsed))
            {
                StatusMessage = "Birthday like 09/17/1990, or leave it blank.";
                return;
            }

            // Only the date part is kept, so any time in the text is discarded.
            birthday = parsed.Date;
        }

        DateTime? taxExpires = null;
        if (!string.IsNullOrWhiteSpace(EditTaxExemptExpiresText))
        {
            if (!TryParseDate(EditTaxExemptExpiresText, out var exp))
            {
                StatusMessage = "Certificate expires like 12/31/2027, or leave it blank.";
                return;
            }

            taxExpires = exp.Date;
        }

        // Maps the editor's tier text back to the enum. Anything other than VIP or Wholesale saves
        // as Regular.
        var tier = EditTier switch
        {
            "VIP" => CustomerTier.Vip,
            "Wholesale" => CustomerTier.Wholesale,
            _ => CustomerTier.Regular
        };

        // A saved customer is re-read and updated field by field. If it was removed in the
        // meantime, the save stops with a message.
        if (_editId > 0)
        {
            var tracked = await _customers.GetByIdAsync(_editId);
            if (tracked is null)
            {
                StatusMessage = "That customer was removed.";
                return;
            }

            tracked.FullName = EditName.Trim();
            tracked.Phone = BlankToNull(EditPhone);
            tracked.Email = BlankToNull(EditEmail);
            tracked.Address = BlankToNull(EditAddress);
            tracked.Notes = BlankToNull(EditNotes);
            tracked.Birthday = birthday;
            tracked.Tier = tier;
            tracked.TaxExemptNumber = BlankToNull(EditTaxExemptNumber);
            tracked.TaxExemptImagePath = BlankToNull(EditTaxExemptImagePath);
            tracked.TaxExemptExpiresAt = taxExpires;
            tracked.PreferredContact = EditContact;
            tracked.MarketingOptIn = EditOptIn;
            tracked.IsActive = EditActive;
            // A negative limit is stored as 0. Example: -50 saves as 0, while 200 stays 200.
            tracked.CreditLimit = Math.Max(0, EditCreditLimit);
            tracked.TermsDays = EditTermsDays <= 0 ? 30 : EditTermsDays;
            // Header and wallet text are taken from the saved entity, so they show its trimmed
            // name and current balances.
            await _customers.UpdateAsync(tracked);
            EditorTitle = tracked.FullName;
            WalletSummary = tracked.WalletLabel;
        }
        else
        {
            // Optional text fields pass through BlankToNull, so whitespace-only input is stored as
            // null and other text is trimmed.
            var created = await _customers.AddAsync(new Customer
            {
                FullName = EditName.Trim(),
                Phone = BlankToNull(EditPhone),
                Email = BlankToNull(EditEmail),
                Address = BlankToNull(EditAddress),
                Notes = BlankToNull(EditNotes),
                Birthday = birthday,
                Tier = tier,
                TaxExemptNumber = BlankToNull(EditTaxExemptNumber),
                TaxExemptImagePath = BlankToNull(EditTaxExemptImagePath),
                TaxExemptExpiresAt = taxExpires,
                PreferredContact = EditContact,
                MarketingOptIn = EditOptIn,
                IsActive = EditActive,
                CreditLimit = Math.Max(0, EditCreditLimit),
                TermsDays = EditTermsDays <= 0 ? 30 : EditTermsDays
            });
            // Storing the new id turns later saves into updates and enables wallet and delete.
            _editId = created.Id;
            EditorTitle = created.FullName;
            WalletSummary = created.WalletLabel;
        }

        // The status is set after the refresh, so it replaces any lookup error that RefreshAsync
        // wrote.
        await RefreshAsync();
        // A Wholesale customer saved with neither a certificate number nor an existing photo gets
        // a reminder instead of the plain confirmation.
        StatusMessage = tier == CustomerTier.Wholesale && string.IsNullOrWhiteSpace(EditTaxExemptNumber) && !HasTaxCertImage
            ? "Customer saved. Add a tax-exempt number or photo before wholesale checkout."
            : "Customer saved.";
        _toast.Show(StatusMessage);
        NotifyEditor();
    }

    [RelayCommand]
    private void PickTaxCertificate()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Tax-exempt certificate photo",
            Filter = "Images|*.jpg;*.jpeg;*.png;*.webp;*.bmp|All files|*.*",
        };

        if (dlg.ShowDialog() != true)
            return;

        try
        {
            var ext = Path.GetExtension(dlg.FileName);
            // The target path comes from WholesaleCheckout using the current name and the picked
            // file's extension. Example: a .png photo keeps .png.
            var dest = WholesaleCheckout.NewImagePath(EditName, ext);
            // The photo is copied rather than referenced, and overwrite lets the copy replace a
            // file already at that path.
            File.Copy(dlg.FileName, dest, overwrite: true);
            // Only the editor field changes here. The customer row gets the path on the next
            // SaveAsync.
            EditTaxExemptImagePath = dest;
            NotifyEditor();
            StatusMessage = "Certificate photo saved on this register.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not copy the photo. " + ex.Message;
        }
    }

    [RelayCommand]
    private void ClearTaxCertificate()
    {
        // Clears only the form field. The copied file stays on disk, and the saved row changes
        // when SaveAsync runs.
        EditTaxExemptImagePath = null;
        NotifyEditor();
    }

    [RelayCommand]
    private async Task PrintStatementAsync()
    {
        // Statements need a stored customer, so an unsaved form gets a prompt instead.
        if (_editId <= 0)
        {
            StatusMessage = "Save the customer before printing a statement.";
            return;
        }

        var person = await _customers.GetByIdAsync(_editId);
        if (person is null)
            return;

        var settings = await _settings.GetAsync();
        // Uses the Ledger collection already loaded for the editor, up to 80 entries, rather than
        // reading the ledger again.
        var lines = HouseStatement.PrintLines(person, Ledger, settings, DateTime.Today);
        // The report name includes the customer id. Example: id 42 prints as Statement-42, sent to
        // the invoice-or-receipt printer from settings.
        StatusMessage = _reports.Print(lines, settings, $"Statement-{person.Id}", SavedPrinters.InvoiceOrReceipt(settings));
        _toast.Show(StatusMessage);
    }

    /// <summary>
    /// Adds to or takes from one balance. The direction text "Take", in any letter case, subtracts,
    /// and anything else adds.
    /// </summary>
    [RelayCommand]
    private async Task AdjustWalletAsync(string direction)
    {
        if (!Services.Subscription.SubscriptionUiGate.EnsureMutation("Customers")) return;
        if (_editId <= 0)
        {
            StatusMessage = "Save the customer first.";
            return;
        }

        if (WalletAmount <= 0)
        {
            StatusMessage = "Enter an amount greater than 0.";
            return;
        }

        // Example: amount 25 with Take gives -25. Amounts of zero or less were already rejected,
        // so signed is never 0.
        var signed = string.Equals(direction, "Take", StringComparison.OrdinalIgnoreCase)
            ? -WalletAmount
            : WalletAmount;
        var kind = WalletKind switch
        {
            "Credit" => CustomerLedgerKind.Credit,
            "Debit" => CustomerLedgerKind.Debit,
            _ => CustomerLedgerKind.Points
        };

        var verb = signed > 0 ? "Add" : "Take";
        // Points show as whole numbers and money in the current culture's currency format.
        // Example: 12.6 points reads 13 pts while 12.6 is what gets stored.
        var label = kind == CustomerLedgerKind.Points
            ? $"{Math.Abs(signed):0} pts"
            : Math.Abs(signed).ToString("C");
        // The wallet kind is lower-cased in the title, as in "Take credit".
        var proceed = await _confirm.ConfirmAsync(
            verb + " " + WalletKind.ToLowerInvariant(),
            $"{verb} {label} for {EditorTitle}?",
            verb,
            "Cancel").ConfigureAwait(true);
        if (!proceed)
            return;

        // A blank note is filled with the action, such as "Add points".
        var note = string.IsNullOrWhiteSpace(WalletNote) ? verb + " " + WalletKind.ToLowerInvariant() : WalletNote.Trim();
        // The signed amount goes to the repository with the current employee's id, which is null
        // when nobody is signed in.
        await _customers.AdjustWalletAsync(_editId, kind, signed, note, _auth.CurrentEmployee?.Id);
        WalletAmount = 0;
        // The profile reloads first for its wallet text, ledger and statement, then the list
        // reloads for its totals.
        await ReloadSelectedAsync();
        await RefreshAsync();
        StatusMessage = verb + " " + label + ".";
        _toast.Show("Wallet updated.");
    }

    [RelayCommand]
    private async Task RedeemPointsAsync()
    {
        // Returns without a message when the gate refuses or the customer is unsaved.
        if (!Services.Subscription.SubscriptionUiGate.EnsureMutation("Customers") || _editId <= 0)
            return;

        var person = await _customers.GetByIdAsync(_editId);
        if (person is null)
            return;

        // The balance is read from storage, not from the form, so the conversion uses current
        // points.
        var money = LoyaltyRules.ToMoney(person.LoyaltyPoints);
        if (money <= 0)
        {
            StatusMessage = "Not enough points to redeem. 100 pts = $1 credit.";
            return;
        }

        // The points removed are the amount LoyaltyRules.ToPoints gives for the converted money,
        // not necessarily the whole balance.
        var points = LoyaltyRules.ToPoints(money);
        var proceed = await _confirm.ConfirmAsync(
            "Redeem points",
            $"Turn {points:0} pts into {money:C} store credit?",
            "Redeem",
            "Keep points").ConfigureAwait(true);
        if (!proceed)
            return;

        // Two separate ledger calls: points go out first, then the same value comes in as store
        // credit.
        await _customers.AdjustWalletAsync(_editId, CustomerLedgerKind.Points, -points, "Redeemed to store credit", _auth.CurrentEmployee?.Id);
        await _customers.AdjustWalletAsync(_editId, CustomerLedgerKind.Credit, money, "From loyalty points", _auth.CurrentEmployee?.Id);
        await ReloadSelectedAsync();
        await RefreshAsync();
        StatusMessage = $"Moved {points:0} pts to {money:C} credit.";
        _toast.Show("Points redeemed.");
    }

    [RelayCommand]
    private async Task OpenTicketAsync(EmployeeTicketRow? row)
    {
        if (row is null)
            return;

        // The stored order is preferred, and the row's own order is used when the lookup finds
        // nothing.
        var order = await _sales.GetByIdAsync(row.Id) ?? row.Order;
        // Remembered so the reprint and return commands act on this order.
        _selectedTicket = order;
        var settings = await _settings.GetAsync();
        ReceiptPreview = TicketReceiptPreview.From(order, settings);
        IsTicketOpen = true;
    }

    [RelayCommand]
    private void CloseTicket() => IsTicketOpen = false;

    [RelayCommand]
    private async Task ReprintAsync()
    {
        if (_selectedTicket is null)
            return;

        var settings = await _settings.GetAsync();
        StatusMessage = _receipts.Print(_selectedTicket, settings);
        // Print returns a status text. When it is null, the toast falls back to a generic message.
        _toast.Show(StatusMessage ?? "Sent to printer.");
    }

    [RelayCommand]
    private async Task ReturnTicketAsync()
    {
        if (_selectedTicket is null)
            return;

        // Refunded or voided tickets are refused before any question is asked.
        if (_selectedTicket.Status is OrderStatus.Refunded or OrderStatus.Voided)
        {
            StatusMessage = $"{_selectedTicket.OrderNumber} is already {_selectedTicket.Status}.";
            _toast.Show(StatusMessage);
            return;
        }

        var proceed = await _confirm.ConfirmAsync(
            "Return this ticket",
            $"Return {_selectedTicket.OrderNumber} for {_selectedTicket.Total:C} and put those catalog items back into inventory?",
            "Return",
            "Keep sale").ConfigureAwait(true);
        if (!proceed)
            return;

        var addCredit = false;
        // Store credit is offered only when the ticket has a real customer id and a positive
        // total. Otherwise the return runs without credit.
        if (_selectedTicket.CustomerId is { } cid && cid > 0 && _selectedTicket.Total > 0)
        {
            addCredit = await _confirm.ConfirmAsync(
                "Store credit?",
                $"Add {_selectedTicket.Total:C} store credit to this account? Use No if you already handed cash back.",
                "Add credit",
                "No credit").ConfigureAwait(true);
        }

        // The third value of the result is not used here.
        var (ok, message, _) = await _returns.ReturnAsync(
            _selectedTicket,
            addStoreCredit: addCredit);
        StatusMessage = message;
        _toast.Show(message);
        if (!ok)
            return;

        // On success the preview closes and both the open profile and the list reload. The profile
        // reloaded is the one in the editor, found through _editId.
        IsTicketOpen = false;
        await ReloadSelectedAsync();
        await RefreshAsync();
    }

    [RelayCommand]
    private async Task ToggleActiveAsync(Customer? customer)
    {
        if (customer is null || !Services.Subscription.SubscriptionUiGate.EnsureMutation("Customers"))
            return;

        var tracked = await _customers.GetByIdAsync(customer.Id);
        if (tracked is null)
            return;

        // Flips the flag on a fresh copy, with no confirmation. Hidden means inactive, and the
        // list reloads to reflect it.
        tracked.IsActive = !tracked.IsActive;
        await _customers.UpdateAsync(tracked);
        await RefreshAsync();
        StatusMessage = tracked.IsActive
            ? $"{tracked.FullName} is active."
            : $"{tracked.FullName} is hidden.";
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (_editId <= 0 || !Services.Subscription.SubscriptionUiGate.EnsureMutation("Customers"))
            return;

        var tracked = await _customers.GetByIdAsync(_editId);
        if (tracked is null)
        {
            StatusMessage = "That customer was already removed.";
            IsEditing = false;
            return;
        }

        // Asking for at most one ticket is enough to know whether this customer has any history.
        var tickets = await _sales.GetForCustomerAsync(_editId, 1);
        if (tickets.Count > 0)
        {
            var hide = await _confirm.ConfirmAsync(
                "Hide this customer?",
                $"{tracked.FullName} has tickets, so the account stays in history. Hide it from the register instead of deleting?",
                "Hide",
                "Keep").ConfigureAwait(true);
            if (!hide)
                return;

            // A customer with tickets is hidden rather than deleted. EditActive is cleared too, so
            // the form matches what was saved.
            tracked.IsActive = false;
            EditActive = false;
            await _customers.UpdateAsync(tracked);
            await RefreshAsync();
            IsTicketOpen = false;
            IsEditing = false;
            StatusMessage = $"{tracked.FullName} is hidden.";
            _toast.Show("Customer hidden.");
            return;
        }

        // Only customers with no tickets reach this point, and deletion needs its own
        // confirmation.
        var proceed = await _confirm.ConfirmAsync(
            "Delete this customer?",
            $"Permanently remove {tracked.FullName}? This cannot be undone.",
            "Delete",
            "Keep").ConfigureAwait(true);
        if (!proceed)
            return;

        // After deletion _editId returns to 0, so the editor flags read as unsaved when
        // NotifyEditor runs.
        await _customers.DeleteProfileAsync(_editId);
        _editId = 0;
        IsTicketOpen = false;
        IsEditing = false;
        await RefreshAsync();
        StatusMessage = $"{tracked.FullName} deleted.";
        _toast.Show("Customer deleted.");
        NotifyEditor();
    }

    /// <summary>
    /// Generated hook for SearchText. The two labels update at once, while the list waits for the
    /// debounce.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        OnPropertyChanged(nameof(HasActiveSearch));
        OnPropertyChanged(nameof(SearchButtonLabel));
        // Cancelling the previous token stops its pending delay, so at most one debounced refresh
        // is ever waiting.
        _searchCts?.Cancel();
        _searchCts = new CancellationTokenSource();
        _ = DebouncedRefreshAsync(_searchCts.Token);
    }

    /// <summary>
    /// Waits 180 ms, then refreshes. Example: keys typed 100 ms apart cancel one another, and only
    /// the last one leads to a lookup.
    /// </summary>
    private async Task DebouncedRefreshAsync(CancellationToken token)
    {
        try
        {
            // Cancellation ends the wait quietly. Other exceptions are swallowed too, because
            // nothing awaits this task.
            await Task.Delay(180, token);
            await RefreshAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Generated hook for Filter. It raises the six toggle flags and reloads at once with the new
    /// filter.
    /// </summary>
    partial void OnFilterChanged(string value)
    {
        OnPropertyChanged(nameof(IsFilterAll));
        OnPropertyChanged(nameof(IsFilterVip));
        OnPropertyChanged(nameof(IsFilterLapsed));
        OnPropertyChanged(nameof(IsFilterBirthday));
        OnPropertyChanged(nameof(IsFilterCredit));
        OnPropertyChanged(nameof(IsFilterDebit));
        _ = RefreshAsync();
    }

    /// <summary>
    /// These three fields feed TaxCertHint and HasTaxCertImage, so the hint follows typing in the
    /// certificate number.
    /// </summary>
    partial void OnEditTierChanged(string value) => NotifyEditor();
    partial void OnEditTaxExemptNumberChanged(string value) => NotifyEditor();
    partial void OnEditTaxExemptImagePathChanged(string? value) => NotifyEditor();

    /// <summary>
    /// Raises the hints and search-state flags whose text or visibility depends on IsBusy.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(EmptyHint));
        OnPropertyChanged(nameof(ListHint));
        OnPropertyChanged(nameof(SearchHint));
        OnPropertyChanged(nameof(ShowSearchEmpty));
        OnPropertyChanged(nameof(ShowSearchIdle));
        OnPropertyChanged(nameof(ShowSearchBusy));
    }

    /// <summary>
    /// Raises every computed property that reads Items, SearchText or ListTruncated. RefreshAsync
    /// calls it after replacing Items and again after the totals arrive.
    /// </summary>
    private void NotifyList()
    {
        OnPropertyChanged(nameof(HasItems));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(EmptyHint));
        OnPropertyChanged(nameof(HasActiveSearch));
        OnPropertyChanged(nameof(HasSearchHits));
        OnPropertyChanged(nameof(ShowSearchEmpty));
        OnPropertyChanged(nameof(ShowSearchIdle));
        OnPropertyChanged(nameof(ShowSearchBusy));
        OnPropertyChanged(nameof(SearchHint));
        OnPropertyChanged(nameof(SearchButtonLabel));
        OnPropertyChanged(nameof(ListHint));
    }

    /// <summary>
    /// Refreshes wallet text and history for the open customer after a wallet or ticket change. It
    /// does nothing for an unsaved form.
    /// </summary>
    private async Task ReloadSelectedAsync()
    {
        if (_editId <= 0)
            return;

        // The wallet text is left as it was if the customer no longer exists, while the history
        // below still reloads.
        var person = await _customers.GetByIdAsync(_editId);
        if (person is not null)
            WalletSummary = person.WalletLabel;

        await LoadProfileExtrasAsync(_editId);
    }

    /// <summary>
    /// Fills the History and Wallet panels from up to 80 tickets and up to 80 ledger entries, then
    /// raises the three flags that depend on those collections.
    /// </summary>
    private async Task LoadProfileExtrasAsync(int customerId)
    {
        const int take = 80;
        var orders = await _sales.GetForCustomerAsync(customerId, take);
        Tickets = new ObservableCollection<EmployeeTicketRow>(orders.Select(EmployeeTicketRow.From));

        // Favorites group the loaded ticket lines by trimmed product name, ignoring case, so "Gel"
        // and "gel " merge. They are ranked by quantity, then by amount spent, and the top 8 are
        // kept. Example: 2.5 units show as "2.5 sold".
        Favorites = new ObservableCollection<CustomerFavoriteRow>(
            orders.SelectMany(o => o.Lines)
                .Where(l => !string.IsNullOrWhiteSpace(l.ProductName))
                .GroupBy(l => l.ProductName.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => new
                {
                    Name = g.Key,
                    Qty = g.Sum(x => x.Quantity),
                    Spent = g.Sum(x => x.LineTotal)
                })
                .OrderByDescending(x => x.Qty)
                .ThenByDescending(x => x.Spent)
                .Take(8)
                .Select(x => new CustomerFavoriteRow
                {
                    Name = x.Name,
                    QtyText = $"{x.Qty:0.##} sold",
                    SpentText = x.Spent.ToString("C")
                }));

        // The statement summary is computed from this ledger page and today's date.
        var ledger = await _customers.GetLedgerAsync(customerId, take);
        Ledger = new ObservableCollection<CustomerLedger>(ledger);
        var person = await _customers.GetByIdAsync(customerId);
        // The customer is read again to build the summary. A missing row shows the placeholder
        // text.
        StatementSummary = person is null
            ? "No statement yet."
            : HouseStatement.Summary(person, Ledger, DateTime.Today);

        // The collections were replaced, so the view learns about their counts only through these
        // notifications.
        OnPropertyChanged(nameof(HasTickets));
        OnPropertyChanged(nameof(HasFavorites));
        OnPropertyChanged(nameof(HasLedger));
    }

    /// <summary>
    /// Raises every editor flag computed from Edit*, WalletKind, EditorPanel, _editId or the
    /// history collections. Callers run it after changing any of these.
    /// </summary>
    private void NotifyEditor()
    {
        OnPropertyChanged(nameof(IsPanelProfile));
        OnPropertyChanged(nameof(IsPanelWallet));
        OnPropertyChanged(nameof(IsPanelHistory));
        OnPropertyChanged(nameof(IsTierRegular));
        OnPropertyChanged(nameof(IsTierVip));
        OnPropertyChanged(nameof(IsTierWholesale));
        OnPropertyChanged(nameof(HasTaxCertImage));
        OnPropertyChanged(nameof(TaxCertHint));
        OnPropertyChanged(nameof(IsContactSms));
        OnPropertyChanged(nameof(IsContactPhone));
        OnPropertyChanged(nameof(IsContactEmail));
        OnPropertyChanged(nameof(IsWalletPoints));
        OnPropertyChanged(nameof(IsWalletCredit));
        OnPropertyChanged(nameof(IsWalletDebit));
        OnPropertyChanged(nameof(CanEditWallet));
        OnPropertyChanged(nameof(CanDelete));
        OnPropertyChanged(nameof(HasTickets));
        OnPropertyChanged(nameof(HasFavorites));
        OnPropertyChanged(nameof(HasLedger));
        OnPropertyChanged(nameof(HasTaxCertImage));
        OnPropertyChanged(nameof(TaxCertHint));
    }

    /// <summary>
    /// Example: "   " becomes null, and " 555 1234 " becomes "555 1234".
    /// </summary>
    private static string? BlankToNull(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Returns the first successful parse. Example: "02/03/2024" is always read as 3 February, and
    /// a text that fails the exact format is parsed with the register's own date order.
    /// </summary>
    private static bool TryParseDate(string text, out DateTime date)
    {
        // MM/dd/yyyy is tried first, so dates written as the editor shows them parse correctly on
        // a machine that uses another order. The register's culture is the fallback.
        return DateTime.TryParseExact(text, "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
               || DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out date);
    }
}
