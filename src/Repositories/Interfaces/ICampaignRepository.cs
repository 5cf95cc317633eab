using dalsaNo.Models;

namespace dalsaNo.Repositories.Interfaces;

/// <summary>
/// Adds nothing to IRepository; it exists so the container can register the campaign repository
/// under its own type.
/// </summary>
public interface ICampaignRepository : IRepository<Campaign>
{
}
