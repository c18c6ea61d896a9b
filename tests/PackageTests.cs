/*
 * Checks what PackageGenerator and SsisHelper make from a request: the flat file columns and their
 * delimiters, the destination's table and column mapping, and how mapping data types and row
 * separators shape the flat file connection. The first test makes the destination table through
 * SqlHelper, generates the package, and reads the saved XML back. It then generates again after
 * pointing one mapping at a column the table lacks. The other tests build the flat file connection
 * alone on an empty Package, without any database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SqlServer.Dts.Runtime;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;
using Xunit;

namespace ssisGen
{
    // Needs the SQL Server stand-in that stubs/start.sh starts, and MONO_IOMAP=all for the save path.
    public class PackageTests
    {
        static Mapping Map(string source, string target, string datatype)
        {
            return new Mapping { SrcColumnName = source, TrgColumnName = target, Datatype = datatype };
        }

        [Fact]
        public void PackageLoadsEveryMappingIntoItsTargetColumn()
        {
            // A fresh folder and a GUID file name keep runs apart, because the .dtsx is saved
            // beside FilePath and the table is named after FileName, so a reused name would find a
            // table that an earlier run made.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            RequestMetadata request = new RequestMetadata
            {
                FieldQualifier = "",
                FieldDelimiter = ",",
                RowSeparator = "CRLF",
                FileName = "package_" + Guid.NewGuid().ToString("N"),
                FilePath = Path.Combine(folder, "in.csv"),
                Mappings = new List<Mapping> { Map("no", "order_no", "int"), Map("customer", "customer", "varchar"), Map("at", "ordered_at", "datetime") }
            };

            // The table has to exist before generation, because the destination's external columns
            // are read from the database.
            SqlHelper.CreateDestinationTable(request);
            PackageGenerator.GenerateSsisPackage(request);

            XElement package = XElement.Load(Path.Combine(folder, request.FileName + ".dtsx"));
            XElement[] fileColumns = package.Descendants("FlatFile").Elements("Column").ToArray();
            Assert.Equal(new[] { "no", "customer", "at" }, fileColumns.Select(c => (string)c.Attribute("Name")));
            Assert.All(fileColumns, c => Assert.Equal("false", (string)c.Attribute("TextQualified")));
            // Each column but the last ends with the field delimiter, and the last one ends with
            // the CRLF row delimiter.
            Assert.Equal(new[] { ",", ",", "\r\n" }, fileColumns.Select(c => (string)c.Attribute("ColumnDelimiter")));

            XElement destination = package.Descendants("Component").Single(c => (string)c.Attribute("Name") == "OLE DB Destination");
            Assert.Equal("[dbo].[" + request.FileName + "]",
                (string)destination.Elements("Property").Single(p => (string)p.Attribute("Name") == "OpenRowset").Attribute("Value"));
            // Each input column keeps its file column's name and is mapped to the external column
            // named by its target, for example at to ordered_at.
            Assert.Equal(new[] { "no>order_no", "customer>customer", "at>ordered_at" },
                destination.Descendants("InputColumn").Select(c => c.Attribute("Name").Value + ">" + (string)c.Attribute("ExternalColumn")));
            Assert.DoesNotContain("id", destination.Descendants("ExternalColumn").Select(c => (string)c.Attribute("Name")));

            // The table exists, so it keeps its columns and lacks this one, which stays unmapped.
            request.Mappings[2].TrgColumnName = "missing";
            // The same FileName is used, so this save replaces the first file at that path.
            PackageGenerator.GenerateSsisPackage(request);
            Assert.Equal(2, XElement.Load(Path.Combine(folder, request.FileName + ".dtsx")).Descendants("InputColumn").Count());
        }

        /// <summary>
        /// Each separator name stands for its characters: CRLF for carriage return and line feed,
        /// and CR and LF for one character each.
        /// </summary>
        [Theory]
        [InlineData("CRLF", "\r\n")]
        [InlineData("CR", "\r")]
        [InlineData("LF", "\n")]
        public void RowSeparatorSetsRowAndHeaderDelimiters(string rowSeparator, string delimiter)
        {
            IDTSConnectionManagerFlatFile100 flatFile = FlatFile(rowSeparator, Map("a", "a", "varchar"));

            Assert.Equal(delimiter, flatFile.RowDelimiter);
            Assert.Equal(delimiter, flatFile.HeaderRowDelimiter);
        }

        [Fact]
        public void IdentityAndIdMappingsAreLeftOutOfTheFileColumns()
        {
            IDTSConnectionManagerFlatFile100 flatFile = FlatFile("CRLF", Map("key", "key", "Identity"), Map("a", "a", "varchar"),
                Map("serial", "serial", "INT IDENTITY"), Map("ID", "row_id", "int"), Map("b", "b", "int"));

            // The mappings typed Identity or INT IDENTITY get no file column, nor does the one
            // whose source is ID, and a and b keep their order.
            Assert.Equal(new[] { "a", "b" }, flatFile.Columns.Select(c => c.Name));
        }

        static IDTSConnectionManagerFlatFile100 FlatFile(string rowSeparator, params Mapping[] mappings)
        {
            RequestMetadata request = new RequestMetadata { FieldDelimiter = ",", RowSeparator = rowSeparator, Mappings = mappings.ToList() };
            // An empty Package is enough, because the flat file settings are held in the returned
            // manager's InnerObject.
            return (IDTSConnectionManagerFlatFile100)SsisHelper.createFlatFileConnection(new Package(), request).InnerObject;
        }
    }
}
