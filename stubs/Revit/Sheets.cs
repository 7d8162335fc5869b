// A stand-in for the Revit API: the members the sheet export calls, plain. Sheets, sets and DWG
// setups are kept in the document; an export writes a plain text file, listing the view ids, at
// the folder and name it is given.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public enum ExportPaperFormat
    {
        Default, ISO_A0, ISO_A1, ISO_A2, ISO_A3, ISO_A4, ANSI_A, ANSI_B, ANSI_C, ANSI_D, ANSI_E,
        ARCH_A, ARCH_B, ARCH_C, ARCH_D, ARCH_E, ARCH_E1,
    }
    public enum PageOrientationType { Auto, Portrait, Landscape }
    public enum PaperPlacementType { Center, LowerLeft }
    public enum ZoomType { FitToPage, Zoom }
    public enum RasterQualityType { Low, Medium, High, Presentation }
    public enum PDFExportQualityType { DPI72, DPI144, DPI300, DPI600, DPI1200, DPI2400 }
    public enum ColorDepthType { BlackLine, GrayScale, Color }
    public enum ACADVersion { R2007, R2010, R2013, R2018 }
    public enum ExportUnit { Default, Inch, Foot, Millimeter, Centimeter, Meter }
    public enum ExportColorMode { IndexColors, TrueColor, TrueColorPerView }
    public enum SolidGeometry { Polymesh, ACIS }

    public partial class ProjectInfo : Element { }

    public partial class ViewSheet
    {
        public string SheetNumber { get; set; } = "";
        public bool IsPlaceholder { get; set; }
    }

    public class ViewSet : IEnumerable
    {
        readonly List<View> _views = new List<View>();
        public bool Insert(View view) { _views.Add(view); return true; }
        public IEnumerator GetEnumerator() => _views.GetEnumerator();
    }

    public partial class ViewSheetSet : Element
    {
        public ViewSet Views { get; set; } = new ViewSet();
    }

    public class BaseExportOptions
    {
        public static IList<string> GetPredefinedSetupNames(Document document) => document.DwgSetups.Keys.ToList();
    }

    public class PDFExportOptions : IDisposable
    {
        public ExportPaperFormat PaperFormat { get; set; }
        public PageOrientationType PaperOrientation { get; set; }
        public PaperPlacementType PaperPlacement { get; set; }
        public ZoomType ZoomType { get; set; }
        public int ZoomPercentage { get; set; } = 100;
        public bool AlwaysUseRaster { get; set; }
        public RasterQualityType RasterQuality { get; set; }
        public PDFExportQualityType ExportQuality { get; set; }
        public ColorDepthType ColorDepth { get; set; }
        public bool HideReferencePlane { get; set; }
        public bool HideUnreferencedViewTags { get; set; }
        public bool HideScopeBoxes { get; set; }
        public bool HideCropBoundaries { get; set; }
        public bool ReplaceHalftoneWithThinLines { get; set; }
        public bool ViewLinksInBlue { get; set; }
        public bool MaskCoincidentLines { get; set; }
        public bool StopOnError { get; set; }
        public bool Combine { get; set; }
        public string FileName { get; set; } = "";
        public void Dispose() { }
    }

    public class DWGExportOptions : BaseExportOptions
    {
        public ACADVersion FileVersion { get; set; }
        public ExportUnit TargetUnit { get; set; }
        public bool SharedCoords { get; set; }
        public bool MergedViews { get; set; }
        public ExportColorMode Colors { get; set; }
        public SolidGeometry ExportOfSolids { get; set; }
        public string LayerMapping { get; set; } = "";
        public bool HideScopeBox { get; set; }
        public bool HideReferencePlane { get; set; }
        public bool HideUnreferenceViewTags { get; set; }

        public static DWGExportOptions GetPredefinedOptions(Document document, string name)
            => document.DwgSetups.TryGetValue(name, out var options) ? options : null;
    }

    public partial class Document
    {
        public ProjectInfo ProjectInformation { get; set; }
        internal Dictionary<string, DWGExportOptions> DwgSetups { get; } = new Dictionary<string, DWGExportOptions>();

        /// <summary>
        /// Only FileName is read from the PDF options and one file is always written, unlike Revit,
        /// which applies the paper and quality settings and writes a file per view when Combine is
        /// off.
        /// </summary>
        public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
            => WriteExport(folder, options.FileName + ".pdf", viewIds);

        /// <summary>
        /// The DWG options are ignored here, unlike Revit, which applies them to the file it
        /// writes.
        /// </summary>
        public bool Export(string folder, string name, ICollection<ElementId> viewIds, DWGExportOptions options)
            => WriteExport(folder, name + ".dwg", viewIds);

        bool WriteExport(string folder, string file, ICollection<ElementId> viewIds)
        {
            if (viewIds.Count == 0 || viewIds.Any(id => GetElement(id) is not View))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The views to export aren't all views of this document.");
            File.WriteAllLines(Path.Combine(folder, file), viewIds.Select(id => id.ToString()));
            return true;
        }
    }
}
