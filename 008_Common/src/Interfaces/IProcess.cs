using System;
namespace Common.Interfaces {
    /// <summary>
    /// The program's process.
    /// </summary>
    public interface IProcess {
        /// <summary>
        /// Runs the action, with the exit code, when the process exits.
        /// </summary>
        void OnExit(Action<int> onExit);
    }
}
