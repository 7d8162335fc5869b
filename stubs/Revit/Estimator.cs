// The members of the Revit API stand-in that the estimator alone calls.
namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public string SubVersionNumber { get; set; } = "2025.0";
        public string VersionBuild { get; set; } = "25.0.0.0";
    }
}
