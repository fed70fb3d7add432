/*
 * Lists the categories a user request can be classified into.
 */
namespace Captain_EPM_Addin.Core.Intelligence
{
    public enum UserIntent
    {
        Unknown,
        Greeting,
        Metadata,
        Retrieval,
        Explanation,
        Navigation,
        POV_Update
    }
}
