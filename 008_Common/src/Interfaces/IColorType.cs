/*
 * Four-channel color with components of a generic type, whose New and FromHtml produce further
 * IColorType values from channel values or an HTML color string.
 */
namespace Common.Interfaces {
    public interface IColorType<TDatatype> {
        TDatatype R { get; set; }
        TDatatype G { get; set; }
        TDatatype B { get; set; }
        TDatatype A { get; set; }

        IColorType<TDatatype> New(TDatatype r, TDatatype g, TDatatype b, TDatatype a);
        IColorType<TDatatype> FromHtml(string htmlColor);
    }
}
