/*
 * Runs a command that asks for a draft file, parses and validates it, and stops if any issue is an
 * error. It looks for a family template under Revit's template folder, trying the names
 * GardanorBuilder.TemplateNames gives for the draft's category, and lets the user pick an .rft file
 * if none is found. It asks where to save before any family document is created, so cancelling
 * costs no build work. GardanorBuilder fills the new document, which is saved only when at least
 * one part was built; on every other path the finally block closes it unsaved. The saved file is
 * then opened, and a summary joins the validator's warnings with the builder's counts and
 * problems.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace JalvoBex.Revit;

/// <summary>
/// <para>JalvoBex.Revit.GardanorBuilderCommand</para>
/// <para>Read a draft file and build it, as a parametric family, in place.</para>
/// <para>
/// The pipeline:
/// <code>
///   draft file  ->  FbDraft  ->  FbValidator.Check  ->  NewFamilyDocument  ->  GardanorBuilder
///                                                                            ->  SaveAs  ->  open
/// </code>
/// The draft is read and checked before any family document is created.
/// </para>
/// </summary>
[Transaction(TransactionMode.Manual)]
public class GardanorBuilderCommand : IExternalCommand
{
    internal const string Title = "GardanorBuilder";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // UIApplication: app.Application reaches the template path and document creation, and app
        // itself opens the finished file.
        var app = commandData.Application;

        // 1. Which draft.
        var picked = new OpenFileDialog
        {
            Title = "Choose a " + Title + " draft",
            Filter = "GardanorBuilder draft (*" + FbDraft.Extension + ")|*" + FbDraft.Extension
                     + "|JSON file (*.json)|*.json"
        };
        // ShowDialog returns bool?, so comparing with true treats both false and null (dialog
        // closed) as a cancel.
        if (picked.ShowDialog() != true)
        {
            return Result.Cancelled;
        }

        string draftPath = picked.FileName;

        // 2. Read and check.
        FbDraft draft;
        try
        {
            // Only the three exception kinds filtered below become a "could not be read" dialog;
            // any other exception leaves Execute unhandled.
            draft = FbDraft.Parse(File.ReadAllText(draftPath, Encoding.UTF8));
        }
        catch (Exception ex) when (ex is FbDraftException or IOException or UnauthorizedAccessException)
        {
            TaskDialog.Show(Title, "The draft could not be read.\n\n" + ex.Message);
            return Result.Failed;
        }

        // Issues may be errors or warnings; only errors block the build, and the full list is
        // passed on to the summary.
        var issues = FbValidator.Check(draft);
        var errors = issues.Where(i => i.IsError).ToList();

        if (errors.Count > 0)
        {
            ShowList("Fix the draft first",
                $"{errors.Count} problem(s) in {Path.GetFileName(draftPath)}:",
                errors.Select(e => e.Message));
            // Cancelled rather than Failed: the draft was read, but the user has to edit it before
            // it can be built.
            return Result.Cancelled;
        }

        // 3. Which Revit template to build on.
        string template = FindTemplate(app.Application.FamilyTemplatePath,
                                       GardanorBuilder.TemplateNames(draft.Category));

        // Null when the template folder is unset or missing, or when no listed name matches any
        // file beneath it.
        if (template == null)
        {
            TaskDialog.Show(Title,
                "Revit's " + draft.Category + " family template wasn't found on this PC. "
                + "Choose a family template (.rft) to build on.");

            var pick = new OpenFileDialog { Title = "Choose a family template", Filter = "Family template (*.rft)|*.rft" };
            if (pick.ShowDialog() != true)
            {
                return Result.Cancelled;
            }

            template = pick.FileName;
        }

        // 4. Where to save. Before the model is built, so a cancel costs nothing.
        var save = new SaveFileDialog
        {
            Title = "Save the new family",
            Filter = "Revit family (*.rfa)|*.rfa",
            DefaultExt = ".rfa",
            FileName = draft.Name + ".rfa",
            InitialDirectory = Path.GetDirectoryName(draftPath)
        };
        // Asked before NewFamilyDocument, so a cancel here leaves no document to close.
        if (save.ShowDialog() != true)
        {
            return Result.Cancelled;
        }

        // 5. Build. If anything fails part-way, close without saving and say why.
        Document family;
        try
        {
            // From here on a family document exists, and every path out must close it.
            family = app.Application.NewFamilyDocument(template);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex)
        {
            TaskDialog.Show(Title, "Revit could not start a family from the template.\n\n" + ex.Message);
            return Result.Failed;
        }

        // The finally block reads this flag to close the document unsaved on each early return or
        // handled exception; it is set only after SaveAs and Close both succeed.
        bool saved = false;
        GardanorBuilder builder;
        try
        {
            builder = new GardanorBuilder(family, draft);
            builder.Run();

            // Returning here still runs the finally block, which closes the empty document without
            // saving it.
            if (builder.PartsBuilt == 0)
            {
                // Never save an empty family.
                ShowList("Nothing was built",
                    "Revit could not build any part of this draft.", builder.Problems);
                return Result.Failed;
            }

            // OverwriteExistingFile lets the user's confirmed choice in the save dialog replace an
            // existing .rfa.
            family.SaveAs(save.FileName, new SaveAsOptions { OverwriteExistingFile = true });
            // The in-memory family is closed, and the saved file is reopened below as a
            // project-visible document.
            family.Close(false);
            saved = true;
        }
        catch (System.InvalidOperationException ex)
        {
            TaskDialog.Show(Title, ex.Message);
            return Result.Failed;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Autodesk.Revit.Exceptions.ApplicationException)
        {
            TaskDialog.Show(Title, "The family could not be built or saved. "
                + "If a family with that name is open in Revit, close it and try again.\n\n" + ex.Message);
            return Result.Failed;
        }
        finally
        {
            if (!saved)
            {
                family.Close(false);
            }
        }

        // 6. Open it, and say what happened.
        app.OpenAndActivateDocument(save.FileName);
        // Since no errors remained, issues holds only warnings, and they are shown next to the
        // builder's own problems.
        ShowSummary(builder, draft, issues, save.FileName);

        return Result.Succeeded;
    }

    private static void ShowSummary(GardanorBuilder builder, FbDraft draft, List<FbIssue> warnings, string savedAs)
    {
        var lines = new StringBuilder();

        // Counts every part the draft declares, so "3 of 5" shows how many the builder skipped.
        int total = draft.AllParts.Count();
        lines.AppendLine($"Parts built: {builder.PartsBuilt} of {total}");

        foreach (string name in builder.Built)
        {
            lines.AppendLine("  • " + name);
        }

        lines.AppendLine();
        lines.AppendLine($"Parameters: {draft.AllParameters.Count()}. Dimensions: {builder.Dimensions}. Faces locked to planes: {builder.Locks}"
            + (builder.LockFailures > 0 ? $" ({builder.LockFailures} could not be locked)" : "")
            + ". Void cuts: " + builder.Cuts + ".");
        // Flex results appear only when the builder recorded any, so the heading is never printed
        // alone.
        if (builder.FlexResults.Count > 0)
        {
            lines.AppendLine();
            lines.AppendLine("Flex check (each size tried 20% bigger and smaller, then put back):");
            foreach (string r in builder.FlexResults)
            {
                lines.AppendLine("  • " + r);
            }
        }

        // Warnings come first, then builder problems, capped at 12 entries; with 20 notes the
        // dialog lists 12 and adds "…and 8 more."
        var notes = warnings.Select(w => w.Message).Concat(builder.Problems).ToList();
        if (notes.Count > 0)
        {
            lines.AppendLine();
            lines.AppendLine("Look at these:");
            foreach (string n in notes.Take(12))
            {
                lines.AppendLine("  • " + n);
            }
            if (notes.Count > 12)
            {
                lines.AppendLine($"  • …and {notes.Count - 12} more.");
            }
        }

        new TaskDialog(Title)
        {
            MainInstruction = "Built " + Path.GetFileName(savedAs),
            MainContent = lines.ToString().TrimEnd()
        }.Show();
    }

    private static void ShowList(string heading, string intro, IEnumerable<string> lines)
    {
        var list = lines.ToList();
        // The cap is 15 here; with 18 lines the body shows 15 bullets and then "…and 3 more."
        string body = intro + "\n\n" + string.Join("\n", list.Take(15).Select(l => "• " + l));
        if (list.Count > 15)
        {
            body += $"\n• …and {list.Count - 15} more.";
        }

        new TaskDialog(Title) { MainInstruction = heading, MainContent = body }.Show();
    }

    /// <summary>
    /// The first template, anywhere under the family-template folder, whose file name is
    /// one of <paramref name="names"/>.
    /// </summary>
    internal static string FindTemplate(string folder, IEnumerable<string> names)
    {
        // Names are tried in order, so an earlier name wins even if a later one sits higher in the
        // folder tree; a folder that can't be read for one name is skipped and the next name is
        // tried.
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
        {
            return null;
        }

        foreach (string name in names)
        {
            try
            {
                string found = Directory.EnumerateFiles(folder, name, SearchOption.AllDirectories).FirstOrDefault();
                if (found != null)
                {
                    return found;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        return null;
    }
}
