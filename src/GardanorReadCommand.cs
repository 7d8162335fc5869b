/*
 * Reads Revit family documents without changing them, and writes a JSON draft and a text report
 * for each one. Execute picks the source. If the active document is a family, the user can read it
 * or switch to choosing .rfa files; otherwise the file picker opens at once. Each family goes
 * through ReadOne, which runs the reader, validates the draft, writes both files and returns one
 * summary line. All the summary lines are shown together in a single dialog at the end.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace JalvoBex.Revit
{
    /// <summary>
    /// ReadOnly mode lets the command read the model but not start transactions on it.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class GardanorReadCommand : IExternalCommand
    {
        const string Title = "GardanorBuilder: Read family";

        /// <summary>
        /// Returns Cancelled whenever the user dismisses a dialog. Otherwise it returns Succeeded,
        /// even if every file failed, because failures become lines in the results dialog.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var app = commandData.Application;
            var active = app.ActiveUIDocument?.Document;

            // With no active document, or a project document, control skips straight to the file
            // picker.
            if (active != null && active.IsFamilyDocument)
            {
                var choice = new TaskDialog(Title)
                {
                    MainInstruction = "Which family do you want to read?",
                    MainContent = "Each family is saved as a GardanorBuilder draft (.fbdraft.json), with a report (.read-report.txt) of how it was modelled. The families aren't changed."
                };
                choice.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Read the open family, " + active.Title);
                choice.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Choose .rfa files…");

                var picked = choice.Show();
                if (picked == TaskDialogResult.CommandLink1)
                {
                    // An unsaved family has no PathName, so the user is asked for a folder. A
                    // saved one gets its files beside its .rfa.
                    string folder = string.IsNullOrEmpty(active.PathName) ? AskFolder(active.Title) : Path.GetDirectoryName(active.PathName);
                    if (folder == null)
                        return Result.Cancelled;
                    ShowResults(new[] { ReadOne(active, folder) });
                    return Result.Succeeded;
                }
                // Closing the dialog without picking a link cancels; the second link falls through
                // to the file picker.
                if (picked != TaskDialogResult.CommandLink2)
                    return Result.Cancelled;
            }

            var dialog = new OpenFileDialog
            {
                Title = "Choose the families to read",
                Filter = "Revit family (*.rfa)|*.rfa",
                Multiselect = true
            };
            if (dialog.ShowDialog() != true)
                return Result.Cancelled;

            // Holds one line per chosen path, in the order the picker returns them.
            var results = new List<string>();
            foreach (string path in dialog.FileNames)
            {
                // It may already be open. The user's own copy must not be opened a second time or closed afterwards.
                var opened = app.Application.Documents.Cast<Document>()
                    .FirstOrDefault(d => string.Equals(d.PathName, path, StringComparison.OrdinalIgnoreCase));
                var family = opened;
                try
                {
                    // Opens the file only when no open document has the same path, compared
                    // case-insensitively.
                    family = family ?? app.Application.OpenDocumentFile(path);
                    if (!family.IsFamilyDocument)
                    {
                        results.Add(Path.GetFileName(path) + ": not a family.");
                        // The continue still runs the finally block, so a non-family document
                        // opened here gets closed.
                        continue;
                    }
                    results.Add(ReadOne(family, Path.GetDirectoryName(path)));
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException ex)
                {
                    results.Add(Path.GetFileName(path) + ": Revit couldn't open it. " + ex.Message);
                }
                finally
                {
                    // Closes only documents this loop opened itself, and false discards any
                    // changes instead of saving them.
                    if (opened == null && family != null)
                        family.Close(false);
                }
            }
            ShowResults(results);
            return Result.Succeeded;
        }

        // Returns a line for the results dialog: what was read, and where the files were saved.
        static string ReadOne(Document family, string folder)
        {
            // Strips any extension from the title, so "Door.rfa" gives "Door". This name is used
            // for both output files.
            string name = Path.GetFileNameWithoutExtension(family.Title);
            GardanorReader reader;
            FbDraft draft;
            try
            {
                reader = new GardanorReader(family, name);
                draft = reader.Read();
            }
            catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException || ex is InvalidOperationException)
            {
                return name + ": couldn't be read. " + ex.Message;
            }
            // Validation runs before writing so the report can list the issues. Errors only change
            // the summary text; the files are written either way.
            var issues = FbValidator.Check(draft);

            // Files with these names in the folder are overwritten.
            string draftPath = Path.Combine(folder, name + ".fbdraft.json");
            string reportPath = Path.Combine(folder, name + ".read-report.txt");
            // The false argument writes UTF-8 without a byte order mark.
            var utf8 = new UTF8Encoding(false);
            try
            {
                File.WriteAllText(draftPath, FbRead.ToIndentedJson(draft), utf8);
                // If this write fails after the draft was written, the draft stays on disk and the
                // error line is returned.
                File.WriteAllText(reportPath, Report(family, draft, reader, issues), utf8);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return $"{name}: the draft couldn't be saved in {folder}. {ex.Message}";
            }

            int errors = issues.Count(i => i.IsError);
            // With 3 parts, 2 skipped items and 1 error, the line reads "Door: 3 part(s) read, 2
            // thing(s) left out, 1 problem(s) to fix before it builds. Saved in " followed by the
            // folder.
            return $"{name}: {draft.AllParts.Count()} part(s) read, {reader.Skipped.Count} thing(s) left out" +
                (errors > 0 ? $", {errors} problem(s) to fix before it builds" : "") + ". Saved in " + folder;
        }

        /// <summary>
        /// Builds the report in a fixed order: header, part notes, counts, one line per parameter,
        /// then the skipped items, notes and validation sections.
        /// </summary>
        static string Report(Document family, FbDraft draft, GardanorReader reader, List<FbIssue> issues)
        {
            var text = new StringBuilder();
            text.AppendLine($"GardanorBuilder: Read family — {draft.Name}");
            text.AppendLine($"File: {(string.IsNullOrEmpty(family.PathName) ? "(not saved)" : family.PathName)}");
            text.AppendLine($"Read on: {DateTime.Now:yyyy-MM-dd HH:mm}, Revit {family.Application.VersionNumber}");
            text.AppendLine($"Category: {draft.Category}");
            text.AppendLine();
            text.AppendLine($"Parts read: {draft.AllParts.Count()}");
            foreach (string note in reader.PartNotes)
                text.AppendLine("  • " + note);
            text.AppendLine();
            text.AppendLine($"Parameters: {draft.AllParameters.Count()}. Reference planes: {draft.AllPlanes.Count()}. " +
                $"Labelled or EQ dimensions: {draft.AllDimensions.Count()}. Faces locked to planes: {reader.Locks}.");
            // Shows a numeric Value through FbValidator.Mm, otherwise Text if present. A formula
            // is appended after either, for example "Width (Length, instance) = … formula: …".
            foreach (var p in draft.AllParameters)
                text.AppendLine($"  • {p.Name} ({p.Kind}{(p.Instance ? ", instance" : "")})" +
                    (p.Value.HasValue ? " = " + FbValidator.Mm(p.Value.Value) : p.Text != null ? " = " + p.Text : "") +
                    (p.Formula != null ? "   formula: " + p.Formula : ""));

            Section(text, "Left out of the draft", reader.Skipped);
            Section(text, "Also good to know", reader.Notes);
            Section(text, "What Build family would say about this draft", issues.Select(i => (i.IsError ? "Problem: " : "Note: ") + i.Message));
            return text.ToString();
        }

        static void Section(StringBuilder text, string heading, IEnumerable<string> lines)
        {
            // Materialises the lines once, so a lazy sequence such as the issues projection is
            // evaluated only one time.
            var list = lines.ToList();
            // An empty section is left out completely, heading included.
            if (list.Count == 0)
                return;
            text.AppendLine();
            text.AppendLine(heading + ":");
            foreach (string line in list)
                text.AppendLine("  • " + line);
        }

        /// <summary>
        /// Only the folder of the chosen file is used, since ReadOne names the files from the
        /// family title. Returns null when the user cancels.
        /// </summary>
        static string AskFolder(string name)
        {
            var dialog = new SaveFileDialog
            {
                Title = "Save the draft",
                Filter = "GardanorBuilder draft (*.fbdraft.json)|*.fbdraft.json",
                FileName = Path.GetFileNameWithoutExtension(name) + ".fbdraft.json"
            };
            if (dialog.ShowDialog() != true)
                return null;
            return Path.GetDirectoryName(dialog.FileName);
        }

        static void ShowResults(IEnumerable<string> lines)
        {
            new TaskDialog(Title)
            {
                MainInstruction = "Finished reading",
                MainContent = string.Join("\n\n", lines) + "\n\nOpen a draft in the GardanorBuilder editor on the website to see it, or send the draft and report to whoever is improving GardanorBuilder."
            }.Show();
        }
    }
}
