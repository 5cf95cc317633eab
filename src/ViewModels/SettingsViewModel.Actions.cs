/*
 * Command handlers and helpers for the settings screen. They run backups, export, import, transfer
 * and pull of register data to files, SQL Server or MySQL, SQLite and a cloud store, and they save
 * labor reports, handle the station role and refresh the receipt preview. Most data commands
 * follow the same order: check `_auth.CanOpenSettings`, then `EnsureMainRegister`, then
 * `SubscriptionUiGate.EnsureMutation`, then a file or confirm dialog, then a `_transfer` call.
 * Results go to the shared `StatusMessage`, `TransferLastText` and a toast. Commands that change
 * local data call `LoadAsync` to reload the form only when the result is Ok. Remote database work
 * goes through `CurrentSqlLogin`, which builds a fresh login from the form fields on every call.
 */
using System.IO;
using System.Text;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Helpers;
using dalsaNo.Services.DataTransfer;
using dalsaNo.Services.Payroll;
using dalsaNo.Services.StationSync;
using dalsaNo.Services.Subscription;
using dalsaNo.Views.Dialogs;
using Microsoft.Win32;

namespace dalsaNo.ViewModels;

public partial class SettingsViewModel
{
    /// <summary>
    /// The stored settings are read, the form values are laid over them and they are saved before
    /// the backup starts, so unsaved edits are stored first. `StatusMessage` is written after
    /// `LoadAsync`, so the backup result is the last value this method leaves shown. Only a failed
    /// backup gets the "Backup failed: " prefix on the toast.
    /// </summary>
    [RelayCommand]
    private async Task BackupNowAsync()
    {
        if (!_auth.CanOpenSettings) return;
        var existing = await _settings.GetAsync();
        ApplyForm(existing);
        // The save path depends on the station role; see `PersistSettingsAsync`.
        await PersistSettingsAsync(existing);
        StatusMessage = "Saving backup…";
        var (ok, message) = await _backup.BackupNowAsync();
        await LoadAsync();
        StatusMessage = message;
        _toast.Show(ok ? message : "Backup failed: " + message);
    }

    [RelayCommand]
    private void BrowseBackupFolder()
    {
        // The dialog starts in the default backup folder when the field is blank. Cancelling
        // leaves `BackupFolder` unchanged.
        var dialog = new OpenFolderDialog
        {
            Title = "Backup folder",
            InitialDirectory = string.IsNullOrWhiteSpace(BackupFolder) ? PosPaths.DefaultBackupFolder : BackupFolder
        };
        if (dialog.ShowDialog() == true) BackupFolder = dialog.FolderName;
    }

    [RelayCommand]
    private void SelectExportFormat(string? value)
    {
        // The chip value is normalized before it is stored, and the chip bindings are then told to
        // re-read their state.
        ExportFormat = PosDataFormats.Normalize(value);
        NotifyTransferChips();
    }

    [RelayCommand]
    private void SelectTransferTarget(string? value)
    {
        // Databases and tables listed for the old target don't apply to the new one, so all remote
        // choices are cleared.
        TransferTarget = PosTransferTargets.Normalize(value);
        ClearRemoteTables();
        NotifyTransferChips();
    }

    [RelayCommand]
    private void SelectSqlAuthMode(string? value)
    {
        // A case-insensitive "windows" maps to "windows". Anything else, including null, maps to
        // "sql"; for example "Windows" gives "windows" and "" gives "sql".
        TransferSqlAuthMode = string.Equals(value, "windows", StringComparison.OrdinalIgnoreCase) ? "windows" : "sql";
        NotifyTransferChips();
    }

    /// <summary>
    /// Connects with the form's login and fills `RemoteDatabases` with the server's database names;
    /// it does not list tables. A server name is required. A username is required unless Windows
    /// login is on, and `CurrentSqlLogin` allows Windows login only for SQL Server, so a MySQL
    /// target always needs a username.
    /// </summary>
    [RelayCommand]
    private async Task LoadRemoteTablesAsync()
    {
        if (!_auth.CanOpenSettings) return;
        if (!IsTransferDatabase) return;
        var login = CurrentSqlLogin();
        if (string.IsNullOrWhiteSpace(login.Server))
        {
            RemoteTableStatus = "Enter the server or host name first.";
            _toast.Show(RemoteTableStatus);
            return;
        }

        if (!login.UseWindowsAuth && string.IsNullOrWhiteSpace(login.Username))
        {
            RemoteTableStatus = login.IsMySql
                ? "Enter the MySQL username first."
                : "Enter the SQL Server username, or switch to Windows login.";
            _toast.Show(RemoteTableStatus);
            return;
        }

        RemoteTableStatus = "Connecting…";
        StatusMessage = RemoteTableStatus;

        // Only this fresh login object is blanked. `TransferSqlDatabase` keeps its value and is
        // used below to reselect the previous database.
        login.Database = string.Empty;
        var probe = await _transfer.ListRemoteDatabasesAsync(login);
        RemoteDatabases.Clear();
        foreach (var name in probe.Databases) RemoteDatabases.Add(name);

        // The old database is reselected with a case-insensitive match, using the server's own
        // spelling; for example "pos" against ["POS", "master"] selects "POS". Otherwise the first
        // name is chosen, or null when the list is empty.
        if (!string.IsNullOrWhiteSpace(TransferSqlDatabase) &&
            RemoteDatabases.Contains(TransferSqlDatabase, StringComparer.OrdinalIgnoreCase))
            SelectedRemoteDatabase = RemoteDatabases.First(n => n.Equals(TransferSqlDatabase, StringComparison.OrdinalIgnoreCase));
        else
            SelectedRemoteDatabase = RemoteDatabases.FirstOrDefault();

        // The probe message is shown in the table status, the transfer line, the status bar and a
        // toast.
        RemoteTableStatus = probe.Message;
        TransferLastText = probe.Message;
        StatusMessage = probe.Message;
        _toast.Show(probe.Message);
        NotifyTransferChips();
    }

    /// <summary>
    /// Opens the modal import mapping dialog for the selected remote database. The selection is
    /// copied into `TransferSqlDatabase` first, so the login built for the map view model carries
    /// that database.
    /// </summary>
    [RelayCommand]
    private async Task OpenImportMapAsync()
    {
        if (!_auth.CanOpenSettings || !EnsureMainRegister("Import data")) return;
        if (!IsTransferDatabase) return;
        if (string.IsNullOrWhiteSpace(SelectedRemoteDatabase))
        {
            RemoteTableStatus = "Connect, then select a database.";
            _toast.Show(RemoteTableStatus);
            return;
        }

        TransferSqlDatabase = SelectedRemoteDatabase;
        var map = new PosImportMapViewModel(_transfer, CurrentSqlLogin(), ImportReplace);
        var dialog = new PosImportMapDialog(map);
        var main = Application.Current?.MainWindow;
        // When a loaded main window exists, the dialog lies over it at its top-left corner, at
        // least 900x640; for example an 800x600 main window gives a 900x640 dialog. Otherwise it
        // is centered at 1100x720.
        if (main != null && main.IsLoaded)
        {
            dialog.Owner = main;
            dialog.Width = Math.Max(main.ActualWidth, 900);
            dialog.Height = Math.Max(main.ActualHeight, 640);
            dialog.Left = main.Left;
            dialog.Top = main.Top;
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dialog.Width = 1100;
            dialog.Height = 720;
        }
        dialog.ShowDialog();

        // The dialog reports only through its status text. The form reloads only when that text
        // contains "Merged", "Replaced" or "Transferred", so changing that wording in the map view
        // model would stop the reload.
        TransferLastText = map.StatusMessage;
        StatusMessage = map.StatusMessage;
        if (!string.IsNullOrWhiteSpace(map.StatusMessage) &&
            (map.StatusMessage.Contains("Merged", StringComparison.OrdinalIgnoreCase) ||
             map.StatusMessage.Contains("Replaced", StringComparison.OrdinalIgnoreCase) ||
             map.StatusMessage.Contains("Transferred", StringComparison.OrdinalIgnoreCase)))
            await LoadAsync();
    }

    /// <summary>
    /// A null selection or a skip entry becomes an empty table name; otherwise the entry's
    /// `Display` text is used.
    /// </summary>
    private void ApplySelectedRemoteTables()
    {
        var product = SelectedRemoteProductTable;
        TransferProductTable = product != null && !product.IsSkip ? product.Display : string.Empty;
        var customer = SelectedRemoteCustomerTable;
        TransferCustomerTable = customer != null && !customer.IsSkip ? customer.Display : string.Empty;
    }

    /// <summary>
    /// Resets every remote list, selection and table name and restores the starting hint text.
    /// </summary>
    private void ClearRemoteTables()
    {
        RemoteTables.Clear();
        RemoteDatabases.Clear();
        SelectedRemoteDatabase = null;
        SelectedRemoteProductTable = null;
        SelectedRemoteCustomerTable = null;
        TransferProductTable = string.Empty;
        TransferCustomerTable = string.Empty;
        RemoteTableStatus = "Connect to the server, then pick a database.";
        NotifyTransferChips();
    }

    /// <summary>
    /// Exports to a file the user picks. The suggested name is "dalsaNo-" plus the local time as
    /// yyyyMMdd-HHmm and the format's default extension. Cancelling the dialog returns before any
    /// status change.
    /// </summary>
    [RelayCommand]
    private async Task ExportRegisterAsync()
    {
        if (!_auth.CanOpenSettings || !EnsureMainRegister("Export data")) return;
        if (!SubscriptionUiGate.EnsureMutation("Export data")) return;

        var defaultExt = PosDataFormats.DefaultExtension(ExportFormat);
        var dialog = new SaveFileDialog
        {
            Title = "Export register data",
            Filter = PosDataFormats.Filter(ExportFormat),
            FileName = $"dalsaNo-{DateTime.Now:yyyyMMdd-HHmm}{defaultExt}",
            InitialDirectory = PosPaths.DefaultTransferFolder
        };

        if (dialog.ShowDialog() != true) return;

        StatusMessage = "Exporting…";
        var result = await _transfer.ExportAsync(ExportFormat, dialog.FileName);
        TransferLastText = result.Message;
        StatusMessage = result.Message;
        _toast.Show(result.Message);
    }

    /// <summary>
    /// Import runs a preview first, and a failed preview stops before the confirm dialog. Local
    /// data is reloaded only when the import reports Ok.
    /// </summary>
    [RelayCommand]
    private async Task ImportRegisterAsync()
    {
        if (!_auth.CanOpenSettings || !EnsureMainRegister("Import data")) return;
        if (!SubscriptionUiGate.EnsureMutation("Import data")) return;
        var dialog = new OpenFileDialog
        {
            Title = "Import register data",
            Filter = "brameTia POS package (*.dalsanobak)|*.dalsanobak|Zip or CSV zip (*.zip)|*.zip|JSON (*.json)|*.json|SQLite (*.db)|*.db;*.sqlite|All files (*.*)|*.*"
        };

        if (dialog.ShowDialog() != true) return;

        var preview = await _transfer.PreviewAsync(dialog.FileName);
        if (!preview.Ok)
        {
            StatusMessage = preview.Message;
            _toast.Show(preview.Message);
            return;
        }

        // The mode is read once, so the title, text, button and the import call all use the same
        // value even if the toggle changes while the confirm dialog is open.
        var replace = ImportReplace;
        var title = replace ? "Replace this register?" : "Merge into this register?";
        var detail = replace
            ? preview.Message + "\n\nThis overwrites products, customers, tickets, and staff on this PC."
            : preview.Message + "\n\nMerge updates products, customers, and staff. Tickets stay on this PC unless you choose Replace.";
        if (!await _confirm.ConfirmAsync(title, detail, replace ? "Replace" : "Merge", "Cancel")) return;

        StatusMessage = replace ? "Replacing register…" : "Merging data…";
        var result = await _transfer.ImportAsync(dialog.FileName, replace);
        TransferLastText = result.Message;
        StatusMessage = result.Message;
        _toast.Show(result.Message);
        if (result.Ok) await LoadAsync();
    }

    /// <summary>
    /// Restores from `BackupFolder` as it stands on the form; unlike `BackupNowAsync`, the form is
    /// not saved first. The form reloads only on success.
    /// </summary>
    [RelayCommand]
    private async Task RestoreLatestBackupAsync()
    {
        if (!_auth.CanOpenSettings || !EnsureMainRegister("Restore backup")) return;
        if (!SubscriptionUiGate.EnsureMutation("Restore backup")) return;
        if (!await _confirm.ConfirmAsync("Restore latest backup?",
            "This replaces the live register with the newest folder in the backup location.", "Restore", "Cancel"))
            return;

        StatusMessage = "Restoring backup…";
        var result = await _transfer.RestoreLatestFolderAsync(BackupFolder);
        TransferLastText = result.Message;
        StatusMessage = result.Message;
        _toast.Show(result.Message);
        if (result.Ok) await LoadAsync();
    }

    [RelayCommand]
    private void BrowseSqliteTransfer()
    {
        // Sets `TransferSqlitePath` only when the user confirms. `TransferRegisterAsync` relies on
        // that to detect a cancel.
        var dialog = new SaveFileDialog
        {
            Title = "SQLite destination",
            Filter = PosDataFormats.Filter("sqlite"),
            FileName = "dalsaNo.db",
            InitialDirectory = PosPaths.DefaultTransferFolder
        };
        if (dialog.ShowDialog() == true) TransferSqlitePath = dialog.FileName;
    }

    /// <summary>
    /// Sends a copy of this register to the chosen target. The destination text for the confirm
    /// dialog is picked in the order SQL Server, MySQL, SQLite file, cloud store. Database fields
    /// are checked only after the user confirms. There is no reload, because local data is not
    /// changed.
    /// </summary>
    [RelayCommand]
    private async Task TransferRegisterAsync()
    {
        if (!_auth.CanOpenSettings || !EnsureMainRegister("Transfer data")) return;
        if (!SubscriptionUiGate.EnsureMutation("Transfer data")) return;
        var to = IsTransferSql
            ? "SQL Server " + TransferSqlServer + " / " + TransferSqlDatabase
            : IsTransferMySql
                ? "MySQL " + TransferSqlServer + " / " + TransferSqlDatabase
                : IsTransferSqliteFile
                    ? (string.IsNullOrWhiteSpace(TransferSqlitePath) ? "a SQLite file" : TransferSqlitePath)
                    : "cloud store " + CurrentRemoteLogin().StoreId;
        if (!await _confirm.ConfirmAsync("Transfer this register?",
            "Send a copy to " + to + ". This PC is not erased.", "Transfer", "Cancel")) return;

        StatusMessage = "Transferring…";
        PosTransferResult result;
        if (IsTransferDatabase)
        {
            var login = CurrentSqlLogin();
            if (string.IsNullOrWhiteSpace(login.Server)) { StatusMessage = "Enter the server or host name."; _toast.Show(StatusMessage); return; }
            if (!login.UseWindowsAuth && string.IsNullOrWhiteSpace(login.Username))
            {
                StatusMessage = login.IsMySql ? "Enter the MySQL username." : "Enter the SQL Server username, or switch to Windows login.";
                _toast.Show(StatusMessage);
                return;
            }
            if (string.IsNullOrWhiteSpace(login.Database)) { StatusMessage = "Connect and select a database first."; _toast.Show(StatusMessage); return; }
            // SQL Server and MySQL targets both use this call; the engine travels inside the login
            // built by `CurrentSqlLogin`.
            result = await _transfer.TransferToSqlServerAsync(login);
        }
        else if (IsTransferSqliteFile)
        {
            // Without a path the save dialog opens. A cancel leaves the path blank and returns
            // without transferring.
            if (string.IsNullOrWhiteSpace(TransferSqlitePath))
            {
                BrowseSqliteTransfer();
                if (string.IsNullOrWhiteSpace(TransferSqlitePath)) return;
            }

            result = await _transfer.TransferToSqliteAsync(TransferSqlitePath);
        }
        else
        {
            result = await _transfer.PushToCloudStoreAsync(CurrentRemoteLogin());
        }
        TransferLastText = result.Message;
        StatusMessage = result.Message;
        _toast.Show(result.Message);
    }

    /// <summary>
    /// Pulls remote data into this register, replacing or merging according to `ImportReplace`. The
    /// user confirms before the target fields are checked, and the form reloads only on success.
    /// </summary>
    [RelayCommand]
    private async Task PullRemoteRegisterAsync()
    {
        if (!_auth.CanOpenSettings || !EnsureMainRegister("Pull data")) return;
        if (!SubscriptionUiGate.EnsureMutation("Pull data")) return;
        if (!await _confirm.ConfirmAsync("Pull data into this register?", ImportReplace
            ? "This replaces local products, customers, tickets, and staff with the remote snapshot."
            : "This merges the remote snapshot into this register. Tickets stay unless you choose Replace.",
            ImportReplace ? "Replace" : "Merge", "Cancel")) return;
        StatusMessage = "Pulling…";
        PosTransferResult result;
        if (IsTransferDatabase)
        {
            var login = CurrentSqlLogin();
            if (string.IsNullOrWhiteSpace(login.Server)) { StatusMessage = "Enter the server or host name."; _toast.Show(StatusMessage); return; }
            if (!login.UseWindowsAuth && string.IsNullOrWhiteSpace(login.Username))
            {
                StatusMessage = login.IsMySql ? "Enter the MySQL username." : "Enter the SQL Server username, or switch to Windows login.";
                _toast.Show(StatusMessage);
                return;
            }
            if (string.IsNullOrWhiteSpace(login.Database)) { StatusMessage = "Connect and select a database first."; _toast.Show(StatusMessage); return; }
            result = await _transfer.PullFromSqlServerAsync(login, ImportReplace);
        }
        else if (IsTransferSqliteFile)
        {
            if (string.IsNullOrWhiteSpace(TransferSqlitePath))
            {
                // A path chosen here is kept in `TransferSqlitePath` for later pulls and
                // transfers. The file is then read through the same `ImportAsync` used for file
                // import.
                var open = new OpenFileDialog { Title = "SQLite source", Filter = PosDataFormats.Filter("sqlite") };
                if (open.ShowDialog() != true) return;
                TransferSqlitePath = open.FileName;
            }

            result = await _transfer.ImportAsync(TransferSqlitePath, ImportReplace);
        }
        else
        {
            result = await _transfer.PullFromCloudStoreAsync(CurrentRemoteLogin(), ImportReplace);
        }
        TransferLastText = result.Message;
        StatusMessage = result.Message;
        _toast.Show(result.Message);
        if (result.Ok) await LoadAsync();
    }

    /// <summary>
    /// When `TransferStoreId` is blank, the store id falls back to `CloudStoreId`.
    /// </summary>
    private PosRemoteLogin CurrentRemoteLogin() => new()
    {
        StoreId = string.IsNullOrWhiteSpace(TransferStoreId) ? CloudStoreId : TransferStoreId,
        Username = TransferUsername,
        Phone = TransferPhone,
        Passcode = TransferPasscode
    };

    /// <summary>
    /// A port that fails to parse becomes 0; for example "" or "abc" gives 0 and "1433" gives 1433.
    /// Windows login applies only to SQL Server targets with mode "windows", and then the username
    /// and password are sent blank.
    /// </summary>
    private PosSqlLogin CurrentSqlLogin()
    {
        _ = int.TryParse(TransferSqlPort, out var port);
        var windows = IsTransferSql && TransferSqlAuthMode == "windows";
        return new PosSqlLogin
        {
            Engine = IsTransferMySql ? "mysql" : "sqlserver",
            Server = TransferSqlServer,
            Port = port,
            Database = TransferSqlDatabase,
            Username = windows ? string.Empty : TransferSqlUsername,
            Password = windows ? string.Empty : TransferSqlPassword,
            ProductTable = TransferProductTable,
            CustomerTable = TransferCustomerTable,
            UseWindowsAuth = windows
        };
    }

    /// <summary>
    /// Form values are laid over a freshly read settings object that is not saved here, so the
    /// current form's period mode and week start decide the date window. An empty staff list stops
    /// before any dialog opens.
    /// </summary>
    [RelayCommand]
    private async Task PrintLaborAsync()
    {
        if (!_auth.CanOpenSettings) return;
        var settings = await _settings.GetAsync();
        ApplyForm(settings);
        var (from, to) = Models.CloudPayrollPeriodModes.CurrentWindow(settings.CloudPayrollPeriodMode, settings.WeekStartsOn);
        var board = await _laborPrint.BuildPrintBoardAsync(from, to, settings.SalonName);
        if (board.Staff.Count == 0)
        {
            StatusMessage = "Nothing to print for this period.";
            return;
        }

        try
        {
            var dialog = new SaveFileDialog
            {
                Title = "Save labor detail",
                Filter = "HTML print / PDF (*.html)|*.html",
                FileName = $"labor-{from:yyyyMMdd}-{to:yyyyMMdd}.html",
                AddExtension = true
            };
            if (dialog.ShowDialog() != true) return;
            // Writes the HTML as UTF-8 and then tries to open it with the shell. A failure to open
            // is ignored because the file is already saved. Any other exception, such as a write
            // failure, only sets `StatusMessage`.
            var html = LaborPrintDocument.ToHtml(board);
            await File.WriteAllTextAsync(dialog.FileName, html, Encoding.UTF8);
            StatusMessage = "Labor print saved: " + dialog.FileName;
            _toast.Show(StatusMessage);
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
            }
            catch
            {
            }
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    /// <summary>
    /// Same flow as `PrintLaborAsync`, with the same date window and empty-staff check, but it
    /// writes CSV and does not open the file.
    /// </summary>
    [RelayCommand]
    private async Task SaveLaborCsvAsync()
    {
        if (!_auth.CanOpenSettings) return;
        var settings = await _settings.GetAsync();
        ApplyForm(settings);
        var (from, to) = Models.CloudPayrollPeriodModes.CurrentWindow(settings.CloudPayrollPeriodMode, settings.WeekStartsOn);
        var board = await _laborPrint.BuildPrintBoardAsync(from, to, settings.SalonName);
        if (board.Staff.Count == 0)
        {
            StatusMessage = "Nothing to export for this period.";
            return;
        }

        try
        {
            var dialog = new SaveFileDialog
            {
                Title = "Save labor CSV",
                Filter = "CSV|*.csv",
                FileName = $"labor-{from:yyyyMMdd}-{to:yyyyMMdd}.csv",
                AddExtension = true
            };
            if (dialog.ShowDialog() != true) return;
            await File.WriteAllTextAsync(dialog.FileName, LaborPrintDocument.ToCsv(board), Encoding.UTF8);
            StatusMessage = "Labor CSV saved: " + dialog.FileName;
            _toast.Show(StatusMessage);
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    /// <summary>
    /// After confirmation, asks the station role service to make this PC the main register and
    /// applies whatever role comes back, whether or not the change succeeded.
    /// </summary>
    [RelayCommand]
    private async Task MakeThisMainAsync()
    {
        if (!_auth.CanOpenSettings) return;
        if (!await _confirm.ConfirmAsync(
            "Make this the main register?",
            "Catalog import and export will move to this PC. The register that signed up first becomes a station. Counts and deliveries still sync over Wi-Fi.",
            "Make main", "Cancel")) return;

        var (ok, message, role) = await _stationRole.MakeThisMainAsync();
        ApplyStationRole(role);
        StatusMessage = message;
        _toast.Show(message);
    }

    /// <summary>
    /// `CanOpenRemoteImport` is not assigned here, so its change is raised by hand for bindings
    /// that depend on this role update.
    /// </summary>
    private void ApplyStationRole(StationRoleRules.Decision role)
    {
        CanTransferData = role.CanImportExport;
        StationRoleText = role.Message;
        UpdateMakeMainVisibility(role);
        OnPropertyChanged(nameof(CanOpenRemoteImport));
    }

    /// <summary>
    /// A station whose role is known and which is not the main register saves through
    /// `UpdateKeepingPeerStampAsync`. A main register, or a role that is still unknown, uses the
    /// plain `UpdateAsync`.
    /// </summary>
    private Task PersistSettingsAsync(Models.SalonSettings settings)
    {
        if (_stationRole.Current.Known && !_stationRole.Current.IsMain)
            return _settings.UpdateKeepingPeerStampAsync(settings);

        return _settings.UpdateAsync(settings);
    }

    /// <summary>
    /// Re-reads the current role on every call, so a role change since the last refresh takes
    /// effect. On refusal the status shows the role message, or a fallback when that is blank, and
    /// the toast names the action that was blocked.
    /// </summary>
    private bool EnsureMainRegister(string action)
    {
        ApplyStationRole(_stationRole.Current);
        if (CanTransferData) return true;

        StatusMessage = string.IsNullOrWhiteSpace(StationRoleText)
            ? "Import and export stay on the main register."
            : StationRoleText;
        _toast.Show(action + " stays on the main register.");
        return false;
    }

    /// <summary>
    /// Blank station values fall back to the machine name and to a placeholder id text. The seat
    /// line reads, for example, "2 of 3 seats in use". The peer list is rebuilt from scratch on
    /// each call.
    /// </summary>
    private void RefreshStations()
    {
        StationStatusText = _stations.StatusText;
        ThisStationName = string.IsNullOrWhiteSpace(_stations.ThisStationName) ? Environment.MachineName : _stations.ThisStationName;
        ThisStationId = string.IsNullOrWhiteSpace(_stations.ThisDeviceId) ? "This PC gets a station ID after Cloud account." : _stations.ThisDeviceId;
        StationSeatsText = $"{_stations.DevicesUsed} of {_stations.DevicesAllowed} seats in use";

        StationPeers.Clear();
        foreach (var peer in _stations.Peers)
            StationPeers.Add(peer);

        HasStationPeers = StationPeers.Count > 0;
        UpdateMakeMainVisibility();
    }

    /// <summary>
    /// The button shows only when the role is known and this PC is not the main register. With no
    /// role passed in, the current one is used.
    /// </summary>
    private void UpdateMakeMainVisibility(StationRoleRules.Decision? role = null)
    {
        role ??= _stationRole.Current;
        ShowMakeMain = role.Known && !role.IsMain;
    }

    /// <summary>
    /// Keeps a saved printer selectable when it isn't installed. For example "Front" adds an entry
    /// built from "Front" and "Front (not installed)". Blank names and names already in `Printers`
    /// are skipped.
    /// </summary>
    private void RememberPrinter(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || Printers.Any(p => p.Name == name)) return;
        Printers.Add(new PrinterChoice(name, name + " (not installed)"));
    }

    /// <summary>
    /// These flags are computed from receipt settings, so their changes are raised by hand to keep
    /// option buttons and preview sizes in step.
    /// </summary>
    private void NotifyReceiptVisuals()
    {
        OnPropertyChanged(nameof(IsReceiptNone));
        OnPropertyChanged(nameof(IsReceiptAsk));
        OnPropertyChanged(nameof(IsReceiptAuto));
        OnPropertyChanged(nameof(IsPaper80));
        OnPropertyChanged(nameof(IsPaper58));
        OnPropertyChanged(nameof(IsPaperLetter));
        OnPropertyChanged(nameof(IsReceiptFontSmall));
        OnPropertyChanged(nameof(IsReceiptFontNormal));
        OnPropertyChanged(nameof(IsReceiptFontLarge));
        OnPropertyChanged(nameof(PreviewReceiptTitleSize));
        OnPropertyChanged(nameof(PreviewReceiptBodySize));
        OnPropertyChanged(nameof(IsCopies1));
        OnPropertyChanged(nameof(IsCopies2));
        OnPropertyChanged(nameof(IsCopies3));
        OnPropertyChanged(nameof(IsReceiptCodeOff));
        OnPropertyChanged(nameof(IsReceiptCodeQr));
        OnPropertyChanged(nameof(IsReceiptCodeBarcode));
        OnPropertyChanged(nameof(HasReceiptCodePreview));
    }

    /// <summary>
    /// Raises the computed tab flags and then refreshes the transfer chips, whose visibility may
    /// depend on the active tab.
    /// </summary>
    private void NotifyTabVisuals()
    {
        OnPropertyChanged(nameof(IsStoreTab));
        OnPropertyChanged(nameof(IsHoursTab));
        OnPropertyChanged(nameof(IsReceiptsTab));
        OnPropertyChanged(nameof(IsPaymentsTab));
        OnPropertyChanged(nameof(IsPowerTab));
        OnPropertyChanged(nameof(IsDisplayTab));
        OnPropertyChanged(nameof(IsAccountTab));
        OnPropertyChanged(nameof(IsLaborTab));
        OnPropertyChanged(nameof(IsWebsiteTab));
        OnPropertyChanged(nameof(IsLabelsTab));
        NotifyTransferChips();
    }

    /// <summary>
    /// Skipped while `_loading` is set. Width is 210 for THERMAL58, 340 for LETTER and 280 for any
    /// other paper. Tax is computed on a fixed 11.99 subtotal and rounded to two decimals with
    /// decimal `Math.Round`, which rounds halves to even; for example 8.25% gives 0.989175, shown
    /// as 0.99, with a total of 12.98. Amounts use the current culture's currency format. The
    /// grouping option takes priority over the SKU option for the sample item name.
    /// </summary>
    private void RefreshReceiptPreview()
    {
        if (_loading) return;
        PreviewWidth = ReceiptPaper == "THERMAL58" ? 210 : ReceiptPaper == "LETTER" ? 340 : 280;
        PreviewWhen = DateTime.Now.ToString("g");
        PreviewCashier = string.IsNullOrWhiteSpace(_auth.CurrentEmployee?.FullName) ? "Owner" : _auth.CurrentEmployee!.FullName;
        PreviewItemName = GroupSimilarOnReceipt ? "100  OPI Gel Color" : ShowSkuOnReceipt ? "Test item M  [TEST]" : "Test item M";
        var sub = 11.99m;
        var tax = Math.Round(sub * TaxRate / 100m, 2);
        PreviewSubtotal = sub.ToString("C");
        PreviewTaxLabel = $"Tax {TaxRate:0.##}%";
        PreviewTax = tax.ToString("C");
        PreviewTotal = (sub + tax).ToString("C");
        ReceiptLogo = LoadLogo(ReceiptLogoPath);
        ReceiptCodePreview = LoadReceiptCodePreview();
        OnPropertyChanged(nameof(HasReceiptLogo));
        OnPropertyChanged(nameof(HasReceiptSlogan));
        OnPropertyChanged(nameof(HasReceiptCodePreview));
        OnPropertyChanged(nameof(PreviewTaxVisible));
    }
}
