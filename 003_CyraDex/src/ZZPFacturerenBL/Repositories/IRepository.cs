using CyraDex.Repositories.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZZPFacturerenBL.Repositories
{
    /// <summary>
    /// T must implement IRepositoryEntity, so every item has the Guid Id that GetSingle and Delete
    /// look up.
    /// </summary>
    public interface IRepository<T> where T : IRepositoryEntity
    {
        /// <summary>
        /// Haal alle elementen op
        /// </summary>
        /// <returns>Lijst met alle elementen</returns>
        IEnumerable<T> GetAll();

        /// <summary>
        /// Get a single row item from the repository
        /// </summary>
        T GetSingle(System.Guid Id);

        /// <summary>
        /// Returns nothing, so unlike Update and Save it gives callers no outcome to check.
        /// </summary>
        void Insert(T item);

        bool Update(T item);

        /// <summary>
        /// Verwijder een element
        /// </summary>
        /// <param name="Id">Unieke identificatie van het element</param>
        int Delete(System.Guid Id);

        /// <summary>
        /// Verwijder alle elementen
        /// </summary>
        int DeleteAll();

        /// <summary>
        /// Slaat op en update
        /// </summary>
        bool Save(T item);

        /// <summary>
        /// Hoeveelheid records
        /// </summary>
        int Count();
    }
}
