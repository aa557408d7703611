namespace Infrastructure
{
    /// <summary>
    ///   Provides the necessary information to support IRibbonContent
    /// </summary>
    public interface IRibbonContent
    {
        /// <summary>
        ///   Get the name of the tab to place this content in.
        ///   null will be treated as a new tab.
        /// </summary>
        string Tab { get; }

        /// <summary>
        ///   Get the name of the group to place this content in
        /// </summary>
        string Group { get; }
    }
}
