/*
 * Holds the result of an API key check: a validity flag and a message.
 */
namespace Captain_EPM_Addin.Core
{
    public class ApiKeyValidationResult
    {
        public bool IsValid { get; set; }
        public string Message { get; set; }
    }
}
