/*
 * Creates an ICipher from arguments and hands it to a callback instead of returning it.
 */
using System;
namespace Common.Interfaces {
    public interface ICipherFactory {
        void New(Action<ICipher> callback, params object[] arguments);

    }
}
