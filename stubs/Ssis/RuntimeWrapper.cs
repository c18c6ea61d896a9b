// Stand-in for the SSIS runtime's COM interfaces (Microsoft.SqlServer.Dts.Runtime.Wrapper): the
// flat file connection and its columns, as plain classes with only the members ssisGen calls.
using System.Collections.Generic;

namespace Microsoft.SqlServer.Dts.Runtime.Wrapper
{
    public enum DataType
    {
        /// <summary>
        /// Only DT_STR is defined here, while the SSIS enum has a member for each data flow type.
        /// </summary>
        DT_STR
    }

    public interface IDTSName100
    {
        string Name { get; set; }
    }

    public class IDTSConnectionManagerFlatFile100
    {
        public string RowDelimiter { get; set; }
        public int HeaderRowsToSkip { get; set; }
        public string TextQualifier { get; set; }
        public string Format { get; set; }
        public string HeaderRowDelimiter { get; set; }
        public bool ColumnNamesInFirstDataRow { get; set; }
        public int CodePage { get; set; }
        public IDTSConnectionManagerFlatFileColumns100 Columns { get; } = new IDTSConnectionManagerFlatFileColumns100();
    }

    public class IDTSConnectionManagerFlatFileColumns100 : List<IDTSConnectionManagerFlatFileColumn100>
    {
        public IDTSConnectionManagerFlatFileColumn100 Add()
        {
            IDTSConnectionManagerFlatFileColumn100 column = new IDTSConnectionManagerFlatFileColumn100();
            Add(column);
            return column;
        }
    }

    public class IDTSConnectionManagerFlatFileColumn100 : IDTSName100
    {
        public string Name { get; set; }
        public DataType DataType { get; set; }
        public int ColumnWidth { get; set; }
        public int MaximumWidth { get; set; }
        public string ColumnDelimiter { get; set; }
        public string ColumnType { get; set; }
        public bool TextQualified { get; set; }
    }
}
