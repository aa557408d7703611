using System;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows;
using System.Windows.Markup;
using IServiceProvider = System.IServiceProvider;
using System.Windows.Media.Imaging;


namespace WindowsCommon.WpfControls
{
    /// <summary>
    /// Represents a markup extension that converts a Brush into
    /// an ImageBrush containing a rasterized version of the original.
    /// </summary>
    [MarkupExtensionReturnType(typeof(ImageBrush))]
    public class RasterizeBrushExtension : MarkupExtension
    {
        /// <summary>
        /// Guards only the DefaultWidth and DefaultHeight accessors; ProvideValue reads the fields
        /// directly.
        /// </summary>
        static object sync = new object();
        /// <summary>
        /// Used when Width or Height is left at 0. A default of 0 makes ProvideValue return null.
        /// </summary>
        static int defaultWidth = 640,
                   defaultHeight = 334;

        /// <summary>
        /// rasteredBrush caches the last result, and every ProvideValue on this instance returns
        /// that same ImageBrush. The OriginalBrush, Width and Height setters drop it on change;
        /// changing the defaults does not.
        /// </summary>
        Brush originalBrush;
        ImageBrush rasteredBrush;
        int width, height;

        /// <summary>
        /// Initializes a new instance of the <see cref="RasterizeBrushExtension" /> class.
        /// </summary>
        public RasterizeBrushExtension()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RasterizeBrushExtension" /> class.
        /// </summary>
        /// <param name="originalBrush">The original brush.</param>
        public RasterizeBrushExtension(Brush originalBrush)
            : this()
        {
            this.originalBrush = originalBrush;
        }

        /// <summary>
        /// Gets or sets the default width of the rasterization.
        /// </summary>
        /// <value>
        /// The default width.
        /// </value>
        public static int DefaultWidth
        {
            get
            {
                lock (sync)
                    return RasterizeBrushExtension.defaultWidth;
            }
            set
            {
                lock (sync)
                    RasterizeBrushExtension.defaultWidth = value;
            }
        }

        /// <summary>
        /// Gets or sets the default height of the rasterization.
        /// </summary>
        /// <value>
        /// The default height.
        /// </value>
        public static int DefaultHeight
        {
            get
            {
                lock (sync)
                    return RasterizeBrushExtension.defaultHeight;
            }
            set
            {
                lock (sync)
                    RasterizeBrushExtension.defaultHeight = value;
            }
        }

        /// <summary>
        /// Gets or sets the original brush.
        /// </summary>
        /// <value>
        /// The original brush.
        /// </value>
        [ConstructorArgument("originalBrush")]
        public Brush OriginalBrush
        {
            get
            {
                return originalBrush;
            }
            set
            {
                if (originalBrush != value)
                {
                    rasteredBrush = null;
                    originalBrush = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the width of the rasterization.
        /// </summary>
        /// <value>
        /// The width.
        /// </value>
        public int Width
        {
            get
            {
                return width;
            }
            set
            {
                if (width != value)
                {
                    rasteredBrush = null;
                    width = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the height of the rasterization.
        /// </summary>
        /// <value>
        /// The height.
        /// </value>
        public int Height
        {
            get
            {
                return height;
            }
            set
            {
                if (height != value)
                {
                    rasteredBrush = null;
                    height = value;
                }
            }
        }

        /// <summary>
        /// When implemented in a derived class, returns an object that is provided as the value of the target property for this markup extension.
        /// </summary>
        /// <param name="serviceProvider">A service provider helper that can provide services for the markup extension.</param>
        /// <returns>
        /// The object value to set on the property where the extension is applied.
        /// </returns>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // Use the default dimensions where none were given.
            int width = this.width == 0 ? defaultWidth : this.width,
                height = this.height == 0 ? defaultHeight : this.height;

            // If background was left null, or a zero dimension was passed, then return null (i.e. transparency).
            if (originalBrush == null || width == 0 || height == 0)
                return null;

            // Check if the default width and height are used.
            if (width == defaultWidth && height == defaultHeight && originalBrush is TileBrush)
            {

                // Get the brush from the current original.
                TileBrush tileBrush = originalBrush as TileBrush;

                // Sizes that resolve to the defaults, even when set explicitly, are replaced by
                // the Viewbox size. A Viewbox of 0,0,200,100 renders 200 by 100, while the
                // relative default 0,0,1,1 renders 1 by 1, as does a side below one unit.
                width = Math.Max(1, (int)(tileBrush.Viewbox.Right - tileBrush.Viewbox.Left));
                height = Math.Max(1, (int)(tileBrush.Viewbox.Bottom - tileBrush.Viewbox.Top));
            }

            // Make sure we haven't rastorized a brush of curesponding dimensions already.
            if (rasteredBrush == null)
            {
                // Create a rendering target, at the proper resolution for the
                //  appropriate dimensions.
                RenderTargetBitmap renderTargetBitmap =
                    new RenderTargetBitmap(width, height,   // pixel width & height
                      96, 96,                               // default dpi
                      PixelFormats.Default);                // default pixel format

                // Create a new element to render onto the target.
                Rectangle rectangle = new Rectangle();
                // The rectangle is in no visual tree, so it must be measured and arranged by hand
                // or Render draws nothing.
                rectangle.Width = width;
                rectangle.Height = height;
                rectangle.Fill = originalBrush;

                // Render that element.
                rectangle.Measure(new Size(width, height));
                rectangle.Arrange(new Rect(0, 0, width, height));
                // At 96 dpi one pixel equals one device-independent unit. The bitmap is frozen
                // next so the brush's image cannot change.
                renderTargetBitmap.Render(rectangle);

                // Freeze the settings/bitmap.
                renderTargetBitmap.Freeze();

                // Save it as a new brush.
                rasteredBrush = new ImageBrush(renderTargetBitmap);

                // If the orginalbrush is a TileBrush, then match some settings to our new rastorized brush.
                if (originalBrush is TileBrush)
                {
                    TileBrush tileBrush = originalBrush as TileBrush;

                    // Copied so the raster aligns, stretches, crops and tiles like the original.
                    rasteredBrush.AlignmentX = tileBrush.AlignmentX;
                    rasteredBrush.AlignmentY = tileBrush.AlignmentY;
                    rasteredBrush.Stretch = tileBrush.Stretch;
                    rasteredBrush.TileMode = tileBrush.TileMode;
                    rasteredBrush.Viewbox = tileBrush.Viewbox;
                    rasteredBrush.ViewboxUnits = tileBrush.ViewboxUnits;
                    rasteredBrush.Viewport = tileBrush.Viewport;
                    rasteredBrush.ViewportUnits = tileBrush.ViewportUnits;
                }
            }
            // Return rastered brush.
            return rasteredBrush;
        }
    }
}
