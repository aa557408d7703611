/*
 * Disposable handle exposing a file name and an associated Stream.
 */
using System;
using System.IO;
namespace Common.Interfaces {
    public interface IFileHandle : IDisposable {
        String Filename { get; }
        Stream Stream { get; }
    }
}
