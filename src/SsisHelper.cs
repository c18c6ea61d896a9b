using System;
using Microsoft.SqlServer.Dts.Runtime;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;

namespace ssisGen
{
    class SsisHelper
    {
        //create flat csv connection
        public static ConnectionManager createFlatFileConnection(Microsoft.SqlServer.Dts.Runtime.Package package , RequestMetadata requestMetadata)
        {
            // Connection string is the data file path; the delimiter and column settings below are
            // stored on this manager.
            ConnectionManager connectionManager = package.Connections.Add("FLATFILE");
            connectionManager.Name = "FlatFileConnection";
            connectionManager.ConnectionString = requestMetadata.FilePath ?? "";
            // Flat file connection (data rows)
            IDTSConnectionManagerFlatFile100 flatfile = (IDTSConnectionManagerFlatFile100)connectionManager.InnerObject;
            
            //stage 1 metadata population   

            //row delimitter
            flatfile.RowDelimiter = ((requestMetadata.RowSeparator.Equals("CRLF")) ? "\r\n" : (requestMetadata.RowSeparator.Equals("CR")) ? "\r" : "\n");
            Console.WriteLine("populated metadata: " +flatfile.RowDelimiter);
            // Header row  metadata config
            flatfile.HeaderRowsToSkip = 1;
            // A null qualifier is passed through unchanged here.
            flatfile.TextQualifier = requestMetadata.FieldQualifier;
            flatfile.Format = "Delimited";
            flatfile.HeaderRowDelimiter = ((requestMetadata.RowSeparator.Equals("CRLF")) ? "\r\n" : (requestMetadata.RowSeparator.Equals("CR")) ? "\r" : "\n");
            // Column names come from the mappings, so the header row is not read for names.
            flatfile.ColumnNamesInFirstDataRow = false;

            // Usually Windows CSV = 1252
            flatfile.CodePage = 1252; // Windows - ANSI

            // ---- Column Definitions ----
            // Note: Flat File CM uses IDTSConnectionManagerFlatFileColumn interface under Columns collection.

            // ----- create columns based on the mapping -----
            foreach (Mapping mapping in requestMetadata.Mappings)
            {
                // Identity and id columns are left out so the file column count excludes the
                // generated key; a null datatype or source name throws.
                if(mapping.Datatype.ToLower().Equals("identity") || (mapping.Datatype.ToLower().Equals("int identity")) || (mapping.SrcColumnName.ToLower().Equals("id")))
                {
                    continue;
                }
                // Every column is read as 255-wide text, and conversion is left to the
                // destination.
                IDTSConnectionManagerFlatFileColumn100 col = flatfile.Columns.Add();
                col.DataType = DataType.DT_STR;
                col.ColumnWidth = 255;   // width usually compat
                col.MaximumWidth = 255;  // optional
                // Every column but the last, which ends at the row delimiter below, ends at the field
                // delimiter.
                col.ColumnDelimiter = requestMetadata.FieldDelimiter;
                col.ColumnType = "Delimited";
                // A null qualifier counts as qualified, since only the empty string turns this
                // off.
                col.TextQualified = requestMetadata.FieldQualifier == "" ? false : true;   // quote fields with qualifier chars

                // Set column name in runtime header
                IDTSName100 colName = col as IDTSName100;
                // The package generator finds this column's mapping, and so its target column, by
                // this name.
                colName.Name = mapping.SrcColumnName;
            }
            if (flatfile.Columns.Count > 0)
                flatfile.Columns[flatfile.Columns.Count - 1].ColumnDelimiter = flatfile.RowDelimiter;

            return connectionManager;
        }

        public static ConnectionManager createOLEDBDestinationConn(Microsoft.SqlServer.Dts.Runtime.Package package, RequestMetadata requestMetadata)
        {
            ConnectionManager connectionManager = package.Connections.Add("OLEDB");
            connectionManager.Name = "OLE DB Destination";

            // Server and database are fixed and must match the SqlHelper connection, or the table
            // is created in one place and loaded in another.
            string oleDBCon = "Provider=SQLNCLI11;Data Source=db-server.example;" +
                           "Initial Catalog=ssisgen;Integrated Security=SSPI;";

            connectionManager.ConnectionString = oleDBCon;
            return connectionManager;

        }
    }
}
