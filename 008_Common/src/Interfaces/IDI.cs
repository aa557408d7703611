using System;
using System.Collections.Generic;

namespace Common.Interfaces
{
    /// <summary>
    /// Service locator over the container: One is the shared instance, New a fresh one, Many
    /// every export of a contract.
    /// </summary>
    public interface IDI
    {
        object One(Type t);
        object New(Type t);
        IEnumerable<object> Many(Type t);
        T One<T>();
        T New<T>();
        IEnumerable<T> Many<T>();
    }
}
