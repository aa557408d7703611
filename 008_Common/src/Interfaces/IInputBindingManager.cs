/*
 * Maps a command name to an input binding string.
 */
namespace Common.Interfaces {
    public interface IInputBindingManager {
        void AddCommandMapping(string commandName, string binding);
    }
}
