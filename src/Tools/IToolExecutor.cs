using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Captain_EPM_Addin.Tools
{
    /// <summary>
    /// Interface for all Agent Tools that the LLM can explicitly call.
    /// </summary>
    public interface IToolExecutor
    {
        /// <summary>
        /// Name and Description identify the tool and tell the model when to call it.
        /// </summary>
        string Name { get; }
        string Description { get; }
        
        /// <summary>
        /// The JSON definition of arguments this tool accepts.
        /// </summary>
        string Schema { get; }

        /// <summary>
        /// Executes the tool with the provided JSON arguments.
        /// </summary>
        Task<string> ExecuteAsync(string arguments);
    }
}
