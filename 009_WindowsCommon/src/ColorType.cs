/*
 * Holds an RGBA color as four Int32 channels and converts it to a WPF brush; FromHtml and New act
 * as factories that ignore the instance's own channel values.
 */
using System;

using System.Drawing;
using System.Windows.Media;

using Common;
using Common.Interfaces;

namespace WindowsCommon
{
    [IOCBinder(typeof(IColorType<Int32>))]
    public class ColorType : IColorType<Int32>
    {
        public Int32 R { get; set; }
        public Int32 G { get; set; }
        public Int32 B { get; set; }
        public Int32 A { get; set; }

        /// <summary>
        /// Alpha defaults to 255, fully opaque.
        /// </summary>
        public ColorType(Int32 r, Int32 g, Int32 b) : this(r, g, b, 255)
        {
        }

        public ColorType(Int32 r, Int32 g, Int32 b, Int32 a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public IColorType<Int32> FromHtml(string htmlColor)
        {
            // System.Drawing parses HTML forms such as "#RRGGBB" or a named color.
            var theColor = System.Drawing.ColorTranslator.FromHtml(htmlColor);

            return new ColorType(theColor.R, theColor.G, theColor.B, theColor.A);
        }

        public System.Windows.Media.Brush ToWPFBrush
        {
            get
            {
                // In the default unchecked context, each Byte cast keeps only the low 8 bits, e.g.
                // 256 becomes 0. Each access builds a new brush.
                return new SolidColorBrush(System.Windows.Media.Color.FromArgb((Byte)A, (Byte)R, (Byte)G, (Byte)B));
            }
        }

        public IColorType<Int32> New(Int32 r, Int32 g, Int32 b, Int32 a)
        {
            return new ColorType(r, g, b, a);
        }

    }
}
