// Example of the CyraDex contracts: an in-memory repository and a validation service for a small entity.
using System;
using System.Collections.Generic;
using System.Linq;
using CyraDex.Repositories.Contracts;
using CyraDex.Validation.Models;
using CyraDex.Validation.Services;
using ZZPFacturerenBL.Repositories;

namespace CyraDexExample
{
    public class Customer : IRepositoryEntity
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public long? Order { get; set; }
        public DateTime CreateDateTime { get; set; } = DateTime.Now;
        public string Name { get; set; }
        public string Email { get; set; }
    }

    public class MemoryRepository<T> : IRepository<T> where T : IRepositoryEntity
    {
        readonly Dictionary<Guid, T> m_items = new Dictionary<Guid, T>();

        public IEnumerable<T> GetAll() => m_items.Values.OrderBy(i => i.Order).ToList();
        public T GetSingle(Guid Id) => m_items.TryGetValue(Id, out T item) ? item : default(T);
        public void Insert(T item) => m_items.Add(item.Id, item);
        public bool Update(T item)
        {
            if (!m_items.ContainsKey(item.Id)) return false;
            m_items[item.Id] = item;
            return true;
        }
        public int Delete(Guid Id) => m_items.Remove(Id) ? 1 : 0;
        public int DeleteAll()
        {
            int count = m_items.Count;
            m_items.Clear();
            return count;
        }
        public bool Save(T item)
        {
            if (Update(item)) return true;
            Insert(item);
            return true;
        }
        public int Count() => m_items.Count;
    }

    public class CustomerValidationService : IValidationService<Customer>
    {
        public ObjectValidationResult ValidateObject(Customer o)
        {
            var result = new ObjectValidationResult();
            result.FieldResults.Add(ValidateField(o, nameof(Customer.Name)));
            result.FieldResults.Add(ValidateField(o, nameof(Customer.Email)));
            result.Message = result.IsValid ? "Valid" : string.Join("; ", result.FieldResults.Where(r => !r.IsValid).Select(r => r.Message));
            return result;
        }

        public FieldValidationResult ValidateField(Customer o, string fieldname) =>
            ValidateField(fieldname, typeof(Customer).GetProperty(fieldname).GetValue(o));

        public FieldValidationResult ValidateField(string fieldName, object fieldValue)
        {
            string text = fieldValue as string ?? "";
            bool valid = fieldName == nameof(Customer.Email) ? text.Contains("@") : text.Trim().Length > 0;
            return new FieldValidationResult { FieldName = fieldName, IsValid = valid, Message = valid ? "" : fieldName + " is not valid" };
        }
    }

    public static class Program
    {
        public static void Main()
        {
            IRepository<Customer> repository = new MemoryRepository<Customer>();
            IValidationService<Customer> validation = new CustomerValidationService();
            foreach (var customer in new[] { new Customer { Name = "Jansen BV", Email = "info@jansen.test", Order = 1 }, new Customer { Name = "", Email = "none", Order = 2 } })
            {
                ObjectValidationResult result = validation.ValidateObject(customer);
                Console.WriteLine("{0}: {1}", customer.Email, result.Message);
                if (result.IsValid) repository.Save(customer);
            }
            Console.WriteLine("Customers stored: {0}", repository.Count());
        }
    }
}
