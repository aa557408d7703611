using System.ComponentModel.Composition;
using System.Linq;

namespace Common
{
    /// <summary>
    /// One shared selector per contract: Selector names the class to pick among the exports of
    /// T, and unary + returns that instance from the container (the first export when unset).
    /// </summary>
    [IOCBinder(typeof(refselector<>))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class refselector<T>
    {
        public string Selector { get; set; }

        public static T operator +(refselector<T> r)
        {
            return DILocator.Instance.Many<T>().First(x => r.Selector == null || x.GetType().Name == r.Selector);
        }
    }
}
