/*
 * Plain property bag that pairs a name, dimension and alias with a double score, and has no
 * behaviour.
 */
namespace Captain_EPM_Addin.Core.Intelligence
{
    public class SemanticResult
    {
        public string Name { get; set; }
        public string Dimension { get; set; }
        public string Alias { get; set; }
        public double Score { get; set; }
    }
}
