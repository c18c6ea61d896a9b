/*
 * Creates the destination table in SQL Server from the request's mappings, skipping creation when
 * a dbo table of that name already exists. The script adds an identity id column first, then one
 * column per mapping, named after its target column, with a type picked from the mapping's
 * datatype name. The script runs over one connection opened from a connection string fixed in code
 * that uses Windows integrated security.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

namespace ssisGen
{
    class SqlHelper
    {
        // Builds CREATE TABLE script dynamically from request metadata
        static string destinationTableQuery(List<Mapping> mappings, string TableName)
        {
            // The table name appears twice: as a string literal in the existence check, where
            // single quotes are doubled, and as a bracketed identifier, where closing brackets are
            // doubled; O'Brien]x becomes 'O''Brien]x' and [O'Brien]]x].
            string tableLiteral = (TableName ?? "").Replace("'", "''");
            string tableIdentifier = (TableName ?? "").Replace("]", "]]");
            StringBuilder createQuery = new StringBuilder();
            createQuery.Append($@"
                IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES 
                     WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = '{tableLiteral}')
                BEGIN
                    CREATE TABLE [dbo].[{tableIdentifier}] ([id] INT IDENTITY(1,1), ");

            int count = mappings.Count();
            foreach (var mapping in mappings)
            {
                string columnName = (mapping.TrgColumnName ?? "").Replace("]", "]]");
                string dataType;
                switch (mapping.Datatype.ToLower())
                {
                    case "varchar":
                        dataType = "VARCHAR(255)";
                        break;
                    // SQL Server allows one identity column per table, and id is it, so this one
                    // is a plain INT.
                    case "identity":
                    case "int":
                        dataType = "INT";
                        break;
                    case "datetime":
                        dataType = "DATETIME";
                        break;
                    case "bit":
                        dataType = "BIT";
                        break;
                    // Unknown datatype names fall back to VARCHAR(255), the same as varchar.
                    default:
                        dataType = "VARCHAR(255)";
                        break;
                }

                // count holds the columns still to write, so only the last column has no trailing
                // comma; with three mappings, count goes 3, 2, 1 and commas follow the first two.
                string delimiter = count > 1 ? "," : "";
                createQuery.Append("[" + columnName + "] " + dataType + delimiter);
                count--;
            }

            createQuery.AppendLine("    );");
            createQuery.AppendLine("END");


            Console.WriteLine("Target Table Creation: " + createQuery.ToString());

            return createQuery.ToString();
        }

        //Executes the create-table query against the DB
        public static void CreateDestinationTable(RequestMetadata request)
        {
            string connectionString = "Data Source=db-server.example;Initial Catalog=ssisgen;Integrated Security=True;Trusted_Connection=Yes";
            string createTableQuery = destinationTableQuery(request.Mappings, request.FileName);

            SqlConnection connection = new SqlConnection(connectionString);
            try
            {
                connection.Open();
                SqlCommand command = new SqlCommand(createTableQuery, connection);
                command.ExecuteNonQuery();
                Console.WriteLine("Destination table created successfully");
                connection.Close();
            }
            catch (SqlException ex)
            {
                // Both handlers wrap the failure in a plain Exception carrying the original
                // message; Main does not catch it, so the run stops before package generation.
                throw new Exception("Failed to create Destination table: " + ex.Message);
            }
            catch (Exception mainex)
            {
                throw new Exception("Failed to create Destination table: " + mainex.Message);
            }
            finally
            {
                // Dispose runs whether or not the command succeeded, while Close inside the try
                // runs only on success.
                connection.Dispose();
            }
        }
    }
}
