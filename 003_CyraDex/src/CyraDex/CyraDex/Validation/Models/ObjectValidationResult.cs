using System.Collections.Generic;
using System.Linq;

namespace CyraDex.Validation.Models
{
    public class ObjectValidationResult
    {
        public List<FieldValidationResult> FieldResults { get; } = new List<FieldValidationResult>();
        public bool IsValid { get { return FieldResults.All(r => r.IsValid); } }
        public string Message { get; set; }
    }
}
