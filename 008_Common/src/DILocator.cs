using Common.Interfaces;

namespace Common
{
    public static class DILocator
    {
        private static IDI instance;

        public static IDI Instance
        {
            get { return instance; }
            // Only the first non-null assignment sticks; later assignments are silently ignored
            // rather than throwing.
            set { if (instance == null) { instance = value; } }  // To make sure once it has been initialized, you can't set it again.
        }
    }
}
