/*
 * Revit looks for an add-in's libraries in its own folders, not beside the add-in. Register answers
 * each library Revit can't find with the copy shipped beside this assembly, when there is one.
 */
using System.Reflection;

namespace JalvoBex.Revit;

internal static class EmbeddedLibraries
{
    private static bool _registered;

    public static void Register()
    {
        if (_registered) return;
        _registered = true;
        string folder = Path.GetDirectoryName(typeof(EmbeddedLibraries).Assembly.Location)!;
        AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
        {
            string file = Path.Combine(folder, new AssemblyName(args.Name).Name + ".dll");
            return File.Exists(file) ? Assembly.LoadFrom(file) : null;
        };
    }
}
