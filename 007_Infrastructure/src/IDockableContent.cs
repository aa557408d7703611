namespace Infrastructure
{
    /// <summary>
    ///   Provides the necessary functions to support IDockableContents
    /// </summary>
    public interface IDockableContent
    {
        
        /// <summary>
        ///   The Name of the Tab
        /// </summary>
        string TabName { get; }

        /// <summary>
        ///   Whether this view will be visible when the application initializes. 
        ///   When this is false, this content will be a tab off the side of the screen.
        ///   When this is true, the content will be visible when the application is first initialized.
        /// </summary>
        bool VisibleOnStart { get; }

        /// <summary>
        ///   Method called when this Tab is activated.
        /// </summary>
        void OnTabActivated();

        /// <summary>
        ///   Method called when this Tab is deactivated.
        /// </summary>
        void OnTabDeactivated();
    }
}
