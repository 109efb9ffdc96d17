namespace Display;

/// <summary>Kích thước khung hình vừa trong vùng hiển thị, giữ tỉ lệ.</summary>
public static class AspectFit
{
    /// <summary>Kích thước lớn nhất theo tỉ lệ <paramref name="aspect"/> nằm gọn trong vùng; (0, 0) nếu đầu vào không hợp lệ.</summary>
    public static (double Width, double Height) FitSize(double width, double height, double aspect = 16d / 9d)
    {
        // Non-finite or non-positive input yields (0, 0) rather than a NaN or negative size.
        if (!double.IsFinite(width) || !double.IsFinite(height) || !double.IsFinite(aspect) || width <= 0d || height <= 0d || aspect <= 0d)
            return (0d, 0d);
        // If the area is no wider than the aspect, the width fills it. Example: 1920×1200 at 16:9
        // gives (1920, 1080).
        if (!(width / height > aspect))
            return (width, width / aspect);
        // A wider area fills the height instead. Example: 2000×900 at 16:9 gives (1600, 900).
        return (height * aspect, height);
    }
}
