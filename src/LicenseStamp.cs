/*
 * Stamps a downloaded copy's license code onto every type of a family and reads those stamps back
 * for reporting. Stamp writes an extensible storage entity, whose schema comes from GetSchema, and
 * also sets a string parameter when the type has a writable one, so either place can carry the
 * code. Read finds the schema without creating it and uses the parameter only when no entity code
 * is found. It returns only types that carry a code, sorted by family name and then type name.
 * Stamp changes elements, so its caller needs an open transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ExtensibleStorage = Autodesk.Revit.DB.ExtensibleStorage;

namespace JalvoBex.Revit
{
    // Stamps each family type with the website's license code, in two places:
    // an entity on the type and the type's "Gardanor License ID" text
    // parameter, if the family carries one. The rest of this file reads that
    // stamp back.

    /// <summary>Writes and reads the per-downloaded-copy identity.</summary>
    internal static class LicenseStamp
    {
        public const string ParameterName = "Gardanor License ID";

        /// <summary>
        /// Both Stamp and Read find the schema by this GUID, so changing it would leave codes
        /// already stamped under the old GUID unread by Read.
        /// </summary>
        private static readonly Guid SchemaId = new Guid("6F3C2A8E-91D4-4B7A-A2E5-3C8D1F0B7E64");

        private const string CodeField = "LicenseCode";
        private const string FirstCodeField = "FirstLicenseCode";
        private const string FamilyField = "WebsiteFamilyId";
        private const string StampedField = "Stamped";

        private static ExtensibleStorage.Schema GetSchema()
        {
            // Reuses a schema already registered in this session rather than building a second one
            // under the same GUID.
            ExtensibleStorage.Schema existing = ExtensibleStorage.Schema.Lookup(SchemaId);
            if (existing != null)
            {
                return existing;
            }

            ExtensibleStorage.SchemaBuilder builder = new ExtensibleStorage.SchemaBuilder(SchemaId);
            builder.SetSchemaName("GardanorLicense");
            builder.SetVendorId("ZENLEDOR");
            // Vendor access limits reading and writing these fields to an add-in whose vendor id
            // matches the one set above.
            builder.SetReadAccessLevel(ExtensibleStorage.AccessLevel.Vendor);
            builder.SetWriteAccessLevel(ExtensibleStorage.AccessLevel.Vendor);
            builder.SetDocumentation("JalvoBex download license code.");
            builder.AddSimpleField(CodeField, typeof(String));
            builder.AddSimpleField(FirstCodeField, typeof(String));
            builder.AddSimpleField(FamilyField, typeof(Int32));
            builder.AddSimpleField(StampedField, typeof(String));
            return builder.Finish();
        }

        /// <summary>Stamps the code onto every type of a placed family.</summary>
        public static void Stamp(
            Document document, Family family, string code, Int32 websiteFamilyId)
        {
            // A null family or a blank code writes nothing and raises no error.
            if (family == null || String.IsNullOrWhiteSpace(code))
            {
                return;
            }

            ExtensibleStorage.Schema schema = GetSchema();
            // One timestamp is taken per call and shared by all its types; the invariant culture
            // keeps the format the same on every locale.
            String now = DateTime.UtcNow.ToString(
                "yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture);

            foreach (ElementId id in family.GetFamilySymbolIds())
            {
                FamilySymbol type = document.GetElement(id) as FamilySymbol;
                if (type == null)
                {
                    continue;
                }

                try
                {
                    ExtensibleStorage.Entity existing = type.GetEntity(schema);
                    // Keeps the earliest code: if a type was stamped with A and is now stamped
                    // with B, Code becomes B and FirstCode stays A; on a first stamp both fields
                    // get the code.
                    String first = existing.IsValid() ? existing.Get<String>(FirstCodeField) : null;

                    // A fresh entity replaces any earlier one on the type, so each field must be
                    // set here or its old value is lost.
                    ExtensibleStorage.Entity entity = new ExtensibleStorage.Entity(schema);
                    entity.Set(CodeField, code);
                    entity.Set(FirstCodeField, String.IsNullOrEmpty(first) ? code : first);
                    entity.Set(FamilyField, websiteFamilyId);
                    entity.Set(StampedField, now);
                    type.SetEntity(entity);
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException)
                {
                    // The parameter below still records it.
                }

                // Runs whether or not the entity was written, so a failed SetEntity still leaves
                // the code in the text parameter when one exists.
                Parameter parameter = type.LookupParameter(ParameterName);
                if (parameter != null && !parameter.IsReadOnly &&
                    parameter.StorageType == StorageType.String)
                {
                    try
                    {
                        parameter.Set(code);
                    }
                    catch (Autodesk.Revit.Exceptions.ApplicationException)
                    {
                    }
                }
            }
        }

        /// <summary>Reads the stamp back from every type in the document.</summary>
        public static List<LicenseRecord> Read(Document document)
        {
            // Lookup, not GetSchema, so reading never registers a schema; in a session where none
            // is registered, entities are skipped and only the parameter is read.
            ExtensibleStorage.Schema schema = ExtensibleStorage.Schema.Lookup(SchemaId);
            List<LicenseRecord> records = new List<LicenseRecord>();

            foreach (FamilySymbol type in new FilteredElementCollector(document).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>())
            {
                LicenseRecord record = new LicenseRecord
                {
                    FamilyName = type.FamilyName,
                    TypeName = type.Name,
                };

                // Without an entity, FirstCode and Stamped stay null and WebsiteFamilyId stays 0.
                ExtensibleStorage.Entity entity = schema == null ? null : type.GetEntity(schema);
                if (entity != null && entity.IsValid())
                {
                    record.Code = entity.Get<String>(CodeField);
                    record.FirstCode = entity.Get<String>(FirstCodeField);
                    record.WebsiteFamilyId = entity.Get<Int32>(FamilyField);
                    record.Stamped = entity.Get<String>(StampedField);
                }

                // The text parameter, in case the entity is missing.
                String fromParameter = type.LookupParameter(ParameterName)
                    ?.AsString();
                // The entity's code wins; the parameter is used only when the entity gave no code.
                if (String.IsNullOrEmpty(record.Code) && !String.IsNullOrEmpty(fromParameter))
                {
                    record.Code = fromParameter;
                }

                // Types with no code in either place are left out.
                if (!String.IsNullOrEmpty(record.Code))
                {
                    records.Add(record);
                }
            }

            return records
                .OrderBy((LicenseRecord r) => r.FamilyName)
                .ThenBy((LicenseRecord r) => r.TypeName)
                .ToList();
        }
    }
}
