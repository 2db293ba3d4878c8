// Stand-in for the Intel Unite SDK's runtime context, which the host hands to each plugin.
using Intel.Unite.Common.Logging;

namespace Intel.Unite.Windows.Core.Context
{
    public class CoreRuntimeContext
    {
        public LogManager LogManager { get; } = new LogManager();
    }
}
