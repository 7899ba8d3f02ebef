/*
 * Host side of plugin registration; RegisterPlugin returns success.
 */
namespace RKSV.Common.Interfaces
{
    public interface IPluginHost
    {
        bool RegisterPlugin(IPlugin plugin);
    }

}
