/*
 * A generic EF Core repository over StagingDbContext for any BaseEntity type. Reads go through
 * QueryWithIncludes, so invoice headers come back with their buyer, seller, lines and taxes
 * loaded. Every write method calls SaveChangesAsync at once, so each call is its own save.
 */
using System.Linq.Expressions;
using DalraTec.Domain.Entities;
using DalraTec.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace DalraTec.Infrastructure.Data;

public class EfRepository<T> : IRepository<T> where T : BaseEntity
{
    protected readonly StagingDbContext _context;
    protected readonly DbSet<T> _dbSet;

    public EfRepository(StagingDbContext context)
    {
        _context = context;
        _dbSet = context.Set<T>();
    }

    public async Task<T?> GetByIdAsync(long id, CancellationToken ct = default)
    {
        return await QueryWithIncludes().FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    public async Task<List<T>> GetAllAsync(CancellationToken ct = default)
    {
        return await QueryWithIncludes().ToListAsync(ct);
    }

    public async Task<List<T>> FindAsync(Expression<Func<T, bool>> predicate, CancellationToken ct = default)
    {
        return await QueryWithIncludes().Where(predicate).ToListAsync(ct);
    }

    public async Task<T> AddAsync(T entity, CancellationToken ct = default)
    {
        await _dbSet.AddAsync(entity, ct);
        await _context.SaveChangesAsync(ct);
        return entity;
    }

    public async Task<List<T>> AddRangeAsync(IEnumerable<T> entities, CancellationToken ct = default)
    {
        // The input is turned into a list once, so it is enumerated a single time and the returned
        // list holds the same instances that were added.
        var list = entities.ToList();
        await _dbSet.AddRangeAsync(list, ct);
        await _context.SaveChangesAsync(ct);
        return list;
    }

    public async Task UpdateAsync(T entity, CancellationToken ct = default)
    {
        _dbSet.Update(entity);
        await _context.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(long id, CancellationToken ct = default)
    {
        // The lookup goes through the include query; an unknown id does nothing and saves nothing.
        var entity = await GetByIdAsync(id, ct);
        if (entity != null)
        {
            _dbSet.Remove(entity);
            await _context.SaveChangesAsync(ct);
        }
    }

    public async Task<int> CountAsync(CancellationToken ct = default)
    {
        return await _dbSet.CountAsync(ct);
    }

    private IQueryable<T> QueryWithIncludes()
    {
        // The cast goes through object because IQueryable<InvoiceHeader> cannot be converted to
        // IQueryable<T> directly. Every other entity type gets the plain set with no includes.
        if (typeof(T) == typeof(InvoiceHeader))
            return (IQueryable<T>)(object)_context.InvoiceHeaders
                .Include(x => x.Buyer)
                .Include(x => x.Seller)
                .Include(x => x.Lines)
                .Include(x => x.Taxes);
        return _dbSet;
    }
}
