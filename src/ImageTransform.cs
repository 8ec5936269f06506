/// <summary>
/// Holds position, scale, stacking order and font size; NaN marks an unset size.
/// </summary>
public class ImageTransform
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Scale { get; set; } = 1.0;
    public int Z { get; set; } = 20;
    public double FontPt { get; set; } = double.NaN; // 使用 NaN 表示未设置
}
