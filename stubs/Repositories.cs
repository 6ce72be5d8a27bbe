// Stand-in for ABP's repository (package Volo.Abp.Ddd.Domain, not served here): the one member that JWTService
// calls, and an in-memory implementation over the rows that the caller hands in, navigation details included.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Volo.Abp.Domain.Repositories
{
    public interface IRepository<TEntity, TKey>
    {
        Task<IQueryable<TEntity>> GetAllWithDetailsAsync();
    }

    public class InMemoryRepository<TEntity, TKey> : IRepository<TEntity, TKey>
    {
        private readonly List<TEntity> _rows;

        public InMemoryRepository(IEnumerable<TEntity> rows)
        {
            _rows = rows.ToList();
        }

        public Task<IQueryable<TEntity>> GetAllWithDetailsAsync()
        {
            return Task.FromResult(_rows.AsQueryable());
        }
    }
}
