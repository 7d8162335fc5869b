/*
 * Builds a Revit family inside an open family document from a draft description. Run first finds
 * the template's plan and elevation views, then runs each stage in Step, which gives the stage its
 * own transaction and rolls it back whole on refusal: category and parameters, the sample wall for
 * hosted families, reference planes, dimensions, then one part at a time. Built parts are kept in
 * _built as pairs of draft part and Revit form, which Step trims on rollback and
 * ForgetDeletedParts trims when a form is no longer valid. Only after every part exists are faces
 * locked to planes, voids cut and formulas set. CheckFlex then nudges labelled lengths and angles
 * inside rolled-back transaction groups. Draft distances are millimetres and become feet for
 * Revit, with y measured from the middle of the sample wall.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.ApplicationServices;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;

namespace JalvoBex.Revit
{
    /// <summary>
    /// Builds a Revit family from an FbDraft, inside a family document.
    /// </summary>
    internal sealed class GardanorBuilder
    {
        /// <summary>
        /// One millimetre in feet, that is 1/304.8: 1000 mm times this gives about 3.2808 ft. Every
        /// draft length passes through it on the way into Revit, and is divided by it on the way
        /// back.
        /// </summary>
        private const double FeetPerMm = 0.0032808398950131233;
        /// <summary>
        /// Used only in the message for a part whose form BuildPart can't make.
        /// </summary>
        private const string Title = "GardanorBuilder";

        /// <summary>What Build says it made, for the dialog to show.</summary>
        public readonly List<string> Built = new List<string>();
        /// <summary>
        /// Messages for stages that were rolled back or refused, and for things that went through
        /// only partly, such as a category the template won't take or a void that touches no solid.
        /// </summary>
        public readonly List<string> Problems = new List<string>();
        /// <summary>
        /// One line per flexed parameter: "Name: flexes." or the notes on the values that failed.
        /// </summary>
        public readonly List<string> FlexResults = new List<string>();

        /// <summary>Constraints that locked.</summary>
        public int Locks;
        /// <summary>Constraints Revit refused (a doubled instruction, a face that isn't there).</summary>
        public int LockFailures;
        /// <summary>
        /// Dimensions counts dimension steps that committed. Cuts counts void-to-solid cuts that
        /// were found, added or combined, once for each solid a void cuts.
        /// </summary>
        public int Dimensions;
        public int Cuts;
        /// <summary>
        /// Reads the live list, so it drops when Step rolls back a part or ForgetDeletedParts
        /// removes one.
        /// </summary>
        public int PartsBuilt => _built.Count;

        private readonly Autodesk.Revit.DB.Document _doc;
        private readonly Application _app;
        private readonly FbDraft _draft;
        /// <summary>
        /// Keyed by the draft's parameter name and filled by AddParameters. Dimension labels,
        /// material links, formulas and the flex check all look parameters up here.
        /// </summary>
        private readonly Dictionary<string, FamilyParameter> _parameters = new Dictionary<string, FamilyParameter>();
        /// <summary>
        /// Plane name to the Reference that constraints and dimensions attach to. The entry can be
        /// a template reference plane, the reference level, a wall side face or a plane drawn by
        /// the builder.
        /// </summary>
        private readonly Dictionary<string, Reference> _planes = new Dictionary<string, Reference>();
        /// <summary>
        /// Kept in build order, and added to only at the end, which is what lets Undone cut a
        /// rolled-back pass off the tail.
        /// </summary>
        private readonly List<(FbPart Part, GenericForm Form)> _built = new List<(FbPart, GenericForm)>();
        /// <summary>
        /// Found at the start of Run. _side may stay null, and ViewFor throws only when an angled
        /// plane actually needs it.
        /// </summary>
        private Autodesk.Revit.DB.View _plan, _front, _side;
        private Wall _wall;
        /// <summary>
        /// Y in feet halfway between the sample wall's faces. It stays 0 for unhosted families, so
        /// Feet and Point3 then measure from the model origin.
        /// </summary>
        private double _wallMiddle;

        /// <summary>How long, in millimetres, the short side is that cuts a corner between two locked angled sides.</summary>
        private const double CornerCut = 3.0;

        /// <summary>Names of the sketch planes the template already had.</summary>
        private readonly HashSet<string> _inTemplate = new HashSet<string>();

        /// <summary>
        /// Only stores its inputs. No Revit work happens until Run.
        /// </summary>
        public GardanorBuilder(Autodesk.Revit.DB.Document familyDocument, FbDraft draft)
        {
            _doc = familyDocument;
            // Needed later only for NewCurveLoopsProfile when a sweep or swept blend is built.
            _app = familyDocument.Application;
            _draft = draft;
        }

        public void Run()
        {
            // FindPlan and FindFront throw outside any Step, so a template lacking these views
            // ends Run before any transaction starts.
            _plan = FindPlan();
            _front = FindFront();
            _side = FindSide();

            // When the category or parameters fail, nothing else is attempted, because dimensions,
            // locks and materials all read _parameters.
            if (!Step("Set up the family", delegate { SetCategory(); AddParameters(); })) return;
            // The wall must be set up before any plane is placed, since Feet and CreatePlane read
            // _wallMiddle.
            if (_draft.IsHosted && !Step("Set up the sample wall", SetUpWall)) return;
            // Dimensions and locks look their planes up in _planes, so a failure here stops Run.
            if (!Step("Add the reference planes", AddPlanes)) return;
            // Runs a Step of its own for each dimension, so one refused dimension doesn't undo the
            // others.
            AddDimensions();

            // Each part gets its own transaction: a refused part is reported and left out, and the
            // loop carries on.
            foreach (FbPart part in _draft.AllParts)
                Step("Build " + part.Name, delegate { BuildPart(part); });

            // Forget the parts Revit deleted, so locking and cutting leave them alone.
            ForgetDeletedParts();

            // Lock after every part exists, so an instruction can say
            // "the right face of the back" of a part drawn later.
            foreach (var b in _built.ToList())
                foreach (FbConstraint c in b.Part.AllConstraints)
                    Lock(b.Part, b.Form, c);

            // All cuts share one transaction, so a refusal that arrives at commit undoes every cut
            // of the pass. A combine that throws is reported inside the pass and doesn't stop the
            // rest.
            Step("Cut voids", CutVoids);
            // Formulas are set once parameters, dimensions and locks exist. A formula Revit
            // rejects is reported for its parameter alone.
            Step("Add formulas", AddFormulas);
            // Runs again so CheckFlex measures only forms that are still valid after cutting and
            // formulas.
            ForgetDeletedParts();
            CheckFlex();
        }

        /// <summary>
        /// Removes every entry whose form is no longer a valid object, together with its summary
        /// lines. Those lines are matched by the "Name: " prefix that BuildPart writes.
        /// </summary>
        private void ForgetDeletedParts()
        {
            // The query is copied with ToList because _built is changed inside the loop.
            foreach ((FbPart Part, GenericForm Form) b in _built.Where(b => !b.Form.IsValidObject).ToList())
            {
                _built.RemoveAll(x => ReferenceEquals(x.Part, b.Part));
                Built.RemoveAll(line => line.StartsWith(b.Part.Name + ": ", StringComparison.Ordinal));
            }
        }

        /// <summary>
        /// Runs Revit work in a transaction of its own, rolled back whole if
        /// Revit refuses any of it, so one refusal doesn't stop the rest.
        /// </summary>
        private bool Step(string name, Action action)
        {
            // Collects Revit's error messages during commit, and deletes its warnings, so the
            // reason for a refusal can be reported.
            FailureCollector problems = new FailureCollector();
            // Counts taken before the work, so Undone knows how much of the lists this pass added.
            int builtBefore = _built.Count;
            int builtNamesBefore = Built.Count;

            using (var t = new Autodesk.Revit.DB.Transaction(_doc, "GardanorBuilder: " + name))
            {
                FailureHandlingOptions options = t.GetFailureHandlingOptions();
                options.SetFailuresPreprocessor(problems);
                // Clears Revit's failure messages after a rollback.
                options.SetClearAfterRollback(true);
                t.SetFailureHandlingOptions(options);
                t.Start();

                // Only these three exception types are caught. Any other one passes out of Step
                // and out of Run.
                try { action(); }
                catch (Exception e) when (e is ApplicationException || e is ArgumentException || e is System.InvalidOperationException)
                {
                    // Rolled back first, then the lists are trimmed to match what is actually in
                    // the document.
                    t.RollBack();
                    Undone(builtBefore, builtNamesBefore);
                    Problems.Add(name + ": " + e.Message);
                    return false;
                }

                // Commit returns something other than Committed when the collector asked for a
                // rollback. Trim tidies the message when no error text was gathered: the stage
                // "Cut voids" then gives just "Cut voids: Revit refused it."
                if (t.Commit() != TransactionStatus.Committed)
                {
                    Undone(builtBefore, builtNamesBefore);
                    Problems.Add((name + ": Revit refused it. " + string.Join(" ", problems.Errors.Distinct())).Trim());
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// When a transaction rolls back, the things this pass recorded as
        /// made are still in its list, so they are taken out again.
        /// </summary>
        private void Undone(int builtBefore, int namesBefore)
        {
            // For example, with 3 entries before the pass and 4 after, RemoveRange(3, 1) drops
            // only the part this pass added.
            if (_built.Count > builtBefore)
                _built.RemoveRange(builtBefore, _built.Count - builtBefore);
            if (Built.Count > namesBefore)
                Built.RemoveRange(namesBefore, Built.Count - namesBefore);
        }

        #region Template

        private Autodesk.Revit.DB.View FindPlan()
        {
            // Only real floor plans are considered; view templates are left out.
            var all = new FilteredElementCollector(_doc)
                .OfClass(typeof(ViewPlan)).Cast<ViewPlan>().Where(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan).ToList();
            // Tried in this order: the plan named "Ref. Level", then a plan whose level sits at
            // elevation zero (within 1E-6 ft), then any floor plan, and otherwise an exception.
            return all.FirstOrDefault(v => v.Name == "Ref. Level")
                ?? all.FirstOrDefault(v => v.GenLevel != null && Math.Abs(v.GenLevel.Elevation) < 1E-6)
                ?? all.FirstOrDefault()
                ?? throw new InvalidOperationException("The family template has no floor plan view, which the builder needs. Choose another template.");
        }

        private Autodesk.Revit.DB.View FindFront()
        {
            var all = new FilteredElementCollector(_doc)
                .OfClass(typeof(Autodesk.Revit.DB.View)).Cast<Autodesk.Revit.DB.View>().Where(v => !v.IsTemplate && v.ViewType == ViewType.Elevation).ToList();
            // Prefers the elevation whose ViewDirection is -Y. It falls back to any elevation with
            // a horizontal view direction.
            return all.FirstOrDefault(v => v.ViewDirection.IsAlmostEqualTo(-XYZ.BasisY))
                ?? all.FirstOrDefault(v => Math.Abs(v.ViewDirection.Z) < 1E-6)
                ?? throw new InvalidOperationException("The family template has no elevation view, which the builder needs. Choose another template.");
        }

        private Autodesk.Revit.DB.View FindSide()
        {
            // Any elevation whose view direction is ±X. This returns null when there is none, and
            // ViewFor then throws if a side view is needed.
            return new FilteredElementCollector(_doc)
                .OfClass(typeof(Autodesk.Revit.DB.View)).Cast<Autodesk.Revit.DB.View>()
                .FirstOrDefault(v => !v.IsTemplate && v.ViewType == ViewType.Elevation && Math.Abs(Math.Abs(v.ViewDirection.X) - 1) < 1E-6);
        }

        /// <summary>
        /// Any axis name other than "x" or "y" gives Z.
        /// </summary>
        private static XYZ AxisVector(string axis)
            => axis == "x" ? XYZ.BasisX : axis == "y" ? XYZ.BasisY : XYZ.BasisZ;

        /// <summary>
        /// A distance in millimetres along a direction in the model, in feet
        /// for Revit, measured from the middle of the wall along y.
        /// </summary>
        private double Feet(string axis, double mm) => mm * FeetPerMm + (axis == "y" ? _wallMiddle : 0);

        #endregion

        #region Family setup

        /// <summary>
        /// The plane the template already has where this one should go, if
        /// it has one: a constraint then gets locked onto it instead of a
        /// new plane stacking on top of it.
        /// </summary>
        private Reference FindTemplatePlane(FbPlane plane)
        {
            // A horizontal plane at offset zero is matched to the reference level rather than to a
            // reference plane.
            if (plane.Normal == "z" && Math.Abs(plane.Offset) < 1E-6)
            {
                var levels = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>().ToList();
                Level floor = levels.FirstOrDefault(l => l.Name == "Ref. Level")
                    ?? levels.FirstOrDefault(l => Math.Abs(l.Elevation) < 1E-6)
                    ?? levels.FirstOrDefault();
                // When the document has no level at all, the search goes on among the reference
                // planes.
                if (floor != null) return floor.GetPlaneReference();
            }

            // A template plane matches when its normal is parallel to the axis (either sign) and
            // its bubble end lies within half a millimetre of the offset. For y, the offset
            // already includes the wall middle.
            XYZ normal = AxisVector(plane.Normal);
            double at = Feet(plane.Normal, plane.Offset);
            const double close = 0.5 * FeetPerMm;   // half a millimetre
            var references = new FilteredElementCollector(_doc)
                .OfClass(typeof(ReferencePlane)).Cast<ReferencePlane>().ToList();
            bool Among(ReferencePlane p) => Math.Abs(Math.Abs(p.Normal.DotProduct(normal)) - 1) < 1E-6
                && Math.Abs(p.BubbleEnd.DotProduct(normal) - at) < close;
            // A plane with the same name is preferred; otherwise the first plane in place is
            // taken.
            ReferencePlane found = references.FirstOrDefault(p => p.Name == plane.Name && Among(p)) ?? references.FirstOrDefault(Among);
            if (found == null) return null;
            // An unnamed template plane takes the draft's name. If Revit refuses the new name, the
            // plane is still used.
            if (string.IsNullOrEmpty(found.Name))
                try { found.Name = plane.Name; } catch (ApplicationException) { /* can't rename it */ }
            return found.GetReference();
        }

        /// <summary>
        /// The category is what controls how a family is listed, hosted,
        /// and filtered in a project, so the family is given the one the
        /// drawing asks for where the template allows it.
        /// </summary>
        private void SetCategory()
        {
            // CategoryOf turns any name it doesn't know into Generic Model.
            BuiltInCategory built = CategoryOf(_draft.Category);
            Category category = Category.GetCategory(_doc, built);
            Family family = _doc.OwnerFamily;
            // With no such category in the document, the template's category stays as it was.
            if (category == null) return;

            // The category is set only when it differs, so a template already in the right
            // category is left untouched.
            if (family.FamilyCategory?.Id != category.Id)
            {
                // A template that can't change category is reported, and the step still commits.
                try { family.FamilyCategory = category; }
                catch (Autodesk.Revit.Exceptions.ArgumentException)
                {
                    Problems.Add("This template can't be changed to " + _draft.Category + "; the family keeps the template's category.");
                }
            }
        }

        /// <summary>
        /// Names must match exactly, case included. OST_SpecialityEquipment is the API's own
        /// spelling for Specialty Equipment.
        /// </summary>
        internal static BuiltInCategory CategoryOf(string name)
        {
            switch (name)
            {
                case "Furniture": return BuiltInCategory.OST_Furniture;
                case "Casework": return BuiltInCategory.OST_Casework;
                case "Furniture Systems": return BuiltInCategory.OST_FurnitureSystems;
                case "Specialty Equipment": return BuiltInCategory.OST_SpecialityEquipment;
                case "Plumbing Fixtures": return BuiltInCategory.OST_PlumbingFixtures;
                case "Lighting Fixtures": return BuiltInCategory.OST_LightingFixtures;
                case "Doors": return BuiltInCategory.OST_Doors;
                case "Windows": return BuiltInCategory.OST_Windows;
                default: return BuiltInCategory.OST_GenericModel;
            }
        }

        /// <summary>The family templates for a category, metric copies first.</summary>
        internal static string[] TemplateNames(string category)
        {
            // Unknown categories get the generic model templates, matching CategoryOf's Generic
            // Model fallback.
            switch (category)
            {
                case "Furniture": return new[] { "Metric Furniture.rft", "Furniture.rft" };
                case "Casework": return new[] { "Metric Casework.rft", "Casework.rft" };
                case "Furniture Systems": return new[] { "Metric Furniture System.rft", "Furniture System.rft" };
                case "Specialty Equipment": return new[] { "Metric Specialty Equipment.rft", "Specialty Equipment.rft" };
                case "Plumbing Fixtures": return new[] { "Metric Plumbing Fixture.rft", "Plumbing Fixture.rft" };
                case "Lighting Fixtures": return new[] { "Metric Lighting Fixture.rft", "Lighting Fixture.rft" };
                case "Doors": return new[] { "Metric Door.rft", "Door.rft" };
                case "Windows": return new[] { "Metric Window.rft", "Window.rft" };
                default: return new[] { "Metric Generic Model.rft", "Generic Model.rft" };
            }
        }

        #endregion

        #region Parameters

        private void AddParameters()
        {
            FamilyManager fm = _doc.FamilyManager;
            // Values can be set only on a current type. When the template has none, a type named
            // after the draft is made.
            if (fm.CurrentType == null) fm.NewType(_draft.Name);

            foreach (FbParameter spec in _draft.AllParameters)
            {
                // A parameter the template already has is reused as it is. Only a new one takes
                // the group, spec and instance flag worked out from the draft.
                FamilyParameter parameter = fm.get_Parameter(spec.Name)
                    ?? fm.AddParameter(spec.Name, GroupOf(spec.Kind), SpecOf(spec.Kind), spec.Instance);
                _parameters[spec.Name] = parameter;

                // Numbers are converted to Revit's internal units: 600 mm becomes about 1.9685 ft,
                // and 90° becomes about 1.5708 rad. Integer and yes/no values are rounded, so 0.6
                // is stored as 1. A value given for any other kind is not set.
                if (spec.Value.HasValue)
                {
                    double v = spec.Value.Value;
                    switch (spec.Kind)
                    {
                        case "length": fm.Set(parameter, v * FeetPerMm); break;
                        case "angle": fm.Set(parameter, v * Math.PI / 180); break;
                        case "number": fm.Set(parameter, v); break;
                        case "integer":
                        case "yesno": fm.Set(parameter, (int)Math.Round(v)); break;
                    }
                }

                // The material is looked up by name, or created when it isn't found.
                if (spec.Kind == "material" && !string.IsNullOrWhiteSpace(spec.Text))
                    fm.Set(parameter, MaterialId(spec.Text));
                if (spec.Kind == "text" && spec.Text != null)
                    fm.Set(parameter, spec.Text);
            }
        }

        /// <summary>Which group a parameter sits under in the family's Family Types box.</summary>
        private static ForgeTypeId GroupOf(string kind)
            => kind == "length" || kind == "angle" ? GroupTypeId.Geometry
             : kind == "material" ? GroupTypeId.Materials
             : GroupTypeId.Data;

        /// <summary>
        /// Any kind not listed, "number" included, becomes a plain number parameter.
        /// </summary>
        private static ForgeTypeId SpecOf(string kind)
        {
            switch (kind)
            {
                case "length": return SpecTypeId.Length;
                case "angle": return SpecTypeId.Angle;
                case "integer": return SpecTypeId.Int.Integer;
                case "yesno": return SpecTypeId.Boolean.YesNo;
                case "material": return SpecTypeId.Reference.Material;
                case "text": return SpecTypeId.String.Text;
                default: return SpecTypeId.Number;
            }
        }

        private ElementId MaterialId(string name)
        {
            // The name match ignores case. A new material is made only when none matches, which
            // needs the surrounding transaction to be open.
            Material existing = new FilteredElementCollector(_doc)
                .OfClass(typeof(Material)).Cast<Material>()
                .FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
            return existing?.Id ?? Material.Create(_doc, name);
        }

        private void AddFormulas()
        {
            // Only parameters with a non-blank formula are touched.
            foreach (FbParameter spec in _draft.AllParameters.Where(p => !string.IsNullOrWhiteSpace(p.Formula)))
            {
                try { _doc.FamilyManager.SetFormula(_parameters[spec.Name], spec.Formula); }
                catch (ApplicationException e) { Problems.Add("The formula for '" + spec.Name + "' was not accepted: " + e.Message); }
            }
        }

        #endregion

        #region The wall

        /// <summary>
        /// Makes the sample wall the thickness the drawing asked for, and
        /// remembers which side is which: a door leans against one, a
        /// window sits between the two.
        /// </summary>
        private void SetUpWall()
        {
            // Used only to word the error message.
            string what = _draft.IsWindow ? "window" : "door";
            // The first wall in the document is taken as the sample wall.
            _wall = new FilteredElementCollector(_doc).OfClass(typeof(Wall)).Cast<Wall>().FirstOrDefault()
                ?? throw new InvalidOperationException("The template has no sample wall, which a " + what + " needs. Choose Revit's own " + what + " template.");

            double want = _draft.WallThickness * FeetPerMm;
            // The thickness is changed only when it is more than 0.01 mm off what the draft asks
            // for.
            if (Math.Abs(_wall.Width - want) > 0.01 * FeetPerMm)
            {
                // A thickness that can't be set is reported, and the wall setup carries on with
                // the wall as it is.
                try { SetThickness(want); }
                catch (Exception e) when (e is ApplicationException || e is InvalidOperationException)
                {
                    Problems.Add("The sample wall stays " + FbValidator.Mm(_wall.Width / FeetPerMm)
                        + " mm thick instead of " + FbValidator.Mm(_draft.WallThickness) + " mm ("
                        + e.Message + "). Parts locked to the wall's faces may not line up.");
                }
            }

            // The wall's own geometry reflects the new layers only after
            // Revit has regenerated it, so say which face is which now.
            _doc.Regenerate();
            WallFaces(out PlanarFace outside, out PlanarFace inside);
            // The outside face is made to face +Y. When it faces -Y, the wall is flipped and both
            // faces are read again after a regeneration.
            if (outside.FaceNormal.Y < 0)
            {
                _wall.Flip();
                _doc.Regenerate();
                WallFaces(out outside, out inside);
            }
            // For example, faces at y 0.25 ft and -0.15 ft put the middle at 0.05 ft.
            _wallMiddle = (outside.Origin.Y + inside.Origin.Y) / 2;
        }

        /// <summary>
        /// The wall's two flat side faces, outside then inside, found from
        /// its geometry.
        /// </summary>
        private void WallFaces(out PlanarFace outside, out PlanarFace inside)
        {
            // Throws when a face is missing or the outside doesn't face ±Y, that is, when the wall
            // doesn't run along x.
            outside = SideFace(ShellLayerType.Exterior);
            inside = SideFace(ShellLayerType.Interior);
            if (outside == null || inside == null || Math.Abs(Math.Abs(outside.FaceNormal.Y) - 1) > 1E-6)
                throw new InvalidOperationException("The template's sample wall doesn't run left to right with two flat faces, so the builder can't tell its outside from its inside.");
        }

        /// <summary>
        /// The first side face of that shell layer, or null when there is none.
        /// </summary>
        private Reference WallFace(ShellLayerType side)
            => HostObjectUtils.GetSideFaces(_wall, side).FirstOrDefault();

        /// <summary>
        /// A face that isn't flat gives null, which WallFaces turns into an exception.
        /// </summary>
        private PlanarFace SideFace(ShellLayerType side)
        {
            Reference r = WallFace(side);
            if (r == null) return null;
            return _wall.GetGeometryObjectFromReference(r) as PlanarFace;
        }

        /// <summary>
        /// Sets the wall's thickness by changing its widest layer, keeping
        /// the others as they are.
        ///
        /// The change goes to a wall type of its own, found by name or
        /// copied from the one the wall had.
        /// </summary>
        private void SetThickness(double wanted)
        {
            // Throws when the type has no compound structure to change.
            WallType type = _wall.WallType;
            CompoundStructure layers = type.GetCompoundStructure() ?? throw new InvalidOperationException("its type has no layers to change");

            // Index of the widest layer. OrderByDescending keeps ties in order, so the lowest
            // index wins.
            int core = Enumerable.Range(0, layers.LayerCount)
                .OrderByDescending(i => layers.GetLayerWidth(i)).First();
            // For example, with layers of 12.5, 100 and 12.5 mm and 200 mm wanted, the others
            // total 25 mm and the widest becomes 175 mm. With 25 mm wanted, the core would be
            // under 1 mm, so this throws.
            double otherLayers = layers.GetWidth() - layers.GetLayerWidth(core);
            if (wanted - otherLayers < FeetPerMm)
                throw new InvalidOperationException("its other layers are already thicker than that");

            // The new width changes only this CompoundStructure object. It reaches the type
            // through SetCompoundStructure below.
            layers.SetLayerWidth(core, wanted - otherLayers);

            // The name carries the thickness, so a later run reuses the same type instead of
            // duplicating it again.
            string name = "GardanorBuilder " + FbValidator.Mm(_draft.WallThickness) + " mm";
            // A type already holding this name is reused, and its layers are overwritten with this
            // wall's adjusted ones.
            WallType copy = new FilteredElementCollector(_doc).OfClass(typeof(WallType)).Cast<WallType>().FirstOrDefault(t => t.Name == name)
                ?? (WallType)type.Duplicate(name);
            copy.SetCompoundStructure(layers);
            _wall.WallType = copy;
        }

        #endregion

        #region The sketch planes the drawing's own constraints name

        /// <summary>
        /// A plane the template already has at the right place is used, and
        /// the rest are drawn by the builder, at the drawing's lines.
        /// </summary>
        private void AddPlanes()
        {
            // The planes every family gets are looked up in the template first, and drawn only
            // when the template lacks them.
            foreach (FbPlane p in FbPlane.TemplatePlanes)
            {
                Reference template = FindTemplatePlane(p);
                // _inTemplate later lets AddDimensions skip opening dimensions whose planes all
                // came with the template.
                if (template != null) _inTemplate.Add(p.Name);
                _planes[p.Name] = template ?? CreatePlane(p);
            }

            // A hosted family's wall faces serve as planes too.
            if (_draft.IsHosted)
            {
                // Wall faces are stored as ordinary plane references, so constraints and
                // dimensions can name them.
                _planes["Wall Exterior"] = WallFace(ShellLayerType.Exterior);
                _planes["Wall Interior"] = WallFace(ShellLayerType.Interior);
                _inTemplate.Add("Wall Exterior");
                _inTemplate.Add("Wall Interior");
            }

            // Item1 of each opening tuple is a plane name.
            HashSet<string> isOpeningPlane = new HashSet<string>(_draft.OpeningPlanes().Select(o => o.Item1));
            foreach (FbPlane plane in _draft.AllPlanes)
            {
                // Angled planes are always drawn new. A later plane with a name already in _planes
                // replaces the earlier entry.
                if (plane.IsAngled) _planes[plane.Name] = CreateAngledPlane(plane);
                else
                {
                    // Only an opening's planes are looked for in the
                    // template; the others are drawn new.
                    Reference template = isOpeningPlane.Contains(plane.Name) ? FindTemplatePlane(plane) : null;
                    if (template != null) _inTemplate.Add(plane.Name);
                    _planes[plane.Name] = template ?? CreatePlane(plane);
                }
            }
        }

        private Reference CreatePlane(FbPlane p)
        {
            // Each plane is a 3000 mm line centred on the origin or the wall middle. For example,
            // normal "z" at offset 750 mm gives a horizontal line from about (-4.92, middle, 2.46)
            // to (4.92, middle, 2.46) ft, drawn in the front view with cut vector Y.
            double off = Feet(p.Normal, p.Offset);
            double half = 1500 * FeetPerMm;     // a metre and a half either way
            double middle = _wallMiddle;
            ReferencePlane made;
            switch (p.Normal)
            {
                // An x plane is a line along y at x = offset, seen in plan. A y plane is a line
                // along x at y = offset.
                case "x": made = _doc.FamilyCreate.NewReferencePlane(new XYZ(off, middle - half, 0), new XYZ(off, middle + half, 0), XYZ.BasisZ, _plan); break;
                case "y": made = _doc.FamilyCreate.NewReferencePlane(new XYZ(-half, off, 0), new XYZ(half, off, 0), XYZ.BasisZ, _plan); break;
                default: made = _doc.FamilyCreate.NewReferencePlane(new XYZ(-half, middle, off), new XYZ(half, middle, off), XYZ.BasisY, _front); break;
            }
            made.Name = p.Name;
            return made.GetReference();
        }

        /// <summary>The model view a drawing's view ("top", "front" or "side") is shown in.</summary>
        private Autodesk.Revit.DB.View ViewFor(string view)
        {
            // "top" maps to the plan and "front" to the front elevation. Any other name means the
            // side elevation, which must exist.
            switch (view)
            {
                case "top": return _plan;
                case "front": return _front;
                default: return _side ?? throw new InvalidOperationException("The template has no left or right elevation, which a plane angled in the side view needs.");
            }
        }

        /// <summary>The unit direction at an angle in a drawing's view, in the model.</summary>
        private static XYZ InView(string view, double degrees)
        {
            // Angles are measured from the view's horizontal axis toward its vertical one. For
            // example, 30° in "front" gives about (0.866, 0, 0.5).
            double a = Math.Cos(degrees * Math.PI / 180), b = Math.Sin(degrees * Math.PI / 180);
            switch (view)
            {
                // Front maps U,V to x,z; side maps them to y,z; anything else to x,y. This matches
                // Normal and Point3.
                case "front": return new XYZ(a, 0, b);
                case "side": return new XYZ(0, a, b);
                default: return new XYZ(a, b, 0);
            }
        }

        /// <summary>
        /// A plane at an angle, through the point it names, standing square
        /// to the view its own drawing is in.
        /// </summary>
        private Reference CreateAngledPlane(FbPlane p)
        {
            // The plane passes through its named point at depth zero, and its second point lies
            // 1000 mm along the angle. Using the view's normal as cut vector makes the plane stand
            // square to that view.
            XYZ through = Point3(p.View, FbPoint.Of(p.Through), 0);
            XYZ direction = InView(p.View, p.Angle.Value) * (1000 * FeetPerMm);
            var made = _doc.FamilyCreate.NewReferencePlane(through, through + direction, Normal(p.View), ViewFor(p.View));
            made.Name = p.Name;
            return made.GetReference();
        }

        #endregion

        #region Dimensions and faces

        /// <summary>
        /// Draws each of the drawing's dimensions between its planes,
        /// leaving out an opening's dimensions whose planes all come from
        /// the template.
        /// </summary>
        private void AddDimensions()
        {
            // The dimension lines start 300 mm past the furthest straight plane: offsets -400 and
            // 600 give 900 mm. With no straight planes, the distance is 300 mm.
            double reach = _draft.AllPlanes.Where(p => !p.IsAngled).Select(p => Math.Abs(p.Offset)).DefaultIfEmpty(0).Max() + 300;
            // An opening dimension is drawn only when at least one of its planes was drawn by the
            // builder. A draft dimension equal to an opening dimension is left out, so it isn't
            // drawn twice.
            List<FbDimension> opening = _draft.OpeningDimensions();
            IEnumerable<FbDimension> drawn = opening
                .Where(o => !o.Planes.All(_inTemplate.Contains))
                .Concat(_draft.AllDimensions.Where(d => !opening.Any(o => Same(o, d))));

            int index = 0;
            foreach (FbDimension dimension in drawn)
            {
                // The index goes up even when a dimension fails, so each dimension's distance
                // doesn't depend on the ones before it succeeding.
                int at = index++;
                // Any angled plane among those named makes it an angular dimension.
                bool angle = dimension.Planes.Any(n => _draft.Plane(n).IsAngled);
                if (Step("Add the " + dimension.Describe(),
                    delegate { if (angle) AddAngleDimension(dimension, at); else AddDimension(dimension, reach, at); }))
                    Dimensions++;
            }
        }

        /// <summary>Whether two dimensions ask for the same thing.</summary>
        internal static bool Same(FbDimension a, FbDimension b)
            => a.Label == b.Label && a.Equal == b.Equal && a.Planes.Count == b.Planes.Count && !a.Planes.Except(b.Planes).Any();

        /// <summary>
        /// Plane order is ignored: {A, B} and {B, A} are the same when the label and the equal flag
        /// match too.
        /// </summary>
        private void AddDimension(FbDimension d, double reach, int index)
        {
            // An up-down distance is dimensioned in the front view, the
            // others in the plan. Each dimension gets a line further out,
            // so they don't sit on top of one another.
            List<FbPlane> ordered = d.Planes.Select(_draft.Plane).OrderBy(p => p.Offset).ToList();
            // Planes are sorted by offset, so the references run in order along the dimension
            // line.
            ReferenceArray planes = new ReferenceArray();
            foreach (FbPlane n in ordered) planes.Append(_planes[n.Name]);

            // Each dimension sits 150 mm further out: with reach 900 and index 2, the line is 1200
            // mm out, about 3.937 ft.
            double line = (reach + 150 * index) * FeetPerMm;
            // The axis is read from the lowest plane. The line extends 100 mm past the first and
            // last planes.
            string along = ordered[0].Normal;
            double start = Feet(along, ordered.First().Offset - 100);
            double end = Feet(along, ordered.Last().Offset + 100);

            Autodesk.Revit.DB.View view = along == "z" ? _front : _plan;
            XYZ eye = view.Origin;
            // An x distance runs along x in front of the wall middle at the view's height. A y
            // distance runs along y at x = line. A z distance is vertical at x = line in the front
            // view's plane.
            Line dimensionLine = along == "x" ? Line.CreateBound(new XYZ(start, _wallMiddle - line, eye.Z), new XYZ(end, _wallMiddle - line, eye.Z))
                       : along == "y" ? Line.CreateBound(new XYZ(line, start, eye.Z), new XYZ(line, end, eye.Z))
                       : Line.CreateBound(new XYZ(line, eye.Y, start), new XYZ(line, eye.Y, end));

            Autodesk.Revit.DB.Dimension made = _doc.FamilyCreate.NewDimension(view, dimensionLine, planes);
            if (d.Equal) made.AreSegmentsEqual = true;
            if (d.Label != null) made.FamilyLabel = _parameters[d.Label];
        }

        /// <summary>An angle between two planes, in the view of the angled one, shown as an angular dimension.</summary>
        private void AddAngleDimension(FbDimension d, int index)
        {
            // Only the first two named planes are used. The view is that of the first angled one.
            FbPlane ap = _draft.Plane(d.Planes[0]), bp = _draft.Plane(d.Planes[1]);
            string view = ap.IsAngled ? ap.View : bp.View;
            ap.LineIn(view, out FbPoint throughA, out double angleA);
            bp.LineIn(view, out FbPoint throughB, out double angleB);
            // The arc is centred where the two planes' lines cross in that view.
            FbPoint point = FbGeometry.Crossing(throughA, angleA, throughB, angleB);
            // The span comes from the labelled parameter's value when it has one, otherwise from
            // FbPlane.Between on the two lines.
            double between = d.Label == null ? FbPlane.Between(angleA, angleB) : _draft.Parameter(d.Label)?.Value ?? FbPlane.Between(angleA, angleB);
            FbGeometry.AngleArc(angleA, angleB, between, out double from, out double through);

            // The arc runs around the crossing from one side through the
            // angle to the other, further out for each dimension.
            double reach = (250 + 80 * index) * FeetPerMm;
            // The view's own horizontal and vertical directions, so the arc's degree angles are
            // measured in that view's plane.
            XYZ ax = InView(view, 0), ay = InView(view, 90);
            var arc = Arc.Create(Point3(view, point, 0), reach, from * Math.PI / 180, (from + through) * Math.PI / 180, ax, ay);
            Autodesk.Revit.DB.Dimension made = _doc.FamilyCreate.NewAngularDimension(ViewFor(view), arc, _planes[ap.Name], _planes[bp.Name]);
            if (d.Label != null) made.FamilyLabel = _parameters[d.Label];
        }

        /// <summary>The direction a drawing's view looks along, in the model.</summary>
        private static XYZ Normal(string view)
            => view == "front" ? XYZ.BasisY
             : view == "side" ? XYZ.BasisX
             : XYZ.BasisZ;

        /// <summary>A point of a drawing's view, at a depth in millimetres, in model feet about the wall's middle.</summary>
        private XYZ Point3(string view, FbPoint p, double depth)
        {
            // The view's U, V and depth are placed on model axes, scaled to feet and shifted by
            // the wall middle. For example, front (100, 200) at depth 50 gives (100, 50, 200) mm,
            // then y plus the wall middle. Any other view name drops depth and the shift.
            XYZ middle = new XYZ(0, _wallMiddle, 0);
            switch (view)
            {
                case "front": return new XYZ(p.U, depth, p.V) * FeetPerMm + middle;
                case "side": return new XYZ(depth, p.U, p.V) * FeetPerMm + middle;
                case "top": return new XYZ(p.U, p.V, depth) * FeetPerMm + middle;
                default: return new XYZ(p.U, p.V, 0) * FeetPerMm;
            }
        }

        private Curve Curve3(string view, FbCurve c, double depth)
        {
            XYZ start = Point3(view, c.Start, depth);
            XYZ end = Point3(view, c.End, depth);
            // A straight curve becomes a bound line; an arc is rebuilt through its start, end and
            // middle point.
            if (!c.IsArc) return Line.CreateBound(start, end);
            return Arc.Create(start, end, Point3(view, c.Mid.Value, depth));
        }

        private CurveArray Array(string view, List<FbCurve> loop, double depth)
        {
            CurveArray curves = new CurveArray();
            foreach (FbCurve c in loop) curves.Append(Curve3(view, c, depth));
            return curves;
        }

        /// <summary>The loops of a part's sketch, as Revit curves at a depth.</summary>
        private CurveArrArray Loops(FbPart part, FbSketchRef reference, double depth)
        {
            var problems = new List<string>();
            // A null result means the sketch didn't validate. The collected reasons become the
            // exception, which Step reports.
            List<List<FbCurve>> loops = FbValidator.Profile(_draft, part, reference, "profile", new[] { "front", "side", "top", "profile" }, problems.Add, false)
                ?? throw new InvalidOperationException(string.Join(" ", problems));
            CurveArrArray all = new CurveArrArray();
            foreach (List<FbCurve> loop in loops)
                all.Append(Array(reference.View, CutLockedCorners(part, reference.View, loop), depth));
            return all;
        }

        /// <summary>
        /// Where two sides of a sketch meet that lie on two angled planes the
        /// part is locked to, the corner is cut back by a short side, so each
        /// of the two keeps a sketch line of its own to lock.
        /// </summary>
        private List<FbCurve> CutLockedCorners(FbPart part, string view, List<FbCurve> loop)
        {
            // Only planes the part is locked to with "angled", drawn in the same view, and having
            // both an angle and a point, count.
            List<FbPlane> angled = part.AllConstraints.Where(c => c.Lock == "angled").Select(c => _draft.Plane(c.To))
                .Where(p => p != null && p.View == view && p.Angle.HasValue && p.Through != null).ToList();
            double Length(FbPoint from, FbPoint to) => Math.Sqrt((to.U - from.U) * (to.U - from.U) + (to.V - from.V) * (to.V - from.V));
            // With fewer than two such planes, no corner can join two of them.
            if (angled.Count < 2) return loop;

            var curves = new List<FbCurve>(loop);
            for (int i = 0; i < curves.Count; i++)
            {
                // Wraps around, so the last side is paired with the first.
                int next = (i + 1) % curves.Count;
                FbCurve a = curves[i], b = curves[next];
                // Arcs are skipped, and so are sides that don't meet within 0.05 mm.
                if (a.IsArc || b.IsArc || Length(a.End, b.Start) > 0.05) continue;

                // The two sides must lie on two different locked planes.
                FbPlane onA = angled.FirstOrDefault(p => LiesOn(a, p));
                FbPlane onB = angled.FirstOrDefault(p => !ReferenceEquals(p, onA) && LiesOn(b, p));
                if (onA == null || onB == null) continue;

                double lengthA = Length(a.Start, a.End), lengthB = Length(b.Start, b.End);
                if (lengthA < 1E-6 || lengthB < 1E-6) continue;

                // back points from a's end back along a, and on points from b's start along b.
                // half is half the corner angle between them.
                double backU = (a.Start.U - a.End.U) / lengthA, backV = (a.Start.V - a.End.V) / lengthA;
                double onU = (b.End.U - b.Start.U) / lengthB, onV = (b.End.V - b.Start.V) / lengthB;
                double half = Math.Acos(Math.Max(-1, Math.Min(1, backU * onU + backV * onV))) / 2;
                // A corner angle near zero is left as it is.
                if (Math.Sin(half) < 0.001) continue;

                // The cut length along each side makes the new short side CornerCut long. At a 90°
                // corner, half is 45°, so cut is 3 / (2 × 0.7071) ≈ 2.12 mm, and the new side is 3
                // mm.
                double cut = CornerCut / (2 * Math.Sin(half));
                // A corner whose cut would take more than half of either side is left alone.
                if (cut > lengthA / 2 || cut > lengthB / 2) continue;

                FbPoint endA = new FbPoint(a.End.U + backU * cut, a.End.V + backV * cut);
                FbPoint startB = new FbPoint(b.Start.U + onU * cut, b.Start.V + onV * cut);
                curves[i] = new FbCurve { Start = a.Start, End = endA };
                curves[next] = new FbCurve { Start = startB, End = b.End };
                // The short side goes between the two trimmed sides, and i skips past it.
                curves.Insert(i + 1, new FbCurve { Start = endA, End = startB });
                i++;
            }
            return curves;
        }

        /// <summary>Whether a point of a drawing lies on an angled plane's line, to a twentieth of a millimetre.</summary>
        internal static bool OnPlane(FbPlane plane, FbPoint q)
        {
            // Perpendicular distance from q to the line through the plane's point at its angle.
            // For example, at 45° through (0,0), the point (10,10) gives 0, so it is on the line.
            FbPoint through = FbPoint.Of(plane.Through);
            double angle = plane.Angle.Value * Math.PI / 180;
            return Math.Abs(Math.Cos(angle) * (q.V - through.V) - Math.Sin(angle) * (q.U - through.U)) < FbValidator.OnPlaneTolerance;
        }

        /// <summary>Whether a straight side of a sketch lies on an angled plane's line.</summary>
        internal static bool LiesOn(FbCurve c, FbPlane plane)
            => !c.IsArc && OnPlane(plane, c.Start) && OnPlane(plane, c.End);

        /// <summary>
        /// A sketch plane square to the view, at the given depth from the view's origin, with the
        /// wall shift included.
        /// </summary>
        private SketchPlane PlaneAt(string view, double depth)
            => SketchPlane.Create(_doc, Plane.CreateByNormalAndOrigin(Normal(view), Point3(view, new FbPoint(0, 0), depth)));

        /// <summary>Gives a blend its depth, turned the other way if that doesn't reach from start to end.</summary>
        private void SetBlendDepth(Blend blend, string view, double start, double end)
        {
            // The offset is first tried one way and regenerated, so the form's box reflects it.
            // The sign is reversed when the form doesn't reach from start to end.
            double depth = (end - start) * FeetPerMm;
            blend.BottomOffset = 0;
            blend.TopOffset = depth;
            _doc.Regenerate();
            if (Spans(blend, view, start, end)) return;
            blend.TopOffset = -depth;
            _doc.Regenerate();
        }

        /// <summary>Whether a form reaches from start to end along its view's direction, to half a millimetre.</summary>
        private bool Spans(GenericForm form, string view, double start, double end)
        {
            // A form with no box counts as spanning, so the first direction is kept.
            BoundingBoxXYZ box = BoxOf(form);
            if (box == null) return true;
            XYZ normal = Normal(view);
            // The model position of depth zero along the view's normal, so the box can be read
            // back as draft millimetres. For example, start 0 and end 200 match a box from 0 to
            // 200 within 0.5 mm.
            double origin = Point3(view, new FbPoint(0, 0), 0).DotProduct(normal);
            double low = (box.Min.DotProduct(normal) - origin) / FeetPerMm;
            double high = (box.Max.DotProduct(normal) - origin) / FeetPerMm;
            return Math.Abs(low - Math.Min(start, end)) < 0.5 && Math.Abs(high - Math.Max(start, end)) < 0.5;
        }

        /// <summary>
        /// Builds one part in the form its drawing names, gives a solid its
        /// material, and records what was made.
        /// </summary>
        private void BuildPart(FbPart part)
        {
            var create = _doc.FamilyCreate;
            bool solid = part.IsSolid;
            GenericForm form;
            switch (part.Form)
            {
                case "extrusion":
                {
                    // The profile is sketched at the start depth and extruded by end minus start,
                    // in feet.
                    double start = part.Start.Value, end = part.End.Value;
                    form = create.NewExtrusion(solid, Loops(part, part.Profile, start), PlaneAt(part.Profile.View, start), (end - start) * FeetPerMm);
                    break;
                }
                case "blend":
                {
                    double start = part.Start.Value, end = part.End.Value;
                    // A blend uses the first loop of each profile. Its bottom sits on the start
                    // plane, and SetBlendDepth then sets the distance to the top.
                    CurveArray bottom = Loops(part, part.Profile, start)[0];
                    CurveArray top = Loops(part, part.EndProfile, end)[0];
                    Blend blend = create.NewBlend(solid, top, bottom, PlaneAt(part.Profile.View, start));
                    SetBlendDepth(blend, part.Profile.View, start, end);
                    form = blend;
                    break;
                }
                case "revolution":
                {
                    string view = part.Profile.View;
                    double depth = part.SketchDepth;
                    // The axis is drawn in the profile's view at the sketch depth. The angles are
                    // converted from degrees to radians.
                    Line axis = Line.CreateBound(Point3(view, FbPoint.Of(part.Axis.From), depth), Point3(view, FbPoint.Of(part.Axis.To), depth));
                    form = create.NewRevolution(solid, Loops(part, part.Profile, depth), PlaneAt(view, depth), axis,
                        part.AngleFrom * Math.PI / 180, part.AngleTo * Math.PI / 180);
                    break;
                }
                case "sweep":
                case "sweptblend":
                {
                    var problems = new List<string>();
                    // A null path means it didn't validate; the collected reasons become the
                    // exception.
                    List<FbCurve> path = FbValidator.PathCurves(_draft, part, problems.Add)
                        ?? throw new InvalidOperationException(string.Join(" ", problems));
                    string view = part.Path.View;
                    double depth = part.SketchDepth;
                    // Profiles are sketched at depth zero. A sweep follows the whole path, with
                    // its profile at the path's start. A swept blend uses only the first path
                    // curve.
                    SweepProfile profile = _app.Create.NewCurveLoopsProfile(Loops(part, part.Profile, 0));
                    if (part.Form == "sweep")
                        form = create.NewSweep(solid, Array(view, path, depth), PlaneAt(view, depth), profile, 0, ProfilePlaneLocation.Start);
                    else
                    {
                        SweepProfile endProfile = _app.Create.NewCurveLoopsProfile(Loops(part, part.EndProfile, 0));
                        form = create.NewSweptBlend(solid, Curve3(view, path[0], depth), PlaneAt(view, depth), profile, endProfile);
                    }
                    break;
                }
                default:
                    throw new InvalidOperationException("'" + part.Form + "' is not a form " + Title + " can build.");
            }

            if (form == null) throw new InvalidOperationException("Revit could not make this shape from the sketch.");

            // Materials apply only to solids. A missing or read-only material parameter is skipped
            // without a report.
            if (solid && (part.Material != null || part.MaterialParameter != null))
            {
                Parameter material = form.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM);
                if (material != null && !material.IsReadOnly)
                {
                    // A fixed material and a link to a family parameter can both be applied; the
                    // link then drives the value.
                    if (part.Material != null) material.Set(MaterialId(part.Material));
                    if (part.MaterialParameter != null)
                        _doc.FamilyManager.AssociateElementParameterToFamilyParameter(material, _parameters[part.MaterialParameter]);
                }
            }

            // The "Name: form" wording is what ForgetDeletedParts matches when it removes a part's
            // lines.
            _built.Add((part, form));
            Built.Add(part.Name + ": " + FormName(part.Form) + (solid ? "" : " (void)"));
        }

        /// <summary>
        /// Only "sweptblend" is reworded; other form names are shown as they are.
        /// </summary>
        private static string FormName(string form) => form == "sweptblend" ? "swept blend" : form;

        /// <summary>The outward direction of a named face.</summary>
        private static XYZ Direction(string face)
            => face == "left" ? -XYZ.BasisX
             : face == "right" ? XYZ.BasisX
             : face == "front" ? -XYZ.BasisY
             : face == "back" ? XYZ.BasisY
             : face == "bottom" ? -XYZ.BasisZ
             : XYZ.BasisZ;

        /// <summary>The solids of a built form that have any volume, from its hidden geometry too if the visible has none.</summary>
        private static List<Solid> Solids(GenericForm form)
        {
            // Visible geometry is tried first, then hidden geometry too. ComputeReferences is set
            // so faces carry references that can be locked. Solids with no volume are left out.
            foreach (bool invisible in new[] { false, true })
            {
                Options options = new Options { ComputeReferences = true, IncludeNonVisibleObjects = invisible };
                var found = form.get_Geometry(options)?.OfType<Solid>().Where(s => Math.Abs(s.Volume) > 1E-9).ToList();
                if (found != null && found.Count > 0) return found;
            }
            return new List<Solid>();
        }

        /// <summary>The built form's own box, in model feet (for telling which builds touch or cross).</summary>
        private static BoundingBoxXYZ BoxOf(GenericForm form)
        {
            // Revit's own box is used when it exists. Otherwise the box is built from the
            // tessellated edges of the solids.
            var box = form.get_BoundingBox(null);
            if (box != null) return box;

            XYZ min = null, max = null;
            void Take(XYZ p)
            {
                min = min == null ? p : new XYZ(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y), Math.Min(min.Z, p.Z));
                max = max == null ? p : new XYZ(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y), Math.Max(max.Z, p.Z));
            }

            foreach (Solid s in Solids(form))
                foreach (Edge e in s.Edges)
                    foreach (XYZ p in e.Tessellate()) Take(p);

            // An extrusion with no solid geometry is boxed from its sketch points moved to both
            // its start and end offsets along the sketch normal.
            if (min == null && form is Extrusion extrusion)
            {
                XYZ normal = extrusion.Sketch.SketchPlane.GetPlane().Normal;
                foreach (CurveArray loop in extrusion.Sketch.Profile)
                    foreach (Curve curve in loop)
                        foreach (XYZ p in curve.Tessellate())
                            foreach (double offset in new[] { extrusion.StartOffset, extrusion.EndOffset })
                                Take(p + normal * offset);
            }

            // Null when nothing could be measured. CutVoids then counts the form as touching
            // nothing.
            return min == null ? null : new BoundingBoxXYZ { Min = min, Max = max };
        }

        /// <summary>A flat reference on the built form's face facing a direction: the one furthest along it.</summary>
        private static Reference Face(GenericForm form, XYZ direction)
        {
            // Faces whose normal lies within about 0.8° of the direction are considered, and the
            // one furthest along it wins. For example, top faces at z 0.5 and 1.0 ft give the one
            // at 1.0.
            PlanarFace best = null;
            double level = double.MinValue;
            foreach (Solid solid in Solids(form))
                foreach (object o in solid.Faces)
                    if (o is PlanarFace face && face.Reference != null && face.FaceNormal.DotProduct(direction) >= 0.9999)
                    {
                        double position = face.Origin.DotProduct(direction);
                        if (position > level) { best = face; level = position; }
                    }
            return best?.Reference;
        }

        /// <summary>
        /// The flat reference on a built form's face that lies in a named
        /// angled plane, found by its direction and position.
        /// </summary>
        private Reference FaceOn(GenericForm form, FbPlane plane)
        {
            // The angled plane's normal is its in-view direction crossed with the view normal. A
            // face matches when it is parallel either way and lies within half a millimetre of the
            // plane's point. The first match is returned.
            XYZ through = Point3(plane.View, FbPoint.Of(plane.Through), 0);
            XYZ normal = InView(plane.View, plane.Angle.Value).CrossProduct(Normal(plane.View)).Normalize();
            const double close = 0.5 * FeetPerMm;   // half a millimetre

            foreach (Solid solid in Solids(form))
                foreach (object o in solid.Faces)
                    if (o is PlanarFace face && face.Reference != null
                        && Math.Abs(face.FaceNormal.DotProduct(normal)) > 0.9999 && Math.Abs((face.Origin - through).DotProduct(normal)) < close)
                        return face.Reference;
            return null;
        }

        /// <summary>
        /// Locks a built part's face to a named plane. An extrusion's
        /// angled side, or a side of a void extrusion, locks by its sketch
        /// line; anything else by the face found in the built form's
        /// geometry.
        ///
        /// A plane or face that can't be found is counted as a failure,
        /// and the rest carry on.
        /// </summary>
        private void Lock(FbPart part, GenericForm form, FbConstraint c)
        {
            // Each constraint has its own transaction, so a refused lock undoes only itself.
            bool angled = c.Lock == "angled";
            bool ok = Step(angled ? "Lock the side of " + part.Name + " on " + c.To
                                  : "Lock the " + c.Lock + " face of " + part.Name + " to " + c.To,
                delegate
                {
                    Reference reference = null;
                    Autodesk.Revit.DB.View view = null;
                    // An extrusion's sketch line is tried first for angled sides and for any side
                    // of a void. The view is set only when such a line is found.
                    if (form is Extrusion extrusion && (angled || !part.IsSolid))
                    {
                        reference = angled ? SketchLineOn(extrusion, _draft.Plane(c.To)) : OuterSketchLine(extrusion, Direction(c.Lock));
                        if (reference != null) view = ViewFor(part.Profile.View);
                    }
                    // When no sketch line was found, the face is taken from the built form's
                    // geometry.
                    if (reference == null)
                    {
                        if (angled)
                        {
                            FbPlane plane = _draft.Plane(c.To);
                            reference = FaceOn(form, plane) ?? throw new InvalidOperationException("it has no flat side on " + c.To + " to lock.");
                            view = ViewFor(plane.View);
                        }
                        else
                        {
                            reference = Face(form, Direction(c.Lock)) ?? throw new InvalidOperationException("it has no flat " + c.Lock + " face to lock.");
                            // Faces along z are locked in the front view, and those along x or y
                            // in the plan.
                            view = FbConstraint.AxisOf(c.Lock) == "z" ? _front : _plan;

                            // A face that doesn't sit on its plane is reported
                            // rather than locked there.
                            string along = FbConstraint.AxisOf(c.Lock);
                            FbPlane plane = _draft.Plane(c.To);
                            if (plane != null && !plane.IsAngled && _doc.GetElement(reference)?.GetGeometryObjectFromReference(reference) is PlanarFace built)
                            {
                                // The face position is turned back into draft millimetres, y from
                                // the wall middle. For example, a face at middle + 0.328 ft reads
                                // as 100 mm and matches a plane at 100 mm within 0.05 mm.
                                double at = (along == "x" ? built.Origin.X : along == "y" ? built.Origin.Y - _wallMiddle : built.Origin.Z) / FeetPerMm;
                                if (Math.Abs(at - plane.Offset) > 0.05)
                                    throw new InvalidOperationException("its " + c.Lock + " face is at " + FbValidator.Mm(at) + " mm, but " + c.To + " is at "
                                        + FbValidator.Mm(plane.Offset) + " mm. Move the part or the plane so the face sits on the plane.");
                            }
                        }
                    }
                    // The plane reference comes first and the part's reference second. Locking the
                    // alignment is what makes the face follow the plane when it moves.
                    _doc.FamilyCreate.NewAlignment(view, _planes[c.To], reference).IsLocked = true;
                });
            // Every constraint adds to exactly one of the two counters.
            if (ok) Locks++; else LockFailures++;
        }

        /// <summary>
        /// The line of a built extrusion's sketch that lies in a named
        /// angled plane.
        /// </summary>
        private Reference SketchLineOn(Extrusion extrusion, FbPlane plane)
        {
            // Both endpoints of a sketch line must lie within a twentieth of a millimetre of the
            // angled plane.
            XYZ through = Point3(plane.View, FbPoint.Of(plane.Through), 0);
            XYZ normal = InView(plane.View, plane.Angle.Value).CrossProduct(Normal(plane.View)).Normalize();
            const double close = FbValidator.OnPlaneTolerance * FeetPerMm;     // a twentieth of a millimetre
            bool On(XYZ p) => Math.Abs((p - through).DotProduct(normal)) < close;
            return SketchLines(extrusion).FirstOrDefault(l => On(l.GetEndPoint(0)) && On(l.GetEndPoint(1)))?.Reference;
        }

        /// <summary>
        /// The sketch line of a built extrusion's outside face: a sketch
        /// line of the profile that runs square to the direction, taken
        /// at the largest position along it.
        /// </summary>
        private static Reference OuterSketchLine(Extrusion extrusion, XYZ direction)
        {
            // A direction along the sketch normal points at an end cap, which has no sketch line.
            // Null then makes Lock fall back to the geometry face.
            if (Math.Abs(extrusion.Sketch.SketchPlane.GetPlane().Normal.DotProduct(direction)) > 0.5) return null;
            // Among sketch lines square to the direction, the one whose midpoint lies furthest
            // along it is taken.
            return SketchLines(extrusion)
                .Where(l => Math.Abs(l.Direction.DotProduct(direction)) < 1E-6)
                .OrderByDescending(l => l.Evaluate(0.5, true).DotProduct(direction))
                .FirstOrDefault()?.Reference;
        }

        /// <summary>The straight lines of a built extrusion's sketch outline.</summary>
        private static IEnumerable<Line> SketchLines(Extrusion extrusion)
        {
            // Arcs and lines without a reference are skipped, so only straight, lockable lines
            // come back.
            foreach (CurveArray loop in extrusion.Sketch.Profile)
                foreach (Curve c in loop)
                    if (c is Line line && line.Reference != null) yield return line;
        }

        #endregion

        #region Voids

        /// <summary>
        /// Cuts each void from the solids it overlaps, and says which voids
        /// touch no solid at all.
        /// </summary>
        private void CutVoids()
        {
            // Only valid forms take part.
            var solids = _built.Where(b => b.Part.IsSolid && b.Form.IsValidObject).ToList();

            // Voids that can't cut a solid directly are gathered by the
            // solid, to be combined with it below.
            var voidsBySolid = new Dictionary<ElementId, List<(FbPart Part, GenericForm Form)>>();
            var cutCount = new Dictionary<ElementId, int>();

            foreach (var b in _built.Where(b => !b.Part.IsSolid && b.Form.IsValidObject))
            {
                // Each void is tested against every solid by their boxes. A void or solid with no
                // box never counts as touching.
                BoundingBoxXYZ box = BoxOf(b.Form);
                int touching = 0;
                cutCount[b.Form.Id] = 0;
                foreach (var target in solids)
                {
                    BoundingBoxXYZ other = BoxOf(target.Form);
                    if (box == null || other == null || !Overlap(box, other)) continue;
                    touching++;

                    bool overlaps = false;
                    // A cut already in place is counted and not added again.
                    if (SolidSolidCutUtils.CutExistsBetweenElements(target.Form, b.Form, ref overlaps)) { cutCount[b.Form.Id]++; continue; }

                    CutFailureReason reason = default;
                    // A direct cut is added when Revit allows it. Otherwise the void is grouped
                    // under the solid and combined with it below.
                    if (SolidSolidCutUtils.CanElementCutElement(b.Form, target.Form, ref reason))
                    {
                        SolidSolidCutUtils.AddCutBetweenSolids(_doc, target.Form, b.Form);
                        cutCount[b.Form.Id]++;
                        continue;
                    }

                    if (!voidsBySolid.TryGetValue(target.Form.Id, out var group)) voidsBySolid[target.Form.Id] = group = new List<(FbPart, GenericForm)>();
                    group.Add(b);
                }
                // Reported, but not treated as a failure of the step.
                if (touching == 0) Problems.Add("The void '" + b.Part.Name + "' does not touch any solid, so it cuts nothing.");
            }

            foreach (var pair in voidsBySolid)
            {
                // Every key came from a solid in the list, so First finds it.
                var part = solids.First(b => b.Form.Id == pair.Key);
                try
                {
                    // The solid goes first, followed by all the voids that couldn't cut it
                    // directly.
                    var operands = new CombinableElementArray();
                    operands.Append(part.Form);
                    foreach (var b in pair.Value) operands.Append(b.Form);
                    _doc.CombineElements(operands);
                    foreach (var b in pair.Value) cutCount[b.Form.Id]++;
                }
                catch (Exception e) when (e is ApplicationException || e is ArgumentException)
                {
                    // A refused combine is reported and the other groups still go ahead.
                    Problems.Add("Revit wouldn't let " + string.Join(", ", pair.Value.Select(x => "'" + x.Part.Name + "'"))
                        + " cut " + part.Part.Name + ": " + e.Message);
                }
            }
            // A void that cuts two solids adds 2.
            Cuts += cutCount.Values.Sum();
        }

        /// <summary>
        /// Strict comparisons: boxes that only share a face don't count as overlapping.
        /// </summary>
        private static bool Overlap(BoundingBoxXYZ a, BoundingBoxXYZ b)
            => a.Min.X < b.Max.X && b.Min.X < a.Max.X && a.Min.Y < b.Max.Y && b.Min.Y < a.Max.Y && a.Min.Z < b.Max.Z && b.Min.Z < a.Max.Z;

        #endregion

        #region Does it flex

        /// <summary>
        /// Each labelled length is set 20% over and under, and each angle
        /// 10%, in a group that's rolled back: a value Revit refuses, or one
        /// that moves nothing, is said, and the file is left as Build made it.
        /// </summary>
        private void CheckFlex()
        {
            // With nothing built there is no shape to measure.
            if (_built.Count == 0) return;

            // Labels of draft and opening dimensions, each name once, kept only when the draft has
            // that parameter.
            var parameters = _draft.AllDimensions.Concat(_draft.OpeningDimensions()).Where(d => d.Label != null)
                .Select(d => d.Label).Distinct().Select(n => _draft.Parameter(n)).Where(p => p != null).ToList();

            // A parameter another one's formula reads is flexed too.
            var usedByAFormula = parameters.Where(p => !string.IsNullOrWhiteSpace(p.Formula)).SelectMany(p => _draft.AllParameters.Where(q => !ReferenceEquals(q, p) && p.Formula.Contains(q.Name))).ToList();
            // Only lengths and angles that have a value and no formula of their own are flexed.
            foreach (FbParameter parameter in parameters.Concat(usedByAFormula)
                                                          .Distinct().Where(p => p.Value != null && string.IsNullOrWhiteSpace(p.Formula) && (p.Kind == "length" || p.Kind == "angle")).ToList())
            {
                var notes = new List<string>();
                bool angle = parameter.Kind == "angle";
                string Text(double v) => angle ? FbValidator.Mm(v) + "°" : FbValidator.Mm(v) + " mm";

                // For example, a 600 mm length is tried at 720 and 480 mm, and a 45° angle at
                // 49.5° and 40.5°.
                foreach (double factor in angle ? new[] { 1.10, 0.90 } : new[] { 1.20, 0.80 })
                {
                    double value = parameter.Value.Value * factor;
                    // The group is always rolled back, so the document ends exactly as Build left
                    // it.
                    using (var group = new TransactionGroup(_doc, "Flex check"))
                    {
                        group.Start();
                        // Box corners taken before the change, to compare with afterwards.
                        var before = Extent();

                        var failures = new FailureCollector();
                        TransactionStatus result;
                        using (var t = new Autodesk.Revit.DB.Transaction(_doc, "Flex " + parameter.Name))
                        {
                            FailureHandlingOptions options = t.GetFailureHandlingOptions();
                            options.SetFailuresPreprocessor(failures);
                            options.SetClearAfterRollback(true);
                            t.SetFailureHandlingOptions(options);
                            t.Start();
                            // Lengths are set in feet and angles in radians, as in AddParameters.
                            try { _doc.FamilyManager.Set(_parameters[parameter.Name], angle ? value * Math.PI / 180 : value * FeetPerMm); }
                            catch (ApplicationException e) { failures.Errors.Add(e.Message); }
                            // At this point Errors holds only an exception's message. Revit's own
                            // failures surface during Commit, which then returns something other
                            // than Committed.
                            result = failures.Errors.Count > 0 ? t.RollBack() : t.Commit();
                        }

                        if (result != TransactionStatus.Committed) notes.Add("at " + Text(value) + " Revit refused: " + string.Join(" ", failures.Errors.Distinct()));
                        else
                        {
                            var after = Extent();
                            // A shift of more than 0.01 mm in any corner, or a change in the
                            // number of corners, counts as movement.
                            bool moved = before.Count != after.Count || before.Zip(after, (a, c) => a.DistanceTo(c)).Any(d => d > 0.01 * FeetPerMm);
                            // null marks a value that moved the shape; those are dropped when the
                            // notes are joined.
                            notes.Add(moved ? null : "at " + Text(value) + " nothing moved");
                        }
                        group.RollBack();
                    }
                }
                var note = notes.Where(n => n != null).ToList();
                // All notes null means the parameter flexes. Otherwise the notes are joined with
                // semicolons.
                FlexResults.Add(note.Count == 0 ? parameter.Name + ": flexes." : parameter.Name + ": " + string.Join("; ", note) + ".");
            }
        }

        /// <summary>The box corners of every form built so far, for telling whether the family's shape moved.</summary>
        private List<XYZ> Extent()
        {
            // Corners in _built order, two per form. Invalid forms and forms without a box are
            // skipped, which changes the count.
            var all = new List<XYZ>();
            foreach (var b in _built)
            {
                if (!b.Form.IsValidObject) continue;
                BoundingBoxXYZ box = b.Form.get_BoundingBox(null);
                if (box == null) continue;
                all.Add(box.Min); all.Add(box.Max);
            }
            return all;
        }

        /// <summary>Collects what Revit complains about, so a refusal can be shown and the attempt undone.</summary>
        private sealed class FailureCollector : IFailuresPreprocessor
        {
            /// <summary>
            /// Messages build up over every call during the transaction it is attached to.
            /// </summary>
            public readonly List<string> Errors = new List<string>();

            /// <summary>
            /// Warnings are deleted so they don't hold up the transaction. Any message of higher
            /// severity is recorded and asks Revit to roll back; otherwise processing continues.
            /// </summary>
            public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
            {
                bool serious = false;
                foreach (FailureMessageAccessor message in accessor.GetFailureMessages())
                {
                    if (message.GetSeverity() == FailureSeverity.Warning) { accessor.DeleteWarning(message); continue; }
                    Errors.Add(message.GetDescriptionText());
                    serious = true;
                }
                return serious ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
            }
        }

        #endregion
    }
}
