/*
 * Defines what repository items must carry, as IRepository<T> requires: a Guid key, a nullable
 * sort order and a creation time.
 */
using System;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace CyraDex.Repositories.Contracts
{
    public interface IRepositoryEntity
    {
        Guid Id { get; set; }
        long? Order { get; set; }
        DateTime CreateDateTime { get; set; }
    }
}
