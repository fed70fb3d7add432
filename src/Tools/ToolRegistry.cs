using System.Collections.Generic;

namespace Captain_EPM_Addin.Tools
{
    /// <summary>
    /// The agent's tools, found by name and listed in registration order.
    /// </summary>
    public class ToolRegistry
    {
        private readonly List<IToolExecutor> _tools = new List<IToolExecutor>();

        public void RegisterTool(IToolExecutor tool)
        {
            _tools.Add(tool);
        }

        /// <summary>
        /// Null when no tool has that name.
        /// </summary>
        public IToolExecutor GetTool(string name)
        {
            return _tools.Find(t => t.Name == name);
        }

        public IEnumerable<IToolExecutor> GetAllTools()
        {
            return _tools;
        }
    }
}
