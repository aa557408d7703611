/*
 * Exposes a Disposing event with the plain EventHandler signature.
 */
using System;
namespace Common.Interfaces {
    public interface IDisposing {
        event EventHandler Disposing;
    }
}
