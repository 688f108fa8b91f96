namespace ZalneRex.Parent;

internal static class ZalneRexBrand
{
    /// <summary>
    /// A blank square that holds the logo's place.
    /// </summary>
    public static Control CreateLogo(int size) => new Panel { Size = new Size(size, size), Margin = new Padding(0, 3, 10, 0) };
}
