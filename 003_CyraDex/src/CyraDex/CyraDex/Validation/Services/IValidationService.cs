/*
 * Contract to validate a whole T, one named field of a T, or a standalone field name and value.
 */
using CyraDex.Validation.Models;

namespace CyraDex.Validation.Services
{
    public interface IValidationService<T>
    {
        ObjectValidationResult ValidateObject(T o);
        FieldValidationResult ValidateField(T o, string fieldname);
        FieldValidationResult ValidateField(string fieldName, object fieldValue);
    }
}
