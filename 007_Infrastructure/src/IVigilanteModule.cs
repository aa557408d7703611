using Microsoft.Practices.Prism.Modularity;

namespace Infrastructure
{
    /// <summary>
    /// Provides the necessary functions to support IVigilanteModules
    /// </summary>
    public interface IVigilanteModule : IModule
    {
        /// <summary>
        /// Called by the shell to inform the Module that the shell is closing.
        /// This allows the Module to unregister any events and clean up anything nescessary.
        /// </summary>
        void Shutdown();
    }
}
