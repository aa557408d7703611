namespace Common.Interfaces
{
    /// <summary>
    /// Logging contract. Messages are composite format strings with their arguments; Diag lines
    /// are written only for the categories that are turned on.
    /// </summary>
    public interface ILog
    {
        void Warn(string msg, params object[] args);
        void Debug(string msg, params object[] args);
        void Diag(string category, string msg, params object[] args);
        bool IsDiagCategoryEnabled(string category);
    }
}
