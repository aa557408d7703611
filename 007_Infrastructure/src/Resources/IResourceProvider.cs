/*
 * Declares key-based resource lookups, typed or by indexer, and a visual ResourceDictionary.
 */
using System.Windows;

namespace Infrastructure.Resources
{
    public interface IResourceProvider
    {
        T Get<T>(string key);
        ResourceDictionary GetVisualResources();        
        object this[string index] { get; }        

    }
}
