/*
 * Shows progress as a wrapping set of rectangles held in DataBlocks. TotalBlocks sets how many
 * rectangles exist, and PercentFill sets how many of them, from the start, get the foreground
 * brush. A change to either property calls OnOverallProgressUpdate. That method first grows or
 * trims the collection, then recolours the blocks. Each rectangle's Tag holds a bool filled flag,
 * so only blocks that change state get a new brush. Width changes update ElementActualWidth and
 * BlocksPerRow. A dispatcher timer keeps the scroller at the end whenever it was already at the
 * bottom.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Data;
using System.Linq;

namespace WindowsCommon.WpfControls
{
    /// <summary>
    /// Interaction logic for DynamicProgress.xaml
    /// </summary>
    public partial class DynamicProgress : UserControl, INotifyPropertyChanged
    {
        #region UI Display Properties

        // Keep a public observable collection of the child rectangles that represent the block elements in the
        //   dynamic progress area.
        private ObservableCollection<Rectangle> _DataBlocks = new ObservableCollection<Rectangle>();
        /// <summary>
        /// Replacing the collection raises PropertyChanged so bound item controls re-read it. The
        /// update methods work on whichever collection is current.
        /// </summary>
        public ObservableCollection<Rectangle> DataBlocks
        {
            get { return _DataBlocks; }
            set
            {
                _DataBlocks = value;
                RaisePropertyChanged("DataBlocks");
            }
        }

        // Store local varables from the dependency properties saying how far to fill, total blocks, etc.
        private Brush _BlockForground = new SolidColorBrush(Colors.LightGreen);
        /// <summary>
        /// Plain property. Changing it does not recolour existing blocks; a block takes the new
        /// brush only when it next becomes filled.
        /// </summary>
        public Brush BlockForground
        {
            get { return _BlockForground; }
            set { _BlockForground = value; }
        }

        private Brush _BlockBackground = new SolidColorBrush(Colors.LightGray);
        public Brush BlockBackground
        {
            get { return _BlockBackground; }
            set { _BlockBackground = value; }
        }

        /// <summary>
        /// Copied into each new block when it is created and used in CalculateBlocksPerRow; later
        /// changes don't reach existing blocks.
        /// </summary>
        private Thickness _BlockMargin = new Thickness();
        public Thickness BlockMargin
        {
            get { return _BlockMargin; }
            set { _BlockMargin = value; }
        }

        /// <summary>
        /// Divided by the block pitch in CalculateBlocksPerRow; while it is 0, BlocksPerRow comes
        /// out 0.
        /// </summary>
        public double ContainerWidthConstraint { get; set; }

        /// <summary>
        /// Registered without metadata, so it defaults to 0.0. Every block binds its Width and
        /// Height to these properties, so changing them resizes existing blocks too.
        /// </summary>
        public static readonly DependencyProperty BlockWidthProperty =
            DependencyProperty.Register("BlockWidth", typeof(double), typeof(DynamicProgress));
        public static readonly DependencyProperty BlockHeightProperty =
            DependencyProperty.Register("BlockHeight", typeof(double), typeof(DynamicProgress));
        public double BlockWidth
        {
            get { return (double)GetValue(BlockWidthProperty); }
            // SetCurrentValue changes the value without removing any binding set on the property.
            set { SetCurrentValue(BlockWidthProperty, value); }
        }
        public double BlockHeight
        {
            get { return (double)GetValue(BlockHeightProperty); }
            set { SetCurrentValue(BlockHeightProperty, value); }
        }

        /// <summary>
        /// Read-only dependency property; only code holding this key, via SetActualWidth, can set
        /// it.
        /// </summary>
        private static DependencyPropertyKey ElementActualWidthPropertyKey = DependencyProperty.RegisterReadOnly(
            "ElementActualWidth", typeof(double), typeof(DynamicProgress), new PropertyMetadata());
        public static DependencyProperty ElementActualWidthProperty = ElementActualWidthPropertyKey.DependencyProperty;
        public double ElementActualWidth
        {
            get { return (double)GetValue(ElementActualWidthProperty); }
        }
        private void SetActualWidth(double value)
        {
            SetValue(ElementActualWidthPropertyKey, value);
        }

        /// <summary>
        /// Runs whenever this control's ActualWidth changes, through the descriptor hooked up in
        /// the constructor.
        /// </summary>
        private void OnActualWidthChanged(object sender, EventArgs e)
        {
            SetActualWidth(this.ActualWidth);
            // SetValue sets a local value, which replaces any binding on BlocksPerRow; the public
            // setter uses SetCurrentValue instead.
            SetValue(BlocksPerRowProperty, CalculateBlocksPerRow());
        }
        #endregion  // UI Display Properties

        #region Settable Program Properties

        /// <summary>
        /// The default 0 is a boxed int, matching the int property type. Two-way by default, so a
        /// bound source also receives writes.
        /// </summary>
        private static FrameworkPropertyMetadata percentFillMeta =
           new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                                         PercentFillChanged);

        public static readonly DependencyProperty PercentFillProperty =
            DependencyProperty.Register("PercentFill", typeof(int), typeof(DynamicProgress), percentFillMeta);

        /// <summary>
        /// Static callback from the property system; it forwards to the instance that changed.
        /// </summary>
        private static void PercentFillChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            DynamicProgress dp = (DynamicProgress)o;
            dp.OnOverallProgressUpdate();
        }

        public int PercentFill
        {
            get { return (int)GetValue(PercentFillProperty); }
            set { SetCurrentValue(PercentFillProperty, value); }
        }

        private static FrameworkPropertyMetadata TotalBlocksMeta =
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                                          TotalBlocksChanged);

        public static readonly DependencyProperty TotalBlocksProperty =
            DependencyProperty.Register("TotalBlocks", typeof(int), typeof(DynamicProgress), TotalBlocksMeta);

        /// <summary>
        /// Same path as PercentFill, because the fill count depends on how many blocks exist.
        /// </summary>
        private static void TotalBlocksChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            DynamicProgress dp = (DynamicProgress)o;
            dp.OnOverallProgressUpdate();
        }

        public int TotalBlocks
        {
            get { return (int)GetValue(TotalBlocksProperty); }
            set { SetCurrentValue(TotalBlocksProperty, value); }
        }

        /// <summary>
        /// Default metadata gives 0 until the width handler sets it.
        /// </summary>
        public static DependencyProperty BlocksPerRowProperty =
            DependencyProperty.Register("BlocksPerRow", typeof(int), typeof(DynamicProgress), new FrameworkPropertyMetadata());
        public int BlocksPerRow
        {
            get { return (int)GetValue(BlocksPerRowProperty); }
            set { SetCurrentValue(BlocksPerRowProperty, value); }
        }
        #endregion
        public DynamicProgress()
        {
            this.InitializeComponent();

            // Declare a dependency property witness and "attach" to this' dependency property
            DependencyPropertyDescriptor dpd = DependencyPropertyDescriptor.FromProperty(
                    FrameworkElement.ActualWidthProperty, typeof(FrameworkElement));

            // Register event handler to watch changes
            dpd.AddValueChanged(this, OnActualWidthChanged);

            // Create a timer to check when update the scrollbar's position.
            //   Because the resizing happens asynchronously, the OnActualWidthChanged function
            //   will still have stale values. So we need to hack in this async checker.
            //   Additionally, the visual changes that occur due to trimming or ortherwise modifying
            //   the block's properties happen asynchronously too, so they also are not reflected in
            //   the dynamic progress bar's actual width.
            var timer = new DispatcherTimer{Interval = new TimeSpan(hours: 0, minutes: 0, seconds: 0)};
            // A zero interval makes this tick on each dispatcher pass. Nothing here stops the
            // timer, so it runs for the control's lifetime.
            timer.Tick += (s, e) =>
            {
                // If we were scrolled to the bottom, then scroll to the end after the size change
                if (DynamicProgressScroller.VerticalOffset == DynamicProgressScroller.ScrollableHeight)
                {
                    DynamicProgressScroller.ScrollToEnd();
                }
            };
            timer.Start();
        }

        #region Support Functions
        /// <summary>
        /// Order matters: the fill count is derived from DataBlocks.Count, so the blocks must be
        /// added or removed before recolouring.
        /// </summary>
        private void OnOverallProgressUpdate()
        {
            UpdateTotalBlocks();
            UpdateCompletedBlocks();
        }

        private void UpdateTotalBlocks()
        {
            // Captured before adding, so the scroll below happens only when blocks were actually
            // added.
            bool shouldScroll = DataBlocks.Count < TotalBlocks;

            while (DataBlocks.Count < TotalBlocks)
            {
                // Tag false marks the block unfilled. UpdateCompletedBlocks casts Tag to bool and
                // fills new blocks that fall inside the filled range.
                Rectangle newBlock = new Rectangle
                                     {
                                         Height = BlockHeight,
                                         Width = BlockWidth,
                                         Margin = BlockMargin,
                                         Fill = BlockBackground,
                                         Tag = false
                                     };

                // These bindings take over from the Width and Height set in the initializer, so
                // later BlockWidth and BlockHeight changes reach this block.
                Binding blockWidthBinding = new Binding("BlockWidth");
                blockWidthBinding.Source = this;
                newBlock.SetBinding(WidthProperty, blockWidthBinding);

                Binding blockHeightBinding = new Binding("BlockHeight");
                blockHeightBinding.Source = this;
                newBlock.SetBinding(HeightProperty, blockHeightBinding);

                DataBlocks.Add(newBlock);
            }

            // At this stage we added one or more blocks, check if we need to scroll down
            if (shouldScroll)
            {
                DynamicProgressScroller.ScrollToEnd();
            }
            // Trims from the end. For example, 10 blocks with TotalBlocks 7 removes indices 9, 8
            // and 7. A negative TotalBlocks empties the collection, and the Count > 0 check stops
            // the loop there.
            while (DataBlocks.Count > TotalBlocks && DataBlocks.Count > 0)
            {
                DataBlocks.RemoveAt(DataBlocks.Count - 1);
            }
        }

        private void UpdateCompletedBlocks()
        {
            // Blocks 0 up to maxFillBlocks, not included, are filled: 50% of 10 blocks gives 5,
            // colouring blocks 0 to 4.
            int maxFillBlocks = (int)(((float)PercentFill / 100.0)*DataBlocks.Count);
            for (int i = 0; i<DataBlocks.Count; i++)
            {
                Rectangle block = DataBlocks.ElementAt(i);
                // The Tag check means a brush is assigned only when a block changes state.
                if ((i < maxFillBlocks) && ((bool)block.Tag == false))
                {
                    block.Fill = BlockForground;
                    block.Tag = true;
                }

                if ((i >= maxFillBlocks) && ((bool)block.Tag == true))
                {
                    block.Fill = BlockBackground;
                    block.Tag = false;
                }
            }
        }

        private object CalculateBlocksPerRow()
        {
            // Example: a constraint of 400, BlockWidth 18 and margins of 1 each give 400 / 20 = 20
            // per row. The result is returned boxed as an int for SetValue.
            return (int)Math.Floor(ContainerWidthConstraint/(BlockWidth + BlockMargin.Left + BlockMargin.Right));
        }
        #endregion  // Support Functions

        #region INotifyPropertyChanged Implementation

        public event PropertyChangedEventHandler PropertyChanged;

        // Create the OnPropertyChanged method to raise the event
        private void RaisePropertyChanged(string propertyName)
        {
            // Copying the handler first means a subscriber removed between the check and the call
            // can't cause a null call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

    }

}
