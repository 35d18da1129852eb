/*
 * Builds an AddDataProfile with two schemas, writes it as XML to a temporary file or to a string,
 * and reads it into a new profile. Describe then flattens the read profile into lines covering the
 * options, each schema's connection details, dictionary, overrides and mapped classes, which are
 * compared as one list. A second test reads the same file more than once to check how duplicate
 * schemas are merged. xUnit creates a new instance for each test, so every test gets its own file
 * path, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Gis.Map.Platform.DataExchange;
using Autodesk.Map.IM.Collections.Generic;
using Autodesk.Map.IM.Exchange.AddData.Framework;
using OSGeo.FDO.Filter;
using Xunit;
using static Autodesk.Map.IM.Exchange.AddData.Tests.HostFixture;

namespace Autodesk.Map.IM.Exchange.AddData.Tests
{
    /// <summary>
    /// Profiles written as XML and read back, as the host saves and loads them.
    /// </summary>
    public class ProfileXmlTests : IDisposable
    {
        /// <summary>
        /// The filter is compared after Filter.Parse, so the expected line uses the parsed form,
        /// not this raw text.
        /// </summary>
        private const string ClassFilter = "NAME LIKE 'M%' AND (CLASS_ID IN (1, 2) OR NOT WIDTH IS NULL) AND GEOM INTERSECTS GeomFromText('POINT (1 2)')";

        /// <summary>
        /// The Guid makes the path unique per instance, so tests never share a file.
        /// </summary>
        private readonly string path = Path.Combine(Path.GetTempPath(), "AddDataProfile-" + Guid.NewGuid().ToString("N") + ".xml");

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void WrittenProfileReadsBackWithItsOptionsSchemasAndMappings(bool throughFile)
        {
            AddDataProfile profile = NewProfile();
            var read = new AddDataProfile();

            if (throughFile)
            {
                // Read from a file, each schema's profile name is the file path; read from a
                // string, it is the name passed in.
                profile.WriteXml(this.path);
                read.ReadXml(this.path);
            }
            else
            {
                read.ReadXml("profile", profile.GetXmlAsString());
            }

            string name = throughFile ? this.path : "profile";
            // The values after the round trip: the provider "OSGeo.SQLite.1.0" comes back as
            // "OSGeo.SQLite", and the connection id comes back as the connection string. Entries
            // with an empty value (Blank, 4326) and the OWNERS class without a target are absent.
            // The expression property has an empty source name.
            Assert.Equal(new[]
            {
                "Validate=True PreviewForExtract=False ClosedSet=True Reinitialize=False KeepSchematic=True",
                name + " OSGeo.SQLite|File=roads.sqlite;UseFdoMetadata=TRUE|File=roads.sqlite;UseFdoMetadata=TRUE|" + typeof(GisFileSource).FullName + "|Default>IndustryModelSchema|dictionary UserName=me|cs 32632=UTM84-33N|reverse False",
                "  ROADS>WA_ROAD filter " + Filter.Parse(ClassFilter),
                "    NAME>NAME ",
                "    >DOUBLE_WIDTH WIDTH * 2",
                "  reverse WA_ROAD>ROADS filter ",
                "    NAME>NAME ",
                name + " OSGeo.SDF|File=b.sdf|File=b.sdf||Default>IndustryModelSchema|dictionary |cs |reverse True",
            }, Describe(read));
        }

        [Fact]
        public void ReadingTheSameProfileAgainReplacesItsDuplicates()
        {
            NewProfile().WriteXml(this.path);
            var read = new AddDataProfile();

            // Reading the same file a second time replaces the two schemas instead of adding them
            // again.
            read.ReadXml(this.path);
            read.ReadXml(this.path);
            Assert.Equal(2, read.Count);

            // With true as the second argument, the two read schemas are added to the two already
            // held.
            read.ReadXml(this.path, true);
            Assert.Equal(4, read.Count);
        }

        public void Dispose()
        {
            // File.Delete does not throw when the file does not exist, which covers tests that
            // never wrote it.
            File.Delete(this.path);
        }

        private static AddDataProfile NewProfile()
        {
            // These three options are set to true; PreviewForExtract and ReinitializeTopology keep
            // their defaults, which read back as False.
            var profile = new AddDataProfile { Validate = true, ClosedSetForFdoFeatureSource = true, KeepSchematicGeometry = true };

            var mapping = MapSchema("Default",
                MapClass("ROADS", "WA_ROAD", ClassFilter, P("NAME", "NAME"), E("DOUBLE_WIDTH", "WIDTH * 2")),
                MapClass("OWNERS", null, null));

            var reverse = new MappingSchema { SourceSchemaName = "IndustryModelSchema", TargetSchemaName = "Default" };
            reverse.MappingClasses.Add(MapClass("WA_ROAD", "ROADS", null, P("NAME", "NAME")));

            // The empty override for 4326 is the entry that does not survive the round trip.
            var overrides = new HashMap<string, string> { { "32632", "UTM84-33N" }, { "4326", "" } };
            var roadsSchema = new AddDataProfileSchema("p", "id", mapping, overrides, "File=roads.sqlite;UseFdoMetadata=TRUE")
            {
                ProviderName = "OSGeo.SQLite.1.0",
                DataSource = typeof(GisFileSource).FullName,
                IsMergeBackSource = true,
                ReverseMappingSchema = reverse,
                IsReverseMappingDefault = false,
            };
            roadsSchema.ConnectionDictionary.Add("UserName", "me");
            roadsSchema.ConnectionDictionary.Add("Blank", "");
            profile.Add(roadsSchema);

            // The second schema has no data source and is not a merge-back source, so it has no
            // reverse classes.
            profile.Add(new AddDataProfileSchema("p", "id", MapSchema("Default"), null, "File=b.sdf") { ProviderName = "OSGeo.SDF" });
            return profile;
        }

        // The profile's options, then each schema: profile name, provider, connection id and
        // string, data source, schema names, dictionary, overrides, reverse default flag, and its
        // classes (reverse ones marked) with their filters and properties.
        private static List<string> Describe(AddDataProfile profile)
        {
            var lines = new List<string>
            {
                string.Format("Validate={0} PreviewForExtract={1} ClosedSet={2} Reinitialize={3} KeepSchematic={4}", profile.Validate,
                    profile.PreviewForExtract, profile.ClosedSetForFdoFeatureSource, profile.ReinitializeTopology, profile.KeepSchematicGeometry),
            };
            foreach (AddDataProfileSchema schema in profile)
            {
                lines.Add(string.Format("{0} {1}|{2}|{3}|{4}|{5}>{6}|dictionary {7}|cs {8}|reverse {9}", schema.ProfileName, schema.ProviderName,
                    schema.ConnectionId, schema.SafeConnectionString, schema.DataSource, schema.MappingSchema.SourceSchemaName, schema.MappingSchema.TargetSchemaName,
                    string.Join(",", schema.ConnectionDictionary.Select(kv => kv.Key + "=" + kv.Value)),
                    string.Join(",", schema.CsOverrides.Select(kv => kv.Key + "=" + kv.Value)), schema.IsReverseMappingDefault));
                DescribeClasses(schema.MappingSchema, "  ", lines);
                // Reverse classes are listed only for merge-back sources.
                if (schema.IsMergeBackSource)
                {
                    DescribeClasses(schema.ReverseMappingSchema, "  reverse ", lines);
                }
            }
            return lines;
        }

        private static void DescribeClasses(MappingSchema mapping, string prefix, List<string> lines)
        {
            foreach (MappingClass mappingClass in mapping.MappingClasses)
            {
                lines.Add(prefix + mappingClass.SourceClassName + ">" + mappingClass.TargetClassName + " filter " + mappingClass.Filter);
                // Each property is printed as source name, target name and then its expression,
                // indented under its class.
                lines.AddRange(mappingClass.MappingProperties.Select(p => "    " + p.SourcePropertyName + ">" + p.TargetPropertyName + " " + p.Expression));
            }
        }
    }
}
