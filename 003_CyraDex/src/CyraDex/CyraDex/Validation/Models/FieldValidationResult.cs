namespace CyraDex.Validation.Models
{
    public class FieldValidationResult
    {
        public string FieldName { get; set; }
        public bool IsValid { get; set; }
        public string Message { get; set; }
    }
}
