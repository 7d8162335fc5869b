/*
 * Runs a fixed series of checks over a parsed draft and collects every problem it finds, each
 * marked as an error or a warning, rather than stopping at the first one. Check tests the header
 * fields itself. It then hands the draft to helpers for parameters, the wall opening, reference
 * planes, dimensions, sketch ids and each named part, and these report through the Error and Warn
 * callbacks passed to them, so all messages land in one list in the order found. Part checks turn
 * sketch references into chained curve loops through Profile and PathCurves. Both return null once
 * they have reported a problem, so callers skip the geometry checks that depend on them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JalvoBex.Revit;

/// <summary>
/// Checks a draft against the rules the build depends on (<b>format</b>.md).
/// A draft that fails says what is wrong, in the user's units, rather than
/// stopping partway through writing the .rfa.
/// </summary>
internal static class FbValidator
{
	/// <summary>
	/// How far, in degrees, two angles can differ and still count as the same,
	/// and how close to parallel two planes can be before they count as parallel.
	/// </summary>
	public const double AngleTolerance = 0.05;

	/// <summary>
	/// How far, in mm, the ends of a profile edge may lie from an angled plane
	/// and still count as lying on it.
	/// </summary>
	public const double OnPlaneTolerance = 0.05;

	/// <summary>
	/// Returns the issues in the order they were found; an empty list means no rule fired. Errors
	/// and warnings differ only in IsError.
	/// </summary>
	public static List<FbIssue> Check(FbDraft d)
	{
		var issues = new List<FbIssue>();
		// These local functions capture issues, so passing them on as Action<string> lets each
		// helper add to this one list without holding it.
		void Error(string m) => issues.Add(new FbIssue { IsError = true, Message = m });
		void Warn(string m) => issues.Add(new FbIssue { IsError = false, Message = m });

		if (d.Format != "GardanorBuilder draft")
			Error("The file's \"format\" must be \"GardanorBuilder draft\".");
		// Versions 1 and 2 pass. Anything above 2 is treated as coming from a newer builder, and
		// anything below 1 (including 0) as having no version.
		if (d.Version > FbDraft.CurrentVersion)
			Error($"This draft is version {d.Version}, made by a newer GardanorBuilder. Update the plugin.");
		else if (d.Version < 1)
			Error("The draft has no \"version\". Use 2.");

		// The name must be non-blank and free of every character Path.GetInvalidFileNameChars
		// reports on the running platform.
		if (string.IsNullOrWhiteSpace(d.Name))
			Error("The draft has no \"name\". It becomes the family's file name.");
		else if (d.Name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
			Error($"The name '{d.Name}' has characters a file name can't use.");

		// A blank category is an error, but an unknown one is only a warning, since the message
		// tells the user the build still goes ahead.
		if (string.IsNullOrWhiteSpace(d.Category))
			Error("The draft has no \"category\", such as Furniture or Generic Models.");
		else if (!FbDraft.KnownCategories.Contains(d.Category))
			Warn($"Category '{d.Category}' is not one GardanorBuilder knows, so the family is built as a Generic Model. "
				+ $"Known categories: {string.Join(", ", FbDraft.KnownCategories)}.");

		if (d.Units != "mm")
			Error("The draft's \"units\" must be \"mm\".");

		// Each helper runs whatever the earlier ones found, so a draft with a bad parameter still
		// has its planes and dimensions checked. A dimension labelled with a misnamed parameter
		// can then report its own error as well.
		CheckParameters(d, Error, Warn);
		CheckOpening(d, Error, Warn);
		CheckPlanes(d, Error);
		CheckDimensions(d, Error, Warn);

		// Parts look up their sketches by view and id, so duplicate or missing ids are reported
		// here before any part is checked.
		CheckSketchIds(d, Error);

		if (!d.AllParts.Any())
			Error("The draft has no parts.");

		// Names are compared with ordinary case-sensitive string equality, so 'Leg' and 'leg'
		// count as two different parts.
		var names = new HashSet<string>();
		foreach (var part in d.AllParts)
		{
			if (string.IsNullOrWhiteSpace(part.Name))
				Error("A part has no name.");
			else
			{
				// A part with a duplicate name is still checked in full. A part with no name is
				// not checked any further.
				if (!names.Add(part.Name))
					Error($"Two parts are called '{part.Name}'. Give each its own name.");
				CheckPart(d, part, Error, Warn);
			}
		}
		// The Any guard keeps an empty list from also raising this error, because All is true for
		// an empty sequence.
		if (d.AllParts.Any() && d.AllParts.All(p => !p.IsSolid))
			Error("Every part is a void. A family needs at least one solid.");

		return issues;
	}

	// -- Structure ------------------------------------------------------------

	static void CheckParameters(FbDraft d, Action<string> Error, Action<string> Warn)
	{
		// Names are collected in a HashSet so that Add returning false marks a repeat. Nameless
		// parameters skip every later rule.
		var names = new HashSet<string>();
		foreach (var p in d.AllParameters)
		{
			if (string.IsNullOrWhiteSpace(p.Name))
			{
				Error("A parameter has no name.");
				continue;
			}
			if (!names.Add(p.Name))
				Error($"Two parameters are called '{p.Name}'.");
			if (p.Name.IndexOfAny(new[] { '[', ']', ':', '{', '}', '|', ';', '<', '>', '?', '`', '~', '\\' }) >= 0)
				Error($"Parameter '{p.Name}' has a character Revit doesn't allow in names.");
			// The value rules depend on the kind, so an unknown kind stops the checks for this
			// parameter.
			if (!FbParameter.Kinds.Contains(p.Kind))
			{
				Error($"Parameter '{p.Name}' has kind '{p.Kind}'. Use one of: {string.Join(", ", FbParameter.Kinds)}.");
				continue;
			}
			// Every kind except material and text is treated as numeric. A numeric parameter needs
			// either a Value or a non-empty Formula, and one with only a formula passes without
			// any range check.
			bool numeric = p.Kind != "material" && p.Kind != "text";
			if (numeric && !p.Value.HasValue && string.IsNullOrEmpty(p.Formula))
				Error($"Parameter '{p.Name}' has no value.");
			if (!numeric || p.Value is not { } value)
				continue;
			// Only the first matching rule fires. For example, a length of -2.5 reports '-2.5 mm',
			// a yes/no of 0.5 fails, and an integer of 2.5 fails because Math.Round gives 2. Angle
			// parameters get no range check here; CheckAngleDimension checks them when they label
			// a dimension.
			if (double.IsNaN(value) || double.IsInfinity(value))
				Error($"Parameter '{p.Name}' has a value that is not a number.");
			else if (p.Kind == "length" && value <= 0)
				Error($"Parameter '{p.Name}' is {Mm(value)} mm. A length must be more than 0.");
			else if (p.Kind == "yesno" && value != 0 && value != 1)
				Error($"Parameter '{p.Name}' is a yes/no, so its value must be 1 or 0.");
			else if (p.Kind == "integer" && value != Math.Round(value))
				Error($"Parameter '{p.Name}' is a whole number, but its value is {value}.");
		}
	}

	/// <summary>
	/// Works in two passes: first the rules for each plane's name and shape, then a search for
	/// planes that share a position.
	/// </summary>
	static void CheckPlanes(FbDraft d, Action<string> Error)
	{
		var names = new HashSet<string>();
		foreach (var q in d.AllPlanes)
		{
			if (string.IsNullOrWhiteSpace(q.Name))
			{
				Error("A reference plane has no name.");
				continue;
			}
			// A plane named like a template plane or a wall face is reported once and skips the
			// duplicate and shape checks.
			if (FbPlane.TemplatePlanes.Any(t => t.Name == q.Name))
				Error($"The plane '{q.Name}' is already in every template. Use it without adding it to \"planes\".");
			else if (d.IsTemplatePlane(q.Name))
				Error($"The plane '{q.Name}' is a face of the sample wall, which the template already has. Use it without adding it to \"planes\".");
			else
			{
				if (!names.Add(q.Name))
					Error($"Two reference planes are called '{q.Name}'.");
				if (q.IsAngled)
					CheckAngledPlane(q, Error);
				else if (q.Normal is not ("x" or "y" or "z"))
					Error($"Plane '{q.Name}' has normal '{q.Normal}'. Use x (faces left/right), y (faces front/back) or z (level-like).");
			}
		}

		// Two planes in the same place, or one on a template plane, clash.
		foreach (var group in d.AllPlanes.Where(p => p.Name is not null && !p.IsAngled)
		                               .GroupBy(p => (p.Normal, Offset: Math.Round(p.Offset, 3))))
		{
			// Straight planes are grouped by normal and by offset rounded to 3 decimals, so
			// 100.0001 and 100.0004 share a group. Template planes with the same normal within
			// 0.001 of that offset join the list. A single user plane lying on a template plane
			// therefore still clashes, because the list then holds two names.
			var clash = group.Select(p => p.Name).Concat(
				d.TemplatePlanes.Where(t => t.Normal == group.Key.Normal && Math.Abs(t.Offset - group.Key.Offset) < 0.001)
				 .Select(t => t.Name)).ToList();
			if (clash.Count > 1)
				Error($"Planes {string.Join(" and ", clash.Select(n => $"'{n}'"))} are in the same place. Keep one and use it for both.");
		}
	}

	/// <summary>An angled plane names the view it lies in, a point it runs
	/// through there, and the way it runs (<b>format</b>.md, "Angled planes").</summary>
	static void CheckAngledPlane(FbPlane p, Action<string> Error)
	{
		// Each missing or conflicting piece is reported on its own, so one bad angled plane can
		// raise several errors.
		if (p.Normal != null || p.OffsetValue.HasValue)
			Error($"Plane '{p.Name}' has both a normal and an angle. Give a straight plane a normal and an offset, or an angled plane a view, a point it runs through and an angle.");
		if (p.View is not ("front" or "side" or "top"))
			Error($"Angled plane '{p.Name}' has view '{p.View}'. Use front, side or top: the view it shows in as a line.");
		// A null Through makes the null-conditional Length compare unequal to 2, so the Any is
		// never evaluated on null.
		if (p.Through?.Length != 2 || p.Through.Any(n => double.IsNaN(n) || double.IsInfinity(n)))
			Error($"Angled plane '{p.Name}' needs \"through\": a point [u, v] in its view that it runs through.");
		if (p.Angle is not { } a || double.IsNaN(a) || double.IsInfinity(a))
			Error($"Angled plane '{p.Name}' needs an \"angle\": which way it runs in its view, in degrees.");
	}

	/// <summary>
	/// A hosted family (a door or a window) makes an opening in the wall that
	/// hosts it. The wall must have a thickness, each parameter that sizes the
	/// opening must be a length, and each plane at the edge of the opening must
	/// face the right way and lie where its parameter puts it.
	/// (<b>format</b>.md, "An opening in a wall".)
	/// </summary>
	static void CheckOpening(FbDraft d, Action<string> Error, Action<string> Warn)
	{
		// Drafts that are not hosted only get a warning about a stray wall; no opening rules apply
		// to them.
		if (!d.IsHosted)
		{
			if (d.Wall != null)
				Warn("The draft has a \"wall\", but only doors and windows sit in a wall. It is ignored.");
			return;
		}
		var what = d.IsWindow ? "window" : "door";
		// Writing !(thickness >= 1) also catches NaN, because every comparison with NaN is false.
		// A missing wall or thickness skips the check. A thickness of 0.5 reports '0.5 mm thick'.
		if (d.Wall?.Thickness is { } thickness && !(thickness >= 1))
			Error($"The wall is {Mm(thickness)} mm thick. Make it at least 1 mm.");

		// Each parameter that sizes the opening is one the template already has,
		// and it must be a length.
		foreach (var name in d.OpeningParameters)
		{
			// Each opening parameter must be present and must be a length. The plane checks below
			// then compare plane offsets against these parameters.
			var p = d.Parameter(name);
			if (p == null)
				Error($"A {what} needs the length parameter '{name}', which the {what} template already has and which sizes the opening in the wall. Add it to \"parameters\".");
			else if (p.Kind != "length")
				Error($"Parameter '{name}' must be a length: it is the {what} template's own '{name}', which sizes the opening in the wall.");
		}

		// Each plane is the edge of that opening, so its offset from the origin is
		// one of the parameters: the plane and the parameter it is named with must
		// agree, or the opening is cut somewhere the parameters do not say it is.
		foreach (var (plane, normal, half, coordinate) in d.OpeningPlanes())
		{
			// Each tuple gives a plane name, its required normal, an optional expected offset
			// (half) and text for the message. The offset hint is added only when half has a
			// value. The tolerance is 0.01 mm: with 450 expected, 450.005 passes and 450.02 fails.
			// An angled plane is reported as having the wrong normal.
			var p = d.AllPlanes.FirstOrDefault(q => q.Name == plane);
			var position = half is { } h ? $" and offset {Mm(h)}" : "";
			if (p == null)
				Error($"A {what} needs the plane '{plane}' at the edge of the opening, which the {what} template already has. Add it to \"planes\" with normal {normal}{position}.");
			else if (p.IsAngled || p.Normal != normal)
				Error($"Plane '{plane}' is the edge of the opening, so its normal must be {normal}.");
			else if (half is { } expected && Math.Abs(p.Offset - expected) > 0.01)
				Error($"Plane '{plane}' is at {Mm(p.Offset)} mm, but the edge of the opening is at {Mm(expected)} mm ({coordinate}). Move the plane, or change the parameter.");
		}
	}

	/// <summary>
	/// Plane names are resolved first, and each unknown name is reported. A null Planes list counts
	/// as empty and gets the 'at least two planes' error. Once any name is missing, the dimension
	/// is skipped.
	/// </summary>
	static void CheckDimensions(FbDraft d, Action<string> Error, Action<string> Warn)
	{
		foreach (var dim in d.AllDimensions)
		{
			var what = dim.Describe();
			var planes = (dim.Planes ?? new()).Select(n => (Name: n, Plane: d.Plane(n))).ToList();
			var missing = false;
			foreach (var (name, plane) in planes.Where(p => p.Plane == null))
			{
				Error($"The {what} uses plane '{name}', which does not exist.");
				missing = true;
			}
			if (planes.Count < 2)
			{
				Error($"The {what} needs at least two planes.");
				continue;
			}
			if (missing)
				continue;

			// The label is looked up once and is null both when there is none and when it names no
			// parameter. An angled plane or an angle-kind label sends the dimension to the angle
			// checks; otherwise the linear rules apply.
			var label = dim.Label != null ? d.Parameter(dim.Label) : null;
			// Angles are measured between two planes, whichever way they stand
			// (format.md, "Checking the angles").
			if (planes.Any(p => p.Plane.IsAngled) || label?.Kind == "angle")
				CheckAngleDimension(dim, what, planes.Select(p => p.Plane).ToList(), label, Error, Warn);
			else if (planes.Select(p => p.Plane.Normal).Distinct().Count() > 1)
				Error($"The {what} joins planes that face different ways. A dimension's planes must be parallel.");
			else if (planes.Select(p => p.Name).Distinct().Count() < planes.Count)
				Error($"The {what} lists the same plane twice.");
			else
			{
				// Planes reaching here exist, are parallel and are distinct. A dimension that is
				// both labelled and EQ always fails one rule: with two planes the EQ rule fails,
				// and with three or more the label rule fails.
				if (dim.Label == null && !dim.Equal)
					Warn($"The {what} has no label and is not equal (EQ), so it does nothing.");
				if (dim.Equal && planes.Count < 3)
					Error($"The {what} is marked equal, which needs three or more planes.");

				if (dim.Label != null)
				{
					if (planes.Count != 2)
						Error($"The {what} has a label, so it must join exactly two planes.");
					else if (label == null)
						Error($"The {what} is labelled with parameter '{dim.Label}', which does not exist.");
					else if (label.Kind != "length")
						Error($"The {what} is labelled with '{label.Name}', which is not a length.");
					else
					{
						// The absolute difference makes plane order irrelevant: planes at 600 and
						// 0 with a label of 600 pass. A label with no Value, such as one driven by
						// a formula, is not compared.
						var measured = Math.Abs(planes[0].Plane.Offset - planes[1].Plane.Offset);
						if (label.Value is { } size && Math.Abs(measured - size) > 0.01)
							Error($"The {what} measures {Mm(measured)} mm, but parameter '{label.Name}' is {Mm(size)} mm. Move the planes or change the value.");
					}
				}
				if (dim.Equal && planes.Count >= 3 && dim.Label == null)
				{
					// Offsets are sorted, so list order does not matter, and the first gap is the
					// reference. Offsets 0, 300, 600 pass; 0, 250, 600 fail and list '250, 350
					// mm'.
					var offsets = planes.Select(p => p.Plane.Offset).OrderBy(o => o).ToList();
					var gap = offsets[1] - offsets[0];
					if (offsets.Zip(offsets.Skip(1), (a, b) => b - a).Any(g => Math.Abs(g - gap) > 0.01))
						Error($"The {what} is marked equal, but its gaps are not equal now: {string.Join(", ", offsets.Zip(offsets.Skip(1), (a, b) => Mm(b - a)))} mm.");
				}
			}
		}
	}

	/// <summary>
	/// An angle is measured between two planes, whichever way they stand, and the
	/// planes must be angled to the view they are drawn on (format.md, "Checking
	/// the angles").
	/// </summary>
	static void CheckAngleDimension(FbDimension dim, string what, List<FbPlane> planes,
		FbParameter? label, Action<string> Error, Action<string> Warn)
	{
		// Only the first failing rule is reported. The label! below is non-null because, with no
		// angled plane, CheckDimensions only routes a dimension here through an angle-kind label.
		if (dim.Equal)
			Error($"The {what} is marked equal, but it measures an angle. EQ only keeps the gaps between straight, parallel planes equal.");
		else if (planes.Count != 2)
			Error($"The {what} measures an angle, so it must join exactly two planes.");
		else if (planes[0].Name == planes[1].Name)
			Error($"The {what} lists the same plane twice.");
		else if (planes.Where(p => p.IsAngled).ToList() is var angled && angled.Count == 0)
			Error($"The {what} is labelled with the angle '{label!.Name}', so at least one of its planes must be an angled plane.");
		else if (angled.Select(p => p.View).Distinct().Count() > 1)
			Error($"The {what} joins angled planes that stand on different views. Both must show as lines in the same view.");
		else
		{
			// Every angled plane shares this view. Straight planes must also show as a line in it.
			// LineIn gives a point on the line and the line's direction in that view.
			var view = angled[0].View!;
			if (planes.FirstOrDefault(p => !p.LineIn(view, out _, out _)) is { } flat)
				Error($"The {what} joins plane '{flat.Name}', which doesn't show as a line in the {view} view, so the angle can't be measured there.");
			else
			{
				planes[0].LineIn(view, out _, out var a);
				planes[1].LineIn(view, out _, out var b);
				// A spread within AngleTolerance of 0° or 180° counts as parallel. The label may
				// match the spread or its supplement: a spread of 60° matches a label of 60 or
				// 120, since |180 - 60 - 120| is 0.
				var spread = FbPlane.Between(a, b);
				if (spread is < AngleTolerance or > 180 - AngleTolerance)
					Error($"The {what} joins planes that are parallel. An angle needs two planes that cross.");
				else if (dim.Label == null)
					Warn($"The {what} has no label, so it does nothing.");
				else if (label == null)
					Error($"The {what} is labelled with parameter '{dim.Label}', which does not exist.");
				else if (label.Kind != "angle")
					Error($"The {what} measures an angle, so its label must be an angle parameter, but '{label.Name}' is a {label.Kind}.");
				else if (label.Value is not { } size)
				{
					// No value to compare the angle with.
				}
				else if (!(size > 0) || !(size < 180))
					Error($"The {what} is labelled with '{label.Name}', which is {Mm(size)}°. An angle between two planes must be more than 0° and less than 180°.");
				else if (Math.Abs(spread - size) > AngleTolerance && Math.Abs(180 - spread - size) > AngleTolerance)
					Error($"The {what} measures {Mm(spread)}° (or {Mm(180 - spread)}° on the other side), but parameter '{label.Name}' is {Mm(size)}°. Turn the planes or change the value.");
			}
		}
	}

	/// <summary>Sketches in one view must have distinct ids, because a part
	/// names them.</summary>
	static void CheckSketchIds(FbDraft d, Action<string> Error)
	{
		// Ids need only be unique within one view, so the same id in front and top is allowed. A
		// missing view or sketch list counts as empty.
		foreach (var view in new[] { "front", "side", "top", "profile" })
		{
			var ids = new HashSet<string>();
			foreach (var s in d.View(view)?.Sketches ?? new())
			{
				if (string.IsNullOrWhiteSpace(s.Id))
					Error($"A sketch in the {view} view has no id.");
				else if (!ids.Add(s.Id))
					Error($"Two sketches in the {view} view have the id '{s.Id}'.");
			}
		}
	}

	// -- Parts --------------------------------------------------------------

	static void CheckPart(FbDraft d, FbPart part, Action<string> Error, Action<string> Warn)
	{
		// An unknown form returns early, so its material and lock rules are not checked either.
		var label = part.Label;

		if (!FbPart.Forms.Contains(part.Form))
		{
			Error($"{label} has form '{part.Form}'. Use one of: {string.Join(", ", FbPart.Forms)}.");
			return;
		}

		// Extrusions may have holes. Blends need one loop at each end, both from the same view.
		// Both forms also need valid start and end depths.
		switch (part.Form)
		{
			case "extrusion":
				Profile(d, part, part.Profile, "profile", ModelViews, Error, singleLoop: false);
				Extents(part, Error);
				break;

			case "blend":
				Profile(d, part, part.Profile, "profile", ModelViews, Error, singleLoop: true);
				Profile(d, part, part.EndProfile, "endProfile", ModelViews, Error, singleLoop: true);
				if (part.Profile != null && part.EndProfile != null
				    && part.Profile.View != part.EndProfile.View)
					Error($"{label} is a blend, so its profile and endProfile must come from the same view.");
				Extents(part, Error);
				break;

			case "revolution":
				// The start and end angles are checked even if the profile failed. The axis needs
				// from and to points, each with exactly two coordinates, at least 1 mm apart.
				var profile = Profile(d, part, part.Profile, "profile", ModelViews, Error, singleLoop: false);
				Angles(part, Error);
				if (part.Axis?.From == null || part.Axis?.To == null || part.Axis.From!.Length != 2 || part.Axis.To.Length != 2)
					Error($"{label} is a revolution and needs an \"axis\" with 'from' and 'to' points, each [x, y].");
				else
				{
					var a = FbPoint.Of(part.Axis.From);
					var b = FbPoint.Of(part.Axis.To);
					if (a.DistanceTo(b) < 1)
						Error($"{label}: the axis is too short. Give it two points at least 1 mm apart.");
					else if (profile != null)
					{
						var length = a.DistanceTo(b);
						// Side is the signed distance from the axis line, a 2D cross product
						// divided by the axis length. With the axis from (0,0) to (0,100), the
						// point (50,20) gives -50 and (-10,0) gives 10. Points from every loop,
						// holes included, are tested.
						double Side(FbPoint p) => ((b.U - a.U) * (p.V - a.V) - (b.V - a.V) * (p.U - a.U)) / length;
						var sides = profile.SelectMany(l => FbGeometry.Polygon(l)).Select(Side).ToList();
						// A point on the axis (signed distance 0) is fine: a profile
						// may touch the axis. Only a profile that straddles the axis
						// is wrong: its sweep would overlap itself.
						if (sides.Any(s => s > 0.01) && sides.Any(s => s < -0.01))
							Error($"{label}: the axis crosses the profile. Keep the whole profile on one side of the axis.");
					}
				}
				break;

			case "sweep":
			case "sweptblend":
				// Sweep profiles may come only from the profile view. A swept blend needs a
				// one-piece path and single-loop start and end profiles; a plain sweep may have
				// holes.
				var swept = part.Form == "sweptblend";
				var path = PathCurves(d, part, Error);
				if (swept && path != null && path.Count != 1)
					Error($"{label} is a swept blend, so its path must be a single line or arc. It has {path.Count} pieces.");
				Profile(d, part, part.Profile, "profile", new[] { "profile" }, Error, singleLoop: swept);
				if (swept)
					Profile(d, part, part.EndProfile, "endProfile", new[] { "profile" }, Error, singleLoop: true);
				break;
		}

		// A null material means none was given, but a present blank name is an error. A material
		// parameter must name an existing parameter of kind material.
		if (part.Material != null && string.IsNullOrWhiteSpace(part.Material))
			Error($"{label} has an empty material name.");
		if (part.MaterialParameter != null)
		{
			var parameter = d.Parameter(part.MaterialParameter);
			if (parameter == null)
				Error($"{label} uses material parameter '{part.MaterialParameter}', which does not exist.");
			else if (parameter.Kind != "material")
				Error($"{label} uses '{parameter.Name}' as its material parameter, but it is a {parameter.Kind}, not a material.");
		}

		// Face locks and angled locks share this set. Angled keys carry an 'angled:' prefix plus
		// the plane name, so they never match a face name. Each face may be locked once, to a
		// straight plane whose normal equals AxisOf for that face.
		var locked = new HashSet<string>();
		foreach (var c in part.AllConstraints)
		{
			if (c.Lock == "angled")
				CheckAngledLock(d, part, c, locked, Error);
			else if (!FbConstraint.Faces.Contains(c.Lock))
				Error($"{label} locks face '{c.Lock}'. Use left, right, front, back, bottom, top or angled.");
			else
			{
				if (!locked.Add(c.Lock))
					Error($"{label} locks its {c.Lock} face twice.");
				var target = d.Plane(c.To);
				if (target == null)
					Error($"{label} locks its {c.Lock} face to plane '{c.To}', which does not exist.");
				else if (target.IsAngled)
					Error($"{label} locks its {c.Lock} face to plane '{c.To}', which is angled. Lock the side that lies on it with \"lock\": \"angled\".");
				else
				{
					var wantedAxis = FbConstraint.AxisOf(c.Lock);
					if (target.Normal != wantedAxis)
						Error($"{label} locks its {c.Lock} face to plane '{c.To}', but that plane faces along {target.Normal}, not {wantedAxis}. Use a plane parallel to the face.");
				}
			}
		}
	}

	/// <summary>
	/// An angled lock puts the part's side on an angled plane: only an
	/// extrusion or a blend has a side along a plane, the part must be drawn in
	/// the view the plane stands on, and some straight edge of that profile
	/// must lie on it.
	/// </summary>
	static void CheckAngledLock(FbDraft d, FbPart part, FbConstraint c,
	                            HashSet<string> locked, Action<string> Error)
	{
		// The repeat check runs before the plane lookup, so a missing plane locked twice reports
		// both problems. If the plane does not show as a line in its own view, no edge check is
		// made here.
		var label = part.Label;
		if (!locked.Add("angled:" + c.To))
			Error($"{label} locks its side on '{c.To}' twice.");
		var plane = d.Plane(c.To);
		if (plane == null)
			Error($"{label} locks a side to plane '{c.To}', which does not exist.");
		else if (!plane.IsAngled)
			Error($"{label} locks an angled side to '{c.To}', which is a straight plane. Lock a face on a straight plane with left, right, front, back, bottom or top.");
		else if (part.Form is not ("extrusion" or "blend"))
			Error($"{label} is a {(part.Form == "sweptblend" ? "swept blend" : part.Form)}. Only extrusions and blends can lock a side to an angled plane.");
		else if (part.Profile == null || part.Profile.View != plane.View)
			Error($"{label} is drawn in the {part.Profile?.View} view, but angled plane '{c.To}' stands on the {plane.View} view. Only a part drawn in that view has a side along it.");
		else if (plane.LineIn(plane.View, out _, out _))
		{
			if (!HasEdgeOn(d, part, plane))
				Error($"{label}: no straight edge of its profile lies on angled plane '{c.To}', so it has no side there to lock. Move the edge onto the plane, or the plane onto the edge.");
		}
	}

	/// <summary>True when some straight edge of the part's profile lies on the
	/// angled plane — a line running through its through-point at its
	/// direction to within the tolerance.</summary>
	internal static bool HasEdgeOn(FbDraft d, FbPart part, FbPlane plane)
	{
		// Profiles are resolved again with a callback that does nothing, so problems CheckPart has
		// already reported are not repeated. Only straight curves count: both ends must lie within
		// OnPlaneTolerance of the line. Holes and an end profile in the same view are searched
		// too.
		if (!plane.LineIn(plane.View, out var through, out var angle))
			return false;
		bool OnLine(FbPoint p) => FbPlane.DistanceToLine(p, through, angle) <= OnPlaneTolerance;
		return new[] { part.Profile, part.EndProfile }
			   .Where(r => r != null && r.View == plane.View)
			   .Select(r => Profile(d, part, r!, "profile", ModelViews, _ => { }, singleLoop: false))
			   .Any(loops => loops != null && loops.Any(
				   loop => loop.Any(cv => !cv.IsArc && OnLine(cv.Start) && OnLine(cv.End))));
	}

	/// <summary>A part's extent is two depths along its own axis.</summary>
	static void Extents(FbPart part, Action<string> Error)
	{
		// Start 0 and end 0.5 is less than 1 mm deep and fails. Start 100 and end 20 is deep
		// enough but reversed, so it fails with the swap message.
		if (part.Start == null || part.End == null)
		{
			Error($"{part.Label} needs a \"start\" and an \"end\" depth, in mm.");
			return;
		}
		if (Math.Abs(part.End.Value - part.Start.Value) < 1)
			Error($"{part.Label}: start and end depth are both {Mm(part.Start.Value)}. Make the part at least 1 mm deep.");
		else if (part.End.Value < part.Start.Value)
			Error($"{part.Label}: the end depth ({Mm(part.End.Value)}) is less than the start ({Mm(part.Start.Value)}). Swap them.");
	}

	/// <summary>
	/// Both angles are in degrees, and the end must exceed the start by at most 360. From -90 to
	/// 270 passes; from 0 to 400 fails.
	/// </summary>
	static void Angles(FbPart part, Action<string> Error)
	{
		var from = part.AngleFrom;
		var to = part.AngleTo;
		if (to <= from)
			Error($"{part.Label}: the end angle ({to}°) must be more than the start angle ({from}°).");
		else if (to - from > 360)
			Error($"{part.Label}: a revolution can turn at most 360°.");
	}

	/// <summary>
	/// Resolves a reference to its loops, checking that each loop joins up,
	/// does not cross itself, and encloses an area — and that extra loops are
	/// holes inside the first (format.md, "Profiles with holes").
	/// </summary>
	internal static List<List<FbCurve>>? Profile(FbDraft d, FbPart part, FbSketchRef? reference,
	                             string field, string[] views, Action<string> Error,
	                             bool singleLoop)
	{
		// The checks run in order: reference, view, sketch, loops, loop count. The first failure
		// is reported and the method returns null, so each caller skips the geometry that depends
		// on it.
		var label = part.Label;

		if (reference == null)
		{
			Error($"{label} needs a \"{field}\".");
			return null;
		}
		if (!views.Contains(reference.View))
		{
			Error($"{label}: the {field} must come from the {string.Join(", ", views)} view, not '{reference.View}'.");
			return null;
		}
		var sketch = d.Sketch(reference);
		if (sketch == null)
		{
			Error($"{label} uses {reference}, which does not exist.");
			return null;
		}
		if (sketch.Loops == null || sketch.Loops.Count == 0)
		{
			Error($"{label}: {reference} has no closed loops to use as a profile.");
			return null;
		}
		if (singleLoop && sketch.Loops.Count != 1)
		{
			Error($"{label}: a {part.Form} profile must be one loop, but {reference} has {sketch.Loops.Count}.");
			return null;
		}

		var loops = new List<List<FbCurve>>();
		var areas = new List<List<FbPoint>>();
		for (int i = 0; i < sketch.Loops.Count; i++)
		{
			var which = sketch.Loops.Count == 1 ? $"the loop in {reference}" : $"loop {i + 1} in {reference}";
			// Chain returns null with a reason when the segments do not join up, and that reason
			// goes into the message. Loops are numbered from 1 in messages.
			var loop = FbGeometry.Chain(sketch.Loops[i]?.Segments, closed: true, out var reason);
			if (loop == null)
			{
				Error($"{label}: {which}: {reason}.");
				return null;
			}
			var points = FbGeometry.Polygon(loop);
			if (FbGeometry.CrossesItself(points))
			{
				Error($"{label}: {which} crosses itself.");
				return null;
			}
			// Abs makes the winding direction irrelevant. Anything under 1 square mm counts as
			// enclosing no area.
			if (Math.Abs(FbGeometry.Area(points)) < 1)
			{
				Error($"{label}: {which} encloses no area.");
				return null;
			}
			loops.Add(loop);
			areas.Add(points);
		}

		// Every pair is tested once, with i < j, so three loops give the pairs 1-2, 1-3 and 2-3.
		for (int i = 0; i < areas.Count; i++)
			for (int j = i + 1; j < areas.Count; j++)
				if (FbGeometry.Cross(areas[i], areas[j]))
				{
					Error($"{label}: loops {i + 1} and {j + 1} in {reference} cross or touch. Loops in one profile must stay apart.");
					return null;
				}

		// Extra loops are holes, so each must lie inside the first.
		for (int i = 1; i < areas.Count; i++)
			if (!FbGeometry.Inside(areas[i][0], areas[0]))
			{
				// Only the first point of each extra loop is tested. The loops are already known
				// not to cross or touch, so one point inside is taken to place the whole loop
				// inside.
				Error($"{label}: loop {i + 1} in {reference} is outside loop 1. Extra loops are holes and must sit inside the first loop; make a separate part instead.");
				return null;
			}
		// Loops come back in sketch order, so the first is the outer boundary and the rest are
		// holes.
		return loops;
	}

	/// <summary>Resolves a path reference to its pieces, in order.</summary>
	internal static List<FbCurve>? PathCurves(FbDraft d, FbPart part, Action<string> Error)
	{
		// The path sketch must hold exactly one of an open path or a single closed loop. open ==
		// closed rejects both an empty sketch and one that has both.
		var label = part.Label;
		if (part.Path == null)
		{
			Error($"{label} is a {part.Form} and needs a \"path\".");
			return null;
		}
		if (!ModelViews.Contains(part.Path.View))
		{
			Error($"{label}: the path must come from the front, side or top view.");
			return null;
		}
		var sketch = d.Sketch(part.Path);
		if (sketch == null)
		{
			Error($"{label} uses {part.Path} as its path, which does not exist.");
			return null;
		}

		bool open = sketch.Path is { Count: > 0 };
		bool closed = sketch.Loops is { Count: > 0 };
		// A path is either open or a single closed loop, never both.
		if (open == closed || closed && sketch.Loops!.Count != 1)
		{
			Error($"{label}: the path sketch must hold either a \"path\" (open) or one loop (closed).");
			return null;
		}
		// The closed flag tells Chain whether the pieces must meet end to start. The number of
		// pieces returned is what the swept blend rule counts.
		var pieces = FbGeometry.Chain(open ? sketch.Path : sketch.Loops![0].Segments, closed, out var reason);
		if (pieces == null)
		{
			Error($"{label}: the path in {part.Path}: {reason}.");
			return null;
		}
		return pieces;
	}

	/// <summary>
	/// The views that parts and paths may be drawn in. Sweeps take their profiles from the separate
	/// profile view instead.
	/// </summary>
	static readonly string[] ModelViews = { "front", "side", "top" };

	/// <summary>
	/// Formats with at most two decimals and a '.' separator whatever the culture: 12.5 stays
	/// '12.5', 1.236 becomes '1.24' and 40.0 becomes '40'. Degrees are formatted the same way.
	/// </summary>
	public static string Mm(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
}
