/*
 * Generic async data access for any BaseEntity type, keyed by a long id. FindAsync takes an
 * expression predicate and returns the matches as a list.
 */
using System.Linq.Expressions;
using DalraTec.Domain.Entities;

namespace DalraTec.Domain.Interfaces;

public interface IRepository<T> where T : BaseEntity
{
    Task<T?> GetByIdAsync(long id, CancellationToken ct = default);
    Task<List<T>> GetAllAsync(CancellationToken ct = default);
    Task<T> AddAsync(T entity, CancellationToken ct = default);
    Task<List<T>> AddRangeAsync(IEnumerable<T> entities, CancellationToken ct = default);
    Task UpdateAsync(T entity, CancellationToken ct = default);
    /// <summary>
    /// Deletion takes only the id, not the entity.
    /// </summary>
    Task DeleteAsync(long id, CancellationToken ct = default);
    Task<int> CountAsync(CancellationToken ct = default);
    Task<List<T>> FindAsync(Expression<Func<T, bool>> predicate, CancellationToken ct = default);
}
