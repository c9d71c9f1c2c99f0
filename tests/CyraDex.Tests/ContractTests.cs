using System.Linq;
using CyraDex.Validation.Models;
using CyraDex.Validation.Services;
using CyraDexExample;
using Xunit;
using ZZPFacturerenBL.Repositories;

namespace CyraDex.Tests
{
    public class ContractTests
    {
        [Fact]
        public void ValidatesAndStoresThroughTheContracts()
        {
            IValidationService<Customer> validation = new CustomerValidationService();
            IRepository<Customer> repository = new MemoryRepository<Customer>();
            var valid = new Customer { Name = "Jansen", Email = "info@jansen.test", Order = 2 };
            var invalid = new Customer { Name = " ", Email = "jansen.test", Order = 1 };

            ObjectValidationResult result = validation.ValidateObject(invalid);
            Assert.False(result.IsValid);
            // Only Name and Email fail, in that order. Order 1 passes.
            Assert.Equal(new[] { "Name", "Email" }, result.FieldResults.Where(r => !r.IsValid).Select(r => r.FieldName));
            Assert.True(validation.ValidateObject(valid).IsValid);
            Assert.False(validation.ValidateField("Email", "no-at").IsValid);

            repository.Save(valid);
            repository.Insert(invalid);
            // GetAll gives invalid before valid, although valid was saved first.
            Assert.Equal(new[] { invalid, valid }, repository.GetAll());
            valid.Name = "Jansen BV";
            Assert.True(repository.Update(valid));
            Assert.Same(valid, repository.GetSingle(valid.Id));
            // Delete returns the number removed: 1 for the first call, 0 once the id is gone.
            Assert.Equal(1, repository.Delete(invalid.Id));
            Assert.Equal(0, repository.Delete(invalid.Id));
            // Only valid is left, so one is removed.
            Assert.Equal(1, repository.DeleteAll());
            Assert.Equal(0, repository.Count());
        }
    }
}
