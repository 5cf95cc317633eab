namespace dalsaNo.Services.StationSync;

/// <summary>
/// One register's store data as sent to another register or saved to the cloud; rows travel by
/// SyncId, never by local key.
/// </summary>
public sealed class StationSnapshot
{
    public string StoreId { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public DateTime SentUtc { get; set; }
    public StationSettingsDto? Settings { get; set; }
    public List<StationCategoryDto> Categories { get; set; } = new();
    public List<StationProductDto> Products { get; set; } = new();
    public List<StationAdjustmentDto> Adjustments { get; set; } = new();
    public List<StationCustomerDto> Customers { get; set; } = new();
    public List<StationLedgerDto> Ledgers { get; set; } = new();
    public List<StationEmployeeDto> Employees { get; set; } = new();
    public List<StationSaleDto> Sales { get; set; } = new();
    public List<StationPromotionDto> Promotions { get; set; } = new();
    public List<StationCampaignDto> Campaigns { get; set; } = new();
    public List<string>? RemovedEmployeeSyncIds { get; set; } = new();
}

/// <summary>Category record exchanged between stations.</summary>
public sealed class StationCategoryDto
{
    public string SyncId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? CloudId { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime UpdatedAt { get; set; }
}

/// <summary>One step of copying a store onto this register: Percent is 0–100.</summary>
public sealed record StationCopyProgress(int Percent, string Step, string Detail);

/// <summary>Another register heard on the local network.</summary>
public sealed class StationPeerInfo
{
    public string DeviceId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string StationCode => CodeFor(DeviceId);
    public bool Ready { get; set; }
    public int ProductCount { get; set; }

    /// <summary>Short code staff read off a register: the first four characters of its device id.</summary>
    public static string CodeFor(string? deviceId)
    {
        var id = (deviceId ?? string.Empty).Trim();
        return id.Length == 0 ? "----" : id[..Math.Min(4, id.Length)].ToUpperInvariant();
    }
}
