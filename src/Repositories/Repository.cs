using System.Linq.Expressions;
using dalsaNo.Data;
using dalsaNo.Repositories.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace dalsaNo.Repositories;

/// <summary>
/// Base of the entity repositories: every call runs through the shared <see cref="SalonDbGate"/>;
/// add, update and delete save at once.
/// </summary>
public class Repository<T> : IRepository<T> where T : class
{
    protected SalonDbContext Context { get; }
    protected DbSet<T> DbSet { get; }
    readonly SalonDbGate _gate;

    public Repository(SalonDbContext context, SalonDbGate gate)
    {
        Context = context;
        DbSet = context.Set<T>();
        _gate = gate;
    }

    protected Task RunAsync(Func<Task> work) => _gate.RunAsync(work);

    protected Task<TResult> RunAsync<TResult>(Func<Task<TResult>> work) => _gate.RunAsync(work);

    /// <summary>
    /// The context is shared, so the row returned stays tracked for every later caller.
    /// </summary>
    public Task<T?> GetByIdAsync(int id) => RunAsync(async () => await DbSet.FindAsync(id));

    public Task<IReadOnlyList<T>> GetAllAsync() =>
        RunAsync(async () => (IReadOnlyList<T>)await DbSet.ToListAsync());

    public Task<IReadOnlyList<T>> FindAsync(Expression<Func<T, bool>> predicate) =>
        RunAsync(async () => (IReadOnlyList<T>)await DbSet.Where(predicate).ToListAsync());

    public virtual Task<T> AddAsync(T entity) =>
        RunAsync(async () =>
        {
            await DbSet.AddAsync(entity);
            await Context.SaveChangesAsync();
            return entity;
        });

    public virtual Task UpdateAsync(T entity) =>
        RunAsync(async () =>
        {
            // An untracked copy (e.g. a row edited on screen) replaces the tracked one with its id.
            if (Context.Entry(entity).State == EntityState.Detached)
            {
                // Only the first key property is used to match the tracked row.
                var key = Context.Model.FindEntityType(typeof(T))!.FindPrimaryKey()!.Properties[0];
                var id = Context.Entry(entity).Property(key.Name).CurrentValue;
                var tracked = Context.ChangeTracker.Entries<T>()
                    .FirstOrDefault(e => Equals(e.Property(key.Name).CurrentValue, id));
                // SetValues copies scalar values only; navigation properties on the copy are not
                // applied.
                if (tracked is not null) tracked.CurrentValues.SetValues(entity);
                else DbSet.Update(entity);
            }
            // An entity that is already tracked saves with whatever changes it carries.
            await Context.SaveChangesAsync();
        });

    public virtual Task DeleteAsync(T entity) =>
        RunAsync(async () =>
        {
            DbSet.Remove(entity);
            await Context.SaveChangesAsync();
        });

    /// <summary>
    /// Saves every pending change in the shared context, including changes made by other
    /// repositories.
    /// </summary>
    public Task<int> SaveChangesAsync() => RunAsync(() => Context.SaveChangesAsync());
}
