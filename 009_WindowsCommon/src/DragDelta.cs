namespace WindowsCommon
{
    /// <summary>
    /// Drag delta - metadata used to specificy the delta for a drag event
    /// </summary>
    public class DragDelta
    {
        /// <summary>
        /// Access current X 
        /// </summary>
        public int X;

        /// <summary>
        /// Access current Y 
        /// </summary>
        public int Y;

        /// <summary>
        /// Access delta change to X
        /// </summary>
        public int DeltaX;

        /// <summary>
        /// Access delta change to Y
        /// </summary>
        public int DeltaY;

        /// <summary>
        /// Access the buttons we are identifying
        /// </summary>
        public int Buttons;

        /// <summary>
        /// Plain data holder. All fields start at 0.
        /// </summary>
        public DragDelta()
        { }
    }
}
