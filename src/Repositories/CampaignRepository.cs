/*
 * Reuses the generic repository base for Campaign, adding no queries and passing context and gate
 * through.
 */
using dalsaNo.Data;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;

namespace dalsaNo.Repositories;

public class CampaignRepository : Repository<Campaign>, ICampaignRepository
{
    public CampaignRepository(SalonDbContext context, SalonDbGate gate) : base(context, gate)
    {
    }
}
