// Stand-in for the SSIS data flow's COM interfaces (Microsoft.SqlServer.Dts.Pipeline.Wrapper), as
// plain classes with only the members ssisGen calls. The component wrapper acts as the Flat File
// Source or the OLE DB Destination, by the component's ComponentClassID.
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using Microsoft.SqlServer.Dts.Runtime;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;

namespace Microsoft.SqlServer.Dts.Pipeline.Wrapper
{
    public enum DTSUsageType
    {
        /// <summary>
        /// Only UT_READONLY exists here, while the SSIS enum also has UT_READWRITE and UT_IGNORED.
        /// </summary>
        UT_READONLY
    }

    // Gives every object of the data flow its own ID.
    static class Ids
    {
        static int last;

        internal static int Next()
        {
            return Interlocked.Increment(ref last);
        }
    }

    public class DtsCollection<T> : List<T> where T : new()
    {
        public T New()
        {
            T item = new T();
            Add(item);
            return item;
        }
    }

    public class MainPipe
    {
        public DtsCollection<IDTSComponentMetaData100> ComponentMetaDataCollection { get; } = new DtsCollection<IDTSComponentMetaData100>();
        public DtsCollection<IDTSPath100> PathCollection { get; } = new DtsCollection<IDTSPath100>();
    }

    public class IDTSComponentMetaData100
    {
        public string Name { get; set; }
        public string ComponentClassID { get; set; }
        public bool ValidateExternalMetadata { get; set; }
        public List<IDTSRuntimeConnection100> RuntimeConnectionCollection { get; } = new List<IDTSRuntimeConnection100>();
        public List<IDTSOutput100> OutputCollection { get; } = new List<IDTSOutput100>();
        public List<IDTSInput100> InputCollection { get; } = new List<IDTSInput100>();
        internal Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        public CManagedComponentWrapper Instantiate()
        {
            return new CManagedComponentWrapper(this);
        }
    }

    public class IDTSRuntimeConnection100
    {
        public ConnectionManager ConnectionManager { get; set; }
        public string ConnectionManagerID { get; set; }
    }

    public class IDTSOutput100
    {
        public int ID { get; } = Ids.Next();
        public string Name { get; set; }
        public IDTSOutputColumnCollection100 OutputColumnCollection { get; } = new IDTSOutputColumnCollection100();
    }

    public class IDTSOutputColumnCollection100 : List<IDTSOutputColumn100>
    {
    }

    public class IDTSOutputColumn100
    {
        public int ID { get; } = Ids.Next();
        public string Name { get; set; }
    }

    public class IDTSInput100
    {
        public int ID { get; } = Ids.Next();
        public string Name { get; set; }
        public IDTSInputColumnCollection100 InputColumnCollection { get; } = new IDTSInputColumnCollection100();
        public IDTSExternalMetadataColumnCollection100 ExternalMetadataColumnCollection { get; } = new IDTSExternalMetadataColumnCollection100();
        // The output that a path attached to this input.
        internal IDTSOutput100 Source { get; set; }

        public IDTSVirtualInput100 GetVirtualInput()
        {
            return new IDTSVirtualInput100(this);
        }
    }

    public class IDTSVirtualInput100
    {
        readonly IDTSInput100 input;

        internal IDTSVirtualInput100(IDTSInput100 input)
        {
            this.input = input;
        }

        // Makes an input column for the upstream output column whose ID is lineageID.
        public void SetUsageType(int lineageID, DTSUsageType usageType)
        {
            IDTSOutputColumn100 column = input.Source.OutputColumnCollection.First(c => c.ID == lineageID);
            input.InputColumnCollection.Add(new IDTSInputColumn100 { LineageID = lineageID, Name = column.Name, UsageType = usageType });
        }
    }

    public class IDTSInputColumnCollection100 : List<IDTSInputColumn100>
    {
        public IDTSInputColumn100 GetInputColumnByLineageID(int lineageID)
        {
            return Find(c => c.LineageID == lineageID);
        }
    }

    public class IDTSInputColumn100
    {
        public int ID { get; } = Ids.Next();
        public int LineageID { get; set; }
        public string Name { get; set; }
        public DTSUsageType UsageType { get; set; }
        public int ExternalMetadataColumnID { get; set; }
    }

    public class IDTSExternalMetadataColumnCollection100 : List<IDTSExternalMetadataColumn100>
    {
        public void RemoveObjectByID(int id)
        {
            RemoveAll(c => c.ID == id);
        }
    }

    public class IDTSExternalMetadataColumn100
    {
        public int ID { get; } = Ids.Next();
        public string Name { get; set; }
        public string DataType { get; set; }
    }

    public class IDTSPath100
    {
        public int ID { get; } = Ids.Next();
        internal IDTSOutput100 StartPoint { get; private set; }
        internal IDTSInput100 EndPoint { get; private set; }

        public void AttachPathAndPropagateNotifications(IDTSOutput100 output, IDTSInput100 input)
        {
            // This only records the two ends and links the input to its output, where SSIS also
            // notifies both components that the path was attached.
            StartPoint = output;
            EndPoint = input;
            input.Source = output;
        }
    }

    public class CManagedComponentWrapper
    {
        readonly IDTSComponentMetaData100 component;

        internal CManagedComponentWrapper(IDTSComponentMetaData100 component)
        {
            this.component = component;
        }

        bool IsSource
        {
            get { return component.ComponentClassID == PipelineComponentInfo.FlatFileSource; }
        }

        // One runtime connection slot, and one output for the source or one input for the destination.
        public void ProvideComponentProperties()
        {
            // Neither component gets an error output here, while the real Flat File Source and OLE
            // DB Destination each have one beside their main output or input.
            component.RuntimeConnectionCollection.Add(new IDTSRuntimeConnection100());
            if (IsSource)
                component.OutputCollection.Add(new IDTSOutput100 { Name = "Flat File Source Output" });
            else
                component.InputCollection.Add(new IDTSInput100 { Name = "OLE DB Destination Input" });
        }

        public void SetComponentProperty(string propertyName, object propertyValue)
        {
            component.Properties[propertyName] = propertyValue;
        }

        // Connections are opened by ReinitializeMetaData itself.
        public void AcquireConnections(object transaction)
        {
        }

        public void ReleaseConnections()
        {
        }

        // The source gets an output column per flat file column; the destination reads the columns of
        // its OpenRowset table from the database its connection manager names.
        public void ReinitializeMetaData()
        {
            ConnectionManager manager = component.RuntimeConnectionCollection[0].ConnectionManager;
            if (IsSource)
            {
                IDTSOutputColumnCollection100 outputColumns = component.OutputCollection[0].OutputColumnCollection;
                outputColumns.Clear();
                foreach (IDTSConnectionManagerFlatFileColumn100 column in ((IDTSConnectionManagerFlatFile100)manager.InnerObject).Columns)
                    outputColumns.Add(new IDTSOutputColumn100 { Name = column.Name });
                return;
            }

            DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = manager.ConnectionString };
            // This reads the schema through SqlClient after dropping the Provider key, where the
            // real destination goes through the OLE DB provider that the connection string names.
            builder.Remove("Provider");
            IDTSExternalMetadataColumnCollection100 externalColumns = component.InputCollection[0].ExternalMetadataColumnCollection;
            externalColumns.Clear();
            using (SqlConnection connection = new SqlConnection(builder.ConnectionString))
            using (SqlCommand command = new SqlCommand("SELECT * FROM " + component.Properties["OpenRowset"], connection))
            {
                connection.Open();
                using (SqlDataReader reader = command.ExecuteReader(CommandBehavior.SchemaOnly))
                    for (int i = 0; i < reader.FieldCount; i++)
                        externalColumns.Add(new IDTSExternalMetadataColumn100 { Name = reader.GetName(i), DataType = reader.GetDataTypeName(i) });
            }
        }

        public void MapInputColumn(int iInputID, int iInputColumnID, int iExternalMetadataColumnID)
        {
            IDTSInput100 input = component.InputCollection.First(i => i.ID == iInputID);
            input.InputColumnCollection.First(c => c.ID == iInputColumnID).ExternalMetadataColumnID = iExternalMetadataColumnID;
        }
    }
}
