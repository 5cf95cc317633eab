/*
 * Maps tables read from a remote SQL source onto this register's local tables, then imports or
 * exports through IPosDataTransferService. LoadAsync fills the source and local lists, picks the
 * destination choices and calls AutoMap to build one map row per source table. MapSelected and
 * RemoveMap then adjust rows by hand, and ImportAsync sends all rows with the ReplaceOnImport
 * flag. Busy is set around each service call and flips CanEditMaps, and import and export return
 * early while it is set. StatusMessage carries progress, results and exception text.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Services.DataTransfer;

namespace dalsaNo.ViewModels;

public partial class PosImportMapViewModel : ObservableObject
{
    private readonly IPosDataTransferService _transfer;
    private readonly PosSqlLogin _login;

    [ObservableProperty] private string _statusMessage = "Loading tables…";
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private string _sourceTitle = "Source";
    [ObservableProperty] private bool _replaceOnImport;
    [ObservableProperty] private PosRemoteTableInfo? _selectedSourceTable;
    [ObservableProperty] private PosLocalTableInfo? _selectedLocalTable;
    [ObservableProperty] private PosImportMapRow? _selectedMap;

    public ObservableCollection<PosRemoteTableInfo> SourceTables { get; } = new();
    public ObservableCollection<PosLocalTableInfo> LocalTables { get; } = new();
    public ObservableCollection<PosImportMapRow> Maps { get; } = new();

    /// <summary>
    /// Starts as PosLocalTables.Catalog until LoadAsync replaces it; as a plain property its change
    /// must be raised by hand.
    /// </summary>
    public IReadOnlyList<PosLocalTableInfo> DestinationChoices { get; private set; } = PosLocalTables.Catalog;

    public string DestinationTitle => "This register (brameTia POS)";

    public bool CanEditMaps => !Busy;

    public PosImportMapViewModel(IPosDataTransferService transfer, PosSqlLogin login, bool replaceOnImport)
    {
        _transfer = transfer;
        _login = login;
        // Assigning the backing field skips the generated setter, so no change notification fires
        // during construction.
        _replaceOnImport = replaceOnImport;
        SourceTitle = $"{login.EngineLabel}  ·  {login.Server}  /  {login.Database}";
    }

    /// <summary>
    /// CanEditMaps is derived from Busy, so bindings only re-read it when this hook raises its
    /// change.
    /// </summary>
    partial void OnBusyChanged(bool value) => OnPropertyChanged(nameof(CanEditMaps));

    public async Task LoadAsync()
    {
        Busy = true;
        StatusMessage = "Reading tables…";
        try
        {
            // If either call throws, the catch shows the exception text and the three collections
            // keep their earlier contents.
            var remote = await _transfer.ListRemoteTablesAsync(_login);
            var local = await _transfer.ListLocalTablesAsync();

            SourceTables.Clear();
            foreach (var t in remote.Tables)
                SourceTables.Add(t);

            LocalTables.Clear();
            // Blank-key tables are hidden from the pickable list, but DestinationChoices below
            // uses the unfiltered list, so an empty-key entry can still serve as AutoMap's
            // fallback.
            foreach (var t in local.Where(t => !string.IsNullOrWhiteSpace(t.Key)))
                LocalTables.Add(t);

            // An empty local list falls back to the built-in catalog so AutoMap still has
            // destinations to match.
            DestinationChoices = local.Count > 0 ? local : PosLocalTables.Catalog;
            OnPropertyChanged(nameof(DestinationChoices));

            AutoMap();
            // When remote.Ok is false its message is shown, yet whatever tables it returned are
            // still listed and auto-mapped.
            StatusMessage = remote.Ok
                ? $"{SourceTables.Count} source tables, {LocalTables.Count} tables on this register. Map and import."
                : remote.Message;
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private void AutoMap()
    {
        // Rebuilding from scratch discards rows made with MapSelected.
        Maps.Clear();
        foreach (var src in SourceTables)
        {
            // A destination suggested by the source wins; otherwise the name is guessed locally.
            var guess = string.IsNullOrWhiteSpace(src.GuessDestination)
                ? PosLocalTables.Guess(src.Name)
                : src.GuessDestination;
            // With no key equal to the guess, the entry with an empty key is used, and with
            // neither Destination is null; a non-blank guess with no match still leaves Include
            // true.
            var dest = DestinationChoices.FirstOrDefault(t => t.Key == guess)
                       ?? DestinationChoices.FirstOrDefault(t => t.Key == "");

            Maps.Add(new PosImportMapRow
            {
                Include = !string.IsNullOrWhiteSpace(guess),
                SourceDisplay = src.Display,
                SourceSchema = src.Schema,
                SourceName = src.Name,
                Destination = dest
            });
        }

        StatusMessage = $"{Maps.Count(m => m.Include)} tables auto-mapped. Change the destination column if needed.";
    }

    [RelayCommand]
    private void MapSelected()
    {
        if (SelectedSourceTable == null || SelectedLocalTable == null)
        {
            StatusMessage = "Select a source table on the left and a register table on the right, then Map.";
            return;
        }

        // Matching on Display ignores case, so mapping the same source table again updates its row
        // instead of adding a second one.
        var existing = Maps.FirstOrDefault(m =>
            string.Equals(m.SourceDisplay, SelectedSourceTable.Display, StringComparison.OrdinalIgnoreCase));
        if (existing == null)
        {
            existing = new PosImportMapRow
            {
                SourceDisplay = SelectedSourceTable.Display,
                SourceSchema = SelectedSourceTable.Schema,
                SourceName = SelectedSourceTable.Name
            };
            Maps.Add(existing);
        }

        existing.Include = true;
        existing.Destination = SelectedLocalTable;
        // Selecting the row makes it the target of RemoveMap.
        SelectedMap = existing;
        StatusMessage = $"Mapped {existing.SourceDisplay} → {SelectedLocalTable.Display}.";
    }

    [RelayCommand]
    private void RemoveMap()
    {
        if (SelectedMap == null) return;
        Maps.Remove(SelectedMap);
        SelectedMap = null;
    }

    [RelayCommand]
    private async Task ImportAsync()
    {
        // While a load, import or export runs, a second command press does nothing.
        if (Busy) return;
        Busy = true;
        StatusMessage = "Importing mapped tables…";
        try
        {
            // Rows are passed whatever their Include value; ImportMappedAsync receives them all.
            var maps = Maps.Select(m => m.ToMap()).ToList();
            var result = await _transfer.ImportMappedAsync(_login, maps, ReplaceOnImport);
            StatusMessage = result.Message;
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private async Task ExportAsync()
    {
        if (Busy) return;
        Busy = true;
        StatusMessage = "Exporting this register…";
        try
        {
            // Export uses only the login; neither the maps nor ReplaceOnImport are passed.
            var result = await _transfer.TransferToSqlServerAsync(_login);
            StatusMessage = result.Message;
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }
}
