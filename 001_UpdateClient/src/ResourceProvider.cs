using System.ComponentModel.Composition;
using System.Windows;
using Infrastructure.Resources;

namespace UpdateClient
{
    /// <summary>
    /// Serves the program's own resources: those of App.xaml.
    /// </summary>
    [Export(typeof(IResourceProvider)), PartCreationPolicy(CreationPolicy.Shared)]
    public class ResourceProvider : IResourceProvider
    {
        public T Get<T>(string key)
        {
            return (T)this[key];
        }

        public ResourceDictionary GetVisualResources()
        {
            return Application.Current.Resources;
        }

        public object this[string index]
        {
            get { return Application.Current.Resources[index]; }
        }
    }
}
