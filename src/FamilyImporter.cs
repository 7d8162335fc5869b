/*
 * Builds glTF objects into a Family document. Run picks the target category and decides whether
 * subcategories can be used, then hands each object's connected triangle runs to AddShell.
 * AddShell feeds the triangles to a TessellatedShapeBuilder. A single closed solid becomes a
 * FreeFormElement through AddSolid; anything else is stored as a DirectShape on a category that
 * accepts it. Materials and subcategories are looked up or created once and cached for the whole
 * run. The counters tell the caller how many shapes became solids, surfaces or failures, and Run
 * needs an open transaction on the family document.
 */
using Autodesk.Revit.DB;
using BIMEstimator.Core;
using DB = Autodesk.Revit.DB;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace JalvoBex.Revit
{
    /// <summary>
    /// Builds an open Family document's shapes out of a glTF model.
    /// </summary>
    /// <remarks>
    /// Every object goes into a subcategory named after it. Closed shapes become
    /// <see cref="FreeFormElement"/>s. Shapes that aren't closed solids become plain
    /// <see cref="DB.DirectShape"/>s.
    /// <para>
    /// If the family's category refuses subcategories, or there are more than
    /// <see cref="MaxSubcategories"/> object names, every shape goes on the family's
    /// category itself.</para>
    /// </remarks>
    internal sealed class FamilyImporter
    {
        /// <summary>
        /// glTF coordinates are in metres, while Revit's internal length unit is the foot.
        /// </summary>
        private const double FeetPerMetre = 3.280839895013123;
        private const int MaxSubcategories = 40;

        private readonly DB.Document _family;
        private readonly GlbModel _model;
        /// <summary>
        /// This cache is keyed by the source material, so each glTF material is looked up or
        /// created once. A failed creation is cached as InvalidElementId and is not tried again.
        /// </summary>
        private readonly Dictionary<GlbMaterial, ElementId> _materials = new();
        /// <summary>
        /// The comparer ignores case, to match the Distinct count in Run, so "Door" and "door"
        /// share one subcategory. A null value records a name Revit refused.
        /// </summary>
        private readonly Dictionary<string, DB.Category> _subcategories = new(
            StringComparer.OrdinalIgnoreCase);
        private DB.Category _category;
        private ElementId _meshCategory;
        private bool _meshesAllowed;

        /// <summary>Shapes built as closed solids.</summary>
        public int Solids { get; private set; }

        /// <summary>Shapes built as surface meshes, which can't be cut or joined.</summary>
        public int Surfaces { get; private set; }

        /// <summary>Shapes that couldn't be built either way.</summary>
        public int Failed { get; private set; }

        /// <summary>True when shapes were sorted into the category's subcategories.</summary>
        public bool UsedSubcategories { get; private set; }

        public FamilyImporter(DB.Document family, GlbModel model)
        {
            _family = family;
            _model = model;
        }

        /// <summary>
        /// Draws every object. The caller holds the transaction on the Family document.
        /// </summary>
        public void Run()
        {
            _category = _family.OwnerFamily.FamilyCategory;
            _meshesAllowed = DB.DirectShape.IsSupportedDocument(_family);
            // The category is checked once per run, and every mesh in this family uses that same
            // category.
            _meshCategory = DB.DirectShape.IsValidCategoryId(_category.Id, _family)
                ? _category.Id
                // Meshes the family's category won't take go on Generic Models.
                : new ElementId(DB.BuiltInCategory.OST_GenericModel);

            // Names are counted after cleaning and ignoring case, the same keys Subcategory uses.
            // With 41 distinct names, no object gets a subcategory and every shape goes on the
            // family category.
            var distinct = _model.Objects.Select(o => CleanName(o.Name))
                .Distinct(StringComparer.OrdinalIgnoreCase).Count();
            UsedSubcategories = distinct <= MaxSubcategories && _category.CanAddSubcategory;

            foreach (var item in _model.Objects)
            {
                // subcategory can still be null when Revit refuses that subcategory name; AddShell then
                // leaves the builder's graphics style unset.
                var subcategory = UsedSubcategories
                    ? Subcategory(CleanName(item.Name))
                    : null;
                foreach (var shell in item.Shells())
                {
                    // A Revit error on one shell is counted and the loop moves on, so one bad
                    // shell doesn't stop the rest of the object or the model.
                    try
                    {
                        AddShell(item, shell, subcategory);
                    }
                    catch (ApplicationException)
                    {
                        Failed++;
                    }
                }
            }
        }

        /// <summary>
        /// Builds one run of connected triangles, as a solid when it's closed and as a
        /// mesh otherwise.
        /// </summary>
        private void AddShell(GlbObject item, List<int> shell, DB.Category subcategory)
        {
            // The builder is asked for a solid, but it may fall back to a mesh when the triangles
            // don't close.
            var builder = new DB.TessellatedShapeBuilder
            {
                Target = DB.TessellatedShapeBuilderTarget.Solid,
                Fallback = DB.TessellatedShapeBuilderFallback.Mesh
            };
            // The subcategory's projection graphics style is set on the builder. With no
            // subcategory, or no such style, the builder keeps its default style.
            var style = subcategory?.GetGraphicsStyle(DB.GraphicsStyleType.Projection);
            if (style is not null)
            {
                builder.GraphicsStyleId = style.Id;
            }

            // This collects the distinct material ids of the kept faces. AddSolid uses it to
            // decide whether the part has a single material.
            var used = new HashSet<ElementId>();
            var triangles = 0;
            builder.OpenConnectedFaceSet(true);
            // Each shell entry is a triangle index. Its material is Materials[index], and its
            // corners are Corners[index*3] to Corners[index*3+2], each a point index into Points.
            foreach (var index in shell)
            {
                var material = MaterialId(item.Materials[index]);
                var corners = new List<XYZ>(3);
                for (var corner = 0; corner < 3; corner++)
                {
                    corners.Add(Point(item, item.Corners[index * 3 + corner]));
                }

                var face = new DB.TessellatedFace(corners, material);
                // Faces the builder would reject for too few loops or vertices are skipped and
                // don't count toward triangles.
                if (!builder.DoesFaceHaveEnoughLoopsAndVertices(face))
                {
                    continue;
                }
                builder.AddFace(face);
                used.Add(material);
                triangles++;
            }
            builder.CloseConnectedFaceSet();

            // A shell whose faces were all skipped draws nothing and isn't counted as failed.
            if (triangles == 0)
            {
                return;
            }

            builder.Build();
            var result = builder.GetBuildResult();
            if (result.Outcome == DB.TessellatedShapeBuilderOutcome.Nothing)
            {
                Failed++;
                return;
            }

            var shapes = result.GetGeometricalObjects();
            // Only a single solid goes through AddSolid. Several solids, a mesh outcome, or a
            // solid Revit won't take as a FreeFormElement all fall through to the DirectShape
            // path.
            if (result.Outcome == DB.TessellatedShapeBuilderOutcome.Solid && shapes.Count == 1
                && shapes[0] is DB.Solid solid && AddSolid(solid, subcategory, used))
            {
                Solids++;
                return;
            }
            // A document that doesn't support DirectShape can't hold the shapes, so the shell is
            // counted as failed.
            if (!_meshesAllowed)
            {
                Failed++;
                return;
            }

            // The shape is placed on _meshCategory; the subcategory object isn't assigned to it
            // here.
            var element = DB.DirectShape.CreateElement(_family, _meshCategory);
            element.SetShape(shapes);
            Surfaces++;
        }

        /// <summary>
        /// Adds one closed solid as a <see cref="FreeFormElement"/>.
        /// </summary>
        /// <returns><see langword="false"/> when Revit won't accept the solid; the caller
        /// then uses a mesh instead.</returns>
        private bool AddSolid(DB.Solid solid, DB.Category subcategory, HashSet<ElementId> used)
        {
            FreeFormElement element;
            try
            {
                // FreeFormElement.Create throws when Revit won't accept the solid. Returning false
                // lets AddShell keep the shape as a DirectShape instead.
                element = FreeFormElement.Create(_family, solid);
            }
            catch (ApplicationException)
            {
                return false;
            }
            if (subcategory is not null)
            {
                element.Subcategory = subcategory;
            }
            // A part built of one material carries it.
            if (used.Count == 1 && used.First() != ElementId.InvalidElementId)
            {
                // The material is set only when every kept face shared one real material. Two
                // materials, or only InvalidElementId, leave the parameter untouched.
                element.get_Parameter(DB.BuiltInParameter.MATERIAL_ID_PARAM)?.Set(used.First());
            }
            return true;
        }

        /// <summary>
        /// This turns glTF's Y-up axes into Revit's Z-up axes and metres into feet. Each point
        /// takes three consecutive values, so (1, 2, 3) becomes X 3.281, Y -9.843, Z 6.562 ft.
        /// </summary>
        private static DB.XYZ Point(GlbObject item, int point) =>
            new DB.XYZ(
                item.Points[point * 3] * FeetPerMetre,
                -item.Points[point * 3 + 2] * FeetPerMetre,
                item.Points[point * 3 + 1] * FeetPerMetre);

        /// <summary>Gets or creates the object's subcategory on the family category.</summary>
        private DB.Category Subcategory(string name)
        {
            // A cached name, including a refused one stored as null, returns without touching the
            // document again.
            if (_subcategories.TryGetValue(name, out var found))
            {
                return found;
            }
            // An existing subcategory with the same name, in any case, is reused rather than
            // created again.
            foreach (DB.Category existing in _category.SubCategories)
            {
                if (string.Equals(existing.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    found = existing;
                }
            }
            try
            {
                found ??= _family.Settings.Categories.NewSubcategory(_category, name);
            }
            catch (ApplicationException)
            {
                // Revit refused the name. The object then goes on the family category.
                found = null;
            }
            // The null is cached too, so a refused name isn't tried again for the next object with
            // that name.
            _subcategories[name] = found;
            return found;
        }

        private ElementId MaterialId(GlbMaterial source)
        {
            // A triangle with no material gets InvalidElementId, which AddSolid ignores when it
            // sets the part's material.
            if (source is null)
            {
                return ElementId.InvalidElementId;
            }
            if (_materials.TryGetValue(source, out var existing))
            {
                return existing;
            }

            var name = CleanName(source.Name);
            // A material already in the family with the cleaned name, in any case, is reused, and
            // its colour and transparency are left unchanged.
            var material = new DB.FilteredElementCollector(_family)
                .OfClass(typeof(DB.Material))
                .Cast<DB.Material>()
                .FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
            if (material is null)
            {
                try
                {
                    material = (DB.Material)_family.GetElement(DB.Material.Create(_family, name));
                    material.Color = new DB.Color(
                        Channel(source.Red), Channel(source.Green), Channel(source.Blue));
                    // Transparency is (1 − Alpha) × 100, rounded. For example, alpha 0.25 gives
                    // round(75) = 75, and alpha 1 gives 0.
                    material.Transparency = (int)Math.Round((1 - source.Alpha) * 100);
                }
                catch (ApplicationException)
                {
                    // Leaving the face on the default material is better than stopping the
                    // whole part.
                    material = null;
                }
            }
            _materials[source] = material?.Id ?? ElementId.InvalidElementId;
            return _materials[source];
        }

        /// <summary>
        /// The value is clamped to 0–1 and then scaled to a byte. For example, 0.5 gives
        /// round(127.5) = 128, because Math.Round rounds halves to even, and 1.2 is clamped to 255.
        /// </summary>
        private static byte Channel(double value) =>
            (byte)Math.Round(Math.Max(0, Math.Min(1, value)) * 255);

        /// <summary>
        /// Replaces <c>\ : { } [ ] | ; &lt; &gt; ? ` ~</c> and control characters with
        /// spaces, and names an empty result "Part".
        /// </summary>
        internal static string CleanName(string name)
        {
            var cleaned = new StringBuilder();
            foreach (var ch in name ?? "")
            {
                // For example, "[Top]" becomes "Top" once the brackets turn into spaces and Trim
                // runs. A null name is read as empty.
                cleaned.Append("\\:{}[]|;<>?`~".IndexOf(ch) >= 0 || char.IsControl(ch) ? ' ' : ch);
            }
            var result = cleaned.ToString().Trim();
            return result.Length > 0 ? result : "Part";
        }
    }
}
