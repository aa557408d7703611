namespace Infrastructure
{
    /// <summary>
    /// The states of an update as a view model's Status string, which StatusToVisibilityConverter
    /// compares with its ConverterParameter.
    /// </summary>
    public static class StatusOptions
    {
        public const string Updating = "Updating";
        public const string UpdateReady = "UpdateReady";
        public const string Downloading = "Downloading";
        public const string NoUpdates = "NoUpdates";
        public const string Error = "Error";
    }
}
