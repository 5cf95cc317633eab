using CommunityToolkit.Mvvm.ComponentModel;
using dalsaNo.Services.DataTransfer;

namespace dalsaNo.ViewModels;

/// <summary>One row of the import map: an external table and the register table it goes into.</summary>
public partial class PosImportMapRow : ObservableObject
{
    [ObservableProperty] private bool _include = true;
    [ObservableProperty] private PosLocalTableInfo? _destination;

    public string SourceDisplay { get; init; } = string.Empty;
    public string SourceSchema { get; init; } = string.Empty;
    public string SourceName { get; init; } = string.Empty;

    public PosTableMap ToMap() => new()
    {
        Include = Include,
        SourceDisplay = SourceDisplay,
        SourceSchema = SourceSchema,
        SourceName = SourceName,
        DestinationKey = Destination?.Key ?? PosLocalTables.None
    };
}
