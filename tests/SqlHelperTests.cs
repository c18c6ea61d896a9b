/*
 * Tests SqlHelper.CreateDestinationTable against a live database. The test builds a table from a
 * list of mappings and reads its columns back with a schema-only query, comparing each column's
 * name, type and identity flag with an expected list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Xunit;

namespace ssisGen
{
    // Needs the SQL Server stand-in that stubs/start.sh starts.
    public class SqlHelperTests
    {
        static List<string> ReadColumns(string table)
        {
            List<string> columns = new List<string>();
            using (SqlConnection connection = new SqlConnection("Data Source=db-server.example;Initial Catalog=ssisgen;Integrated Security=True"))
            using (SqlCommand command = new SqlCommand("SELECT * FROM [dbo].[" + table + "]", connection))
            {
                connection.Open();
                // SchemaOnly returns column metadata without reading any rows, so an empty table
                // works.
                using (SqlDataReader reader = command.ExecuteReader(CommandBehavior.SchemaOnly))
                {
                    DataTable schema = reader.GetSchemaTable();
                    for (int i = 0; i < reader.FieldCount; i++)
                        columns.Add(reader.GetName(i) + " " + reader.GetDataTypeName(i) + ((bool)schema.Rows[i]["IsIdentity"] ? " identity" : ""));
                }
            }
            return columns;
        }

        [Fact]
        public void DestinationTableHasIdThenMappingColumnsWithTheirTypes()
        {
            // A new GUID in "N" form (32 hex digits, no hyphens) gives each run its own table
            // name.
            RequestMetadata request = new RequestMetadata
            {
                FileName = "table_" + Guid.NewGuid().ToString("N"),
                Mappings = new List<Mapping>
                {
                    new Mapping { SrcColumnName = "a", TrgColumnName = "name", Datatype = "VARCHAR" },
                    new Mapping { SrcColumnName = "k", TrgColumnName = "key", Datatype = "identity" },
                    new Mapping { SrcColumnName = "b", TrgColumnName = "count", Datatype = "int" },
                    new Mapping { SrcColumnName = "c", TrgColumnName = "at", Datatype = "datetime" },
                    new Mapping { SrcColumnName = "d", TrgColumnName = "done", Datatype = "bit" },
                    new Mapping { SrcColumnName = "e", TrgColumnName = "note", Datatype = "text" }
                }
            };
            // The expected list shows "VARCHAR" and "text" read back as varchar, and "identity" as
            // a plain int.
            List<string> expected = new List<string> { "id int identity", "name varchar", "key int", "count int", "at datetime", "done bit", "note varchar" };

            SqlHelper.CreateDestinationTable(request);
            Assert.Equal(expected, ReadColumns(request.FileName));

            request.Mappings.RemoveAt(0);
            SqlHelper.CreateDestinationTable(request);
            // A second call on the same name, with a mapping removed, must still leave all seven
            // original columns.
            Assert.Equal(expected, ReadColumns(request.FileName));
        }
    }
}
