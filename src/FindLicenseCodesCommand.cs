/*
 * Read-only Revit command that gets the stamped types from LicenseStamp.Read and shows them in a
 * task dialog. At most MaxShown entries are listed, followed by a count of the rest, and a command
 * link copies the listed text to the clipboard. When no project is open it cancels; when no codes
 * are found it reports that and still succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace JalvoBex.Revit
{
    /// <summary>
    /// Reads the license codes out of the open document.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class FindLicenseCodesCommand : IExternalCommand
    {
        /// <summary>
        /// With 55 records, 40 are listed and "And 15 more types." is added; the copied text is
        /// this same body, so it holds only those 40.
        /// </summary>
        private const Int32 MaxShown = 40;

        public Result Execute(
            ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // ActiveUIDocument is null when no document is open, and then document is null too.
            Document document = commandData.Application.ActiveUIDocument?.Document;
            if (document == null)
            {
                TaskDialog.Show("License codes", "Open a project first.");
                return Result.Cancelled;
            }

            List<LicenseRecord> records = LicenseStamp.Read(document);
            if (records.Count == 0)
            {
                TaskDialog.Show("License codes",
                    "No Gardanor license codes in this file.");
                return Result.Succeeded;
            }

            StringBuilder body = new StringBuilder();
            foreach (LicenseRecord record in records.Take(MaxShown))
            {
                body.Append(record.FamilyName).Append(" : ").Append(record.TypeName)
                    .Append("\n    ").Append(record.Code);
                // The first code is shown only when the type was restamped with a different code.
                if (!String.IsNullOrEmpty(record.FirstCode) && record.FirstCode != record.Code)
                {
                    body.Append(" (first: ").Append(record.FirstCode).Append(')');
                }
                // Zero means no entity value was read, as when the code came only from the
                // parameter.
                if (record.WebsiteFamilyId > 0)
                {
                    body.Append(" · website family ").Append(record.WebsiteFamilyId);
                }
                if (!String.IsNullOrEmpty(record.Stamped))
                {
                    body.Append(" · ").Append(record.Stamped);
                }
                body.Append('\n');
            }
            if (records.Count > MaxShown)
            {
                body.Append($"\nAnd {records.Count - MaxShown} more types.");
            }

            TaskDialog dialog = new TaskDialog("License codes");
            // Uses the full count, not the shown count: 1 gives "1 family type", 55 gives "55
            // family types".
            dialog.MainInstruction =
                $"{records.Count} family type{(records.Count == 1 ? "" : "s")} with a license code";
            dialog.MainContent = body.ToString();
            dialog.FooterText =
                "Search a code in the website's admin, under Downloads, to see who downloaded that copy.";
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Copy the list");

            if (dialog.Show() == TaskDialogResult.CommandLink1)
            {
                Clipboard.SetText(body.ToString());
            }

            return Result.Succeeded;
        }
    }
}
