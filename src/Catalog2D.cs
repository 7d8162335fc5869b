/*
 * Builds the 2D catalogue as one flat list the first time All is read, and keeps it after that.
 * Each shelf has a local helper that fixes its shelf, group, plan flag, size label, fit function,
 * style set and note, and then passes the item to AddItem. AddItem turns one drawing into one Item2D per
 * allowed style, and all of those items share a single lazily built, fitted figure. People and
 * vehicles are registered by AddPeople and AddVehicles, which receive AddItem as a delegate, so they add
 * to the same list that Build returns.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace JalvoBex.Revit;

// The 2D catalogue. Every item is its shape and nothing more, sized for the shelf it
// sits on, so each one got a single natural size out of the generator and is fitted to
// an exact one by scaling it. Eight shelves, so every kind of element has its own place
// in plan and in elevation.
internal static class Catalog2D
{
    /// <summary>
    /// Each item's Shelf holds one of these eight strings. The separator is an en dash, so any
    /// comparison against a shelf must use these constants rather than retyped text.
    /// </summary>
    public const string TreesPlan = "Trees – plan";
    public const string TreesElevation = "Trees – elevation";
    public const string ShrubsPlan = "Shrubs and grasses – plan";
    public const string ShrubsElevation = "Shrubs and grasses – elevation";
    public const string PeopleElevation = "People – elevation";
    public const string PeoplePlan = "People – plan";
    public const string VehiclesElevation = "Vehicles – elevation";
    public const string VehiclesPlan = "Vehicles – plan";

    // The shelves, in the order the list shows them.
    public static readonly string[] Shelves =
    {
        TreesPlan, TreesElevation, ShrubsPlan, ShrubsElevation,
        PeopleElevation, PeoplePlan, VehiclesElevation, VehiclesPlan,
    };

    // The styles each kind of element can come in.
    private static readonly Style2D[] Plants = { Style2D.Line, Style2D.Colour, Style2D.Realistic };
    /// <summary>
    /// People get a silhouette style instead of a realistic one, so no person item ever takes the
    /// picture path in Library2DCommand.
    /// </summary>
    private static readonly Style2D[] People = { Style2D.Line, Style2D.Colour, Style2D.Silhouette };
    /// <summary>
    /// Vehicles allow all four styles, so each vehicle drawing becomes four items.
    /// </summary>
    private static readonly Style2D[] Vehicles = { Style2D.Line, Style2D.Colour, Style2D.Silhouette, Style2D.Realistic };

    /// <summary>
    /// Stays null until All is first read; Build then fills it once and every later read returns
    /// the same list.
    /// </summary>
    private static List<Item2D> _all;

    /// <summary>
    /// The list comes back typed as read-only, so callers can't add to or reorder the shared
    /// catalogue through it.
    /// </summary>
    public static IReadOnlyList<Item2D> All => _all ?? (_all = Build());

    private static List<Item2D> Build()
    {
        // AddItem captures this list. AddItem is declared after the return statement, but as a local function
        // it can be called from anywhere in Build, including the helpers above it and the delegate
        // passed to AddPeople and AddVehicles.
        var list = new List<Item2D>();

        // --- Trees in plan, about six metres across at the canopy for a middling tree ---
        void add(string name, Func<Rng, Figure> draw, double size = 6000)
            => AddItem(TreesPlan, "Tree", true, name, "Canopy", size, draw, Plants2D.FitPlan, Plants, "The size is the canopy's width.");

        // With no size given, the helper uses 6000 mm. "Cloud canopy" gets DefaultSize 6000,
        // MinSize 1500 and MaxSize 24000, and it appears three times: once each in Line, Colour
        // and Realistic.
        add("Cloud canopy", Plants2D.CloudPlan);
        add("Branching canopy", Plants2D.BranchingPlan);
        // A size passed here replaces the helper's default and moves the range with it: 5000 gives
        // 1250 to 20000.
        add("Spiky canopy", Plants2D.SpikyPlan, 5000);
        add("Date palm", Plants2D.PalmPlan, 7000);
        add("Fan palm", Plants2D.FanPalmPlan, 5000);
        add("Conifer star", Plants2D.ConiferPlan, 4000);
        add("Leaf rosette", Plants2D.RosettePlan, 5000);
        add("Contour rings", Plants2D.RingsPlan, 6000);
        add("Clustered canopy", Plants2D.ClusterPlan, 7000);
        add("Leafy branches", Plants2D.LeafyBranchesPlan);
        add("Minimal circle", Plants2D.MinimalPlan, 5000);
        add("Scribble canopy", Plants2D.ScribblePlan);
        add("Big leaves", Plants2D.BigLeavesPlan, 3000);
        add("Fern fronds", Plants2D.FernPlan, 3000);
        add("Blossom tree", Plants2D.BlossomPlan, 5000);
        add("Autumn canopy", Plants2D.AutumnPlan);

        // --- Trees in elevation, sized by how tall they are ---
        void addTree(string name, Func<Rng, Figure> draw, double height)
            => AddItem(TreesElevation, "Tree", false, name, "Height", height, draw, Plants2D.FitHeight, Plants, "The size is the tree's height.");

        // Elevation trees have no default size, so each call states a height, and FitHeight scales
        // the figure to it.
        addTree("Round deciduous", Plants2D.RoundTreeElevation, 8000);
        addTree("Oval deciduous", Plants2D.OvalTreeElevation, 8500);
        addTree("Spreading tree", Plants2D.SpreadingTreeElevation, 7000);
        addTree("Cypress", Plants2D.CypressElevation, 10000);
        addTree("Tiered conifer", Plants2D.ConiferElevation, 9000);
        addTree("Weeping willow", Plants2D.WillowElevation, 8000);
        addTree("Multi-stem birch", Plants2D.BirchElevation, 9000);
        addTree("Bare winter tree", Plants2D.BareTreeElevation, 8000);
        addTree("Date palm", Plants2D.DatePalmElevation, 9000);
        addTree("Fan palm", Plants2D.FanPalmElevation, 11000);
        addTree("Young staked tree", Plants2D.YoungTreeElevation, 4000);
        addTree("Lombardy poplar", Plants2D.PoplarElevation, 14000);
        addTree("Stone pine", Plants2D.StonePineElevation, 10000);
        addTree("Olive tree", Plants2D.OliveElevation, 6000);
        addTree("Blossom tree", Plants2D.BlossomElevation, 6500);

        // --- Shrubs and grasses in plan, about 1.5 metres across ---
        void shrub(string name, Func<Rng, Figure> draw, double size = 1500, string sizeName = "Width")
            => AddItem(ShrubsPlan, "Shrub", true, name, sizeName, size, draw, Plants2D.FitPlan, Plants,
                 "The size is the " + sizeName.ToLowerInvariant() + ".");

        // sizeName defaults to "Width", and the note is built from it in lower case, giving "The
        // size is the width."
        shrub("Round shrub", Plants2D.ShrubPlan);
        shrub("Flowering shrub", Plants2D.FloweringShrubPlan);
        shrub("Grass tuft", Plants2D.GrassTuftPlan, 900);
        shrub("Agave", Plants2D.AgavePlan);
        // Passing "Length" changes only the label and the note. The patch is still fitted with
        // FitPlan, like the other plan shrubs.
        shrub("Ground cover patch", Plants2D.GroundCoverPlan, 3000, "Length");
        shrub("Hedge", Plants2D.HedgePlan, 3000, "Length");

        // --- Shrubs and grasses in elevation, sized by height, or by length for a hedge ---
        void shrubUp(string name, Func<Rng, Figure> draw, double size, bool byWidth = false)
            => AddItem(ShrubsElevation, "Shrub", false, name, byWidth ? "Length" : "Height", size, draw,
                 byWidth ? Plants2D.FitWidth : Plants2D.FitHeight, Plants,
                 byWidth ? "The size is the length." : "The size is the height.");

        // Without byWidth the shrub is fitted with FitHeight and labelled "Height".
        shrubUp("Round shrub", Plants2D.ShrubElevation, 1300);
        // byWidth true switches the fit to FitWidth, the label to "Length" and the note to match,
        // so this hedge's 3000 mm is its horizontal extent.
        shrubUp("Hedge", Plants2D.HedgeElevation, 3000, true);
        shrubUp("Ornamental grass", Plants2D.GrassElevation, 1300);
        shrubUp("Flowering shrub", Plants2D.FloweringShrubElevation, 1300);
        shrubUp("Cactus", Plants2D.CactusElevation, 3000);
        shrubUp("Yucca", Plants2D.YuccaElevation, 1200);

        // --- People, in elevation by height and in plan by width ---
        AddPeople(AddItem);

        // --- Vehicles, in elevation by length and in plan by length ---
        AddVehicles(AddItem);

        // The list holds 325 items: 16 plan trees, 15 elevation trees, 6 plan shrubs and 6
        // elevation shrubs at three styles each; 27 elevation people and 5 plan people at three
        // each; and 13 elevation and 12 plan vehicles at four each.
        return list;

        // One item, in each of the styles its picture can be drawn in.
        void AddItem(string shelf, string group, bool plan, string name, string sizeName,
               double size, Func<Rng, Figure> draw, Func<Figure, double, Figure> fit,
               Style2D[] styles, string note = null)
        {
            // One Lazy is shared by every style item of this drawing, so the drawing and fitting
            // run at most once, when Figure.Value is first read. The seed string keeps same-named
            // items apart: "Date palm" seeds as "Tree|True|Date palm" in plan and "Tree|False|Date
            // palm" in elevation.
            var figure = new Lazy<Figure>(() => fit(draw(new Rng($"{group}|{plan}|{name}")), size));

            foreach (var style in styles)
            {
                // Each style gets its own Item2D. MinSize and MaxSize are always a quarter and
                // four times the default; for 1780 mm that is 445 to 7120.
                list.Add(new Item2D
                {
                    Shelf = shelf, Group = group, Plan = plan, Name = name, Style = style,
                    SizeName = sizeName, DefaultSize = size, MinSize = size * 0.25, MaxSize = size * 4,
                    Figure = figure,
                    Note = note,
                });
            }
        }
    }

    // --- People ---

    private static void AddPeople(Action<string, string, bool, string, string, double, Func<Rng, Figure>, Func<Figure, double, Figure>, Style2D[], string> add)
    {
        // People elevations are fitted with People2D.Ground rather than one of the Plants2D fits.
        void elevation(string name, Func<Rng, Figure> draw, double height)
            => add(PeopleElevation, "Person", false, name, "Height", height, draw, People2D.Ground, People, "The size is the person's height.");

        // People plans reuse Plants2D.FitPlan, and the size is the overall width of the figure.
        void plan(string name, Func<Rng, Figure> draw, double width)
            => add(PeoplePlan, "Person", true, name, "Width", width, draw, Plants2D.FitPlan, People, "The size is the overall width.");

        // Elevations
        elevation("Man standing", People2D.ManStanding, 1780);
        elevation("Woman standing", People2D.WomanStanding, 1660);
        elevation("Man with briefcase", People2D.ManWalkingBriefcase, 1780);
        elevation("Woman with handbag", People2D.WomanWalkingHandbag, 1660);
        elevation("Walking with backpack", People2D.WalkingBackpack, 1780);
        elevation("Woman in coat", People2D.WomanInCoat, 1660);
        elevation("Jogger", People2D.Jogger, 1660);
        elevation("Child standing", People2D.ChildStanding, 1150);
        elevation("Child running", People2D.ChildRunning, 1150);
        elevation("Man with umbrella", People2D.Umbrella, 1780);
        elevation("Pushing a stroller", People2D.Stroller, 1660);
        elevation("Walking the dog", People2D.DogWalker, 1780);
        elevation("Elderly with cane", People2D.ElderlyCane, 1700);
        elevation("Sitting on a bench", People2D.SittingBench, 1660);
        elevation("Sitting on the ground", People2D.SittingGround, 1780);
        elevation("Cyclist", People2D.Cyclist, 1780);
        elevation("Wheelchair user", People2D.Wheelchair, 1780);
        elevation("Couple walking", People2D.CoupleWalking, 1780);
        elevation("Family", People2D.Family, 1780);
        elevation("Two people talking", People2D.Talking, 1780);
        elevation("Carrying a box", People2D.CarryingBox, 1780);
        elevation("Shopping bags", People2D.ShoppingBags, 1660);
        elevation("On the phone", People2D.OnThePhone, 1780);
        elevation("With skateboard", People2D.Skateboarder, 1650);
        elevation("Site worker", People2D.Worker, 1780);
        elevation("On crutches", People2D.Crutches, 1780);
        elevation("Woman in sun hat", People2D.SunHat, 1660);

        // Plans
        plan("Standing", People2D.PlanStanding, 610);
        plan("Walking", People2D.PlanWalking, 610);
        // A plan's width covers everything drawn, so two people side by side come to 1280 mm
        // instead of 610.
        plan("Couple", People2D.PlanCouple, 1280);
        plan("With umbrella", People2D.PlanUmbrella, 1150);
        plan("Group of three", People2D.PlanGroup, 1500);
    }

    // --- Vehicles ---

    private static void AddVehicles(Action<string, string, bool, string, string, double, Func<Rng, Figure>, Func<Figure, double, Figure>, Style2D[], string> add)
    {
        // Vehicle elevations are fitted with FitWidth, so the given length is the horizontal
        // extent from bumper to bumper.
        void elevation(string name, Func<Rng, Figure> draw, double length)
            => add(VehiclesElevation, "Vehicle", false, name, "Length", length, draw, Plants2D.FitWidth, Vehicles, "The size is the length.");

        // Vehicle plans are fitted with FitPlan, and the note tells the user the front points up.
        void plan(string name, Func<Rng, Figure> draw, double length)
            => add(VehiclesPlan, "Vehicle", true, name, "Length", length, draw, Plants2D.FitPlan, Vehicles, "The size is the length. The front points up.");

        // Elevations
        elevation("Sedan", Vehicles2D.Sedan, 4700);
        elevation("Hatchback", Vehicles2D.Hatchback, 4000);
        elevation("Station wagon", Vehicles2D.Wagon, 4800);
        elevation("SUV", Vehicles2D.Suv, 4700);
        elevation("Pickup truck", Vehicles2D.Pickup, 5300);
        elevation("Minivan", Vehicles2D.Minivan, 5000);
        elevation("Sports car", Vehicles2D.SportsCar, 4500);
        elevation("City car", Vehicles2D.CityCar, 2700);
        elevation("Delivery van", Vehicles2D.DeliveryVan, 5500);
        elevation("Box truck", Vehicles2D.BoxTruck, 7200);
        elevation("Bus", Vehicles2D.Bus, 12000);
        elevation("Motorcycle", Vehicles2D.Motorcycle, 2150);
        elevation("Bicycle", Vehicles2D.Bicycle, 1750);

        // Plans
        plan("Sedan", Vehicles2D.SedanPlan, 4700);
        plan("Hatchback", Vehicles2D.HatchbackPlan, 4000);
        plan("SUV", Vehicles2D.SuvPlan, 4700);
        plan("Pickup truck", Vehicles2D.PickupPlan, 5300);
        plan("Minivan", Vehicles2D.MinivanPlan, 5000);
        plan("Sports car", Vehicles2D.SportsCarPlan, 4500);
        plan("City car", Vehicles2D.CityCarPlan, 2700);
        plan("Delivery van", Vehicles2D.DeliveryVanPlan, 5500);
        plan("Box truck", Vehicles2D.BoxTruckPlan, 7200);
        plan("Bus", Vehicles2D.BusPlan, 12000);
        plan("Motorcycle", Vehicles2D.MotorcyclePlan, 2150);
        // Sizes are set per shelf and are independent of each other: the bicycle is 1800 mm in
        // plan but 1750 mm in elevation.
        plan("Bicycle", Vehicles2D.BicyclePlan, 1800);
    }
}
