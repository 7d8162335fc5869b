/*
 * The ribbon's button images. No art exists for them yet: each is a blank, transparent square of
 * the size the button asks for (32 for large buttons, 16 for small ones).
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JalvoBex.Revit;

internal static class RibbonIcons
{
    public static BitmapSource Browse(int size) => Blank(size);
    public static BitmapSource Library2D(int size) => Blank(size);
    public static BitmapSource Publish(int size) => Blank(size);
    public static BitmapSource LicenseCodes(int size) => Blank(size);
    public static BitmapSource ExportGlb(int size) => Blank(size);
    public static BitmapSource BuildFamily(int size) => Blank(size);
    public static BitmapSource ReadFamily(int size) => Blank(size);
    public static BitmapSource AutoDimension(int size) => Blank(size);
    public static BitmapSource Truss(int size) => Blank(size);
    public static BitmapSource PlanToRevit(int size) => Blank(size);
    public static BitmapSource PdfToRevit(int size) => Blank(size);
    public static BitmapSource BlenderToRevit(int size) => Blank(size);
    public static BitmapSource ExportSheets(int size) => Blank(size);
    public static BitmapSource EstimatorScan(int size) => Blank(size);
    public static BitmapSource EstimatorMapping(int size) => Blank(size);
    public static BitmapSource EstimatorTakeoff(int size) => Blank(size);
    public static BitmapSource EstimatorCostDatabase(int size) => Blank(size);
    public static BitmapSource EstimatorAssemblies(int size) => Blank(size);
    public static BitmapSource EstimatorBoq(int size) => Blank(size);
    public static BitmapSource EstimatorSummary(int size) => Blank(size);
    public static BitmapSource EstimatorReports(int size) => Blank(size);
    public static BitmapSource EstimatorSettings(int size) => Blank(size);

    private static BitmapSource Blank(int size)
    {
        var image = BitmapSource.Create(size, size, 96, 96, PixelFormats.Bgra32, null,
            new byte[size * size * 4], size * 4);
        image.Freeze();
        return image;
    }
}
