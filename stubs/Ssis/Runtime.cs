// Stand-in for the SSIS runtime (Microsoft.SqlServer.Dts.Runtime), a host program's API that no
// registry serves: only the members that ssisGen calls. The package is kept in memory and
// SaveToXml writes it as plain XML.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;

namespace Microsoft.SqlServer.Dts.Runtime
{
    public class Application
    {
        // The two pipeline components that this stand-in knows; another name throws.
        public Dictionary<string, PipelineComponentInfo> PipelineComponentInfos { get; } = new Dictionary<string, PipelineComponentInfo>
        {
            { "Flat File Source", new PipelineComponentInfo { CreationName = PipelineComponentInfo.FlatFileSource } },
            { "OLE DB Destination", new PipelineComponentInfo { CreationName = PipelineComponentInfo.OleDbDestination } }
        };

        public void SaveToXml(string fileName, Package package, object events)
        {
            // The events argument is ignored, where SSIS passes save errors and warnings to it.
            new XElement("Package", Attr("Name", package.Name),
                package.Connections.Select(Save),
                package.Executables.Cast<TaskHost>().Select(Save)).Save(fileName);
        }

        static XElement Save(ConnectionManager manager)
        {
            IDTSConnectionManagerFlatFile100 flatFile = manager.InnerObject as IDTSConnectionManagerFlatFile100;
            return new XElement("ConnectionManager", Attr("Name", manager.Name), Attr("ID", manager.ID),
                Attr("CreationName", manager.CreationName), Attr("ConnectionString", manager.ConnectionString),
                flatFile == null ? null : new XElement("FlatFile", Attr("Format", flatFile.Format),
                    Attr("RowDelimiter", flatFile.RowDelimiter), Attr("HeaderRowDelimiter", flatFile.HeaderRowDelimiter),
                    Attr("HeaderRowsToSkip", flatFile.HeaderRowsToSkip), Attr("ColumnNamesInFirstDataRow", flatFile.ColumnNamesInFirstDataRow),
                    Attr("TextQualifier", flatFile.TextQualifier), Attr("CodePage", flatFile.CodePage),
                    flatFile.Columns.Select(column => new XElement("Column", Attr("Name", column.Name),
                        Attr("DataType", column.DataType), Attr("ColumnWidth", column.ColumnWidth),
                        Attr("MaximumWidth", column.MaximumWidth), Attr("ColumnDelimiter", column.ColumnDelimiter),
                        Attr("ColumnType", column.ColumnType), Attr("TextQualified", column.TextQualified)))));
        }

        static XElement Save(TaskHost task)
        {
            MainPipe pipe = (MainPipe)task.InnerObject;
            return new XElement("Executable", Attr("Name", task.Name), Attr("CreationName", task.CreationName),
                Attr("DelayValidation", task.DelayValidation),
                pipe.ComponentMetaDataCollection.Select(Save),
                pipe.PathCollection.Select(path => new XElement("Path", Attr("ID", path.ID),
                    Attr("StartID", path.StartPoint.ID), Attr("EndID", path.EndPoint.ID))));
        }

        static XElement Save(IDTSComponentMetaData100 component)
        {
            return new XElement("Component", Attr("Name", component.Name), Attr("ComponentClassID", component.ComponentClassID),
                Attr("ValidateExternalMetadata", component.ValidateExternalMetadata),
                component.RuntimeConnectionCollection.Select(connection => new XElement("Connection",
                    Attr("ConnectionManagerID", connection.ConnectionManagerID))),
                component.Properties.Select(property => new XElement("Property", Attr("Name", property.Key), Attr("Value", property.Value))),
                component.OutputCollection.Select(output => new XElement("Output", Attr("ID", output.ID), Attr("Name", output.Name),
                    output.OutputColumnCollection.Select(column => new XElement("Column", Attr("ID", column.ID), Attr("Name", column.Name))))),
                component.InputCollection.Select(input => new XElement("Input", Attr("ID", input.ID), Attr("Name", input.Name),
                    input.ExternalMetadataColumnCollection.Select(column => new XElement("ExternalColumn",
                        Attr("ID", column.ID), Attr("Name", column.Name), Attr("DataType", column.DataType))),
                    input.InputColumnCollection.Select(column => new XElement("InputColumn", Attr("ID", column.ID),
                        Attr("LineageID", column.LineageID), Attr("Name", column.Name), Attr("UsageType", column.UsageType),
                        Attr("ExternalColumn", input.ExternalMetadataColumnCollection.Find(e => e.ID == column.ExternalMetadataColumnID)?.Name))))));
        }

        // A value the package does not hold is left out rather than written as text.
        static XAttribute Attr(string name, object value)
        {
            return value == null ? null : new XAttribute(name, value);
        }
    }

    public class PipelineComponentInfo
    {
        internal const string FlatFileSource = "Microsoft.FlatFileSource";
        internal const string OleDbDestination = "Microsoft.OLEDBDestination";

        public string CreationName { get; set; }
    }

    public class Package
    {
        public string Name { get; set; }
        public Executables Executables { get; } = new Executables();
        public Connections Connections { get; } = new Connections();
    }

    public class Executables : List<Executable>
    {
        // "STOCK:PipelineTask" is the Data Flow Task, whose inner object is the pipeline.
        public Executable Add(string moniker)
        {
            // Any moniker gets a pipeline as its inner object here, while SSIS makes the task that
            // the moniker names.
            TaskHost task = new TaskHost { CreationName = moniker, InnerObject = new MainPipe() };
            Add(task);
            return task;
        }
    }

    public class Connections : List<ConnectionManager>
    {
        public ConnectionManager Add(string connectionType)
        {
            ConnectionManager manager = new ConnectionManager
            {
                CreationName = connectionType,
                ID = Guid.NewGuid().ToString("B").ToUpperInvariant(),
                InnerObject = connectionType == "FLATFILE" ? new IDTSConnectionManagerFlatFile100() : null
            };
            Add(manager);
            return manager;
        }
    }

    public interface Executable
    {
    }

    public class TaskHost : Executable
    {
        public string Name { get; set; }
        public string CreationName { get; set; }
        public bool DelayValidation { get; set; }
        public object InnerObject { get; set; }
    }

    public class ConnectionManager
    {
        public string Name { get; set; }
        public string ID { get; set; }
        public string CreationName { get; set; }
        public string ConnectionString { get; set; }
        public object InnerObject { get; set; }
    }

    public static class DtsConvert
    {
        // There is no COM here: the manager itself serves as its runtime interface.
        public static ConnectionManager GetExtendedInterface(ConnectionManager connectionManager)
        {
            return connectionManager;
        }
    }
}
