// Stand-in for Prism 4's module contract (Microsoft.Practices.Prism.Modularity), which no registry
// serves. The MefExtensions stand-in finds the exported modules and initialises them.
namespace Microsoft.Practices.Prism.Modularity
{
    public interface IModule
    {
        void Initialize();
    }
}
