using Microsoft.SqlServer.Dts.Runtime;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.IO;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;

namespace ssisGen
{
    class PackageGenerator
    {
        public static void GenerateSsisPackage(RequestMetadata requestMetadata)
        {
            Console.WriteLine("====== SSIS Generation Started ======");

            // 1) Create application and package objects
            Application app = new Application();                                 // SSIS runtime context
            // Package name falls back to empty when FileName is null, but the save path still
            // concatenates FileName directly.
            Microsoft.SqlServer.Dts.Runtime.Package package = new Microsoft.SqlServer.Dts.Runtime.Package();  // Package container
            package.Name = requestMetadata.FileName ?? "" ;

            // 2) Add the Data Flow Task (Pipeline task) to the package
            Executable exec = package.Executables.Add("STOCK:PipelineTask");     // STOCK:PipelineTask = Data Flow Task
            TaskHost taskHost = (TaskHost)exec;                                  // Wrap Executable as TaskHost to configure
            taskHost.Name = "DFT component";     // Give DFT component some recognizable name
            // Delays validation to run time, since the destination table may not exist when the
            // package is built.
            taskHost.DelayValidation = true;

            // 3) Get access to the pipeline MainPipe inside the task
            // This is the actual data flow metadata container (sources, components, connections, etc.)
            MainPipe dataFlow = taskHost.InnerObject as MainPipe;


            // //// SOURCE COMPONENT : FLATFILE COMPONENT //////////////////////////////////////
            
            //* create connection manager
            ConnectionManager flatFileCM = SsisHelper.createFlatFileConnection(package, requestMetadata);


            // Add a Flat File Source component into the data flow
            // Equivalent to dragging "Flat File Source" onto the design surface
            IDTSComponentMetaData100 flatFileSource = dataFlow.ComponentMetaDataCollection.New();
            // Throws if no Flat File Source component is registered on this machine.
            flatFileSource.ComponentClassID = app.PipelineComponentInfos["Flat File Source"].CreationName;
            // External metadata is not checked against the file at design time.
            flatFileSource.ValidateExternalMetadata = false;

            // Instantiate the component wrapper
            CManagedComponentWrapper flatFileWrapper = flatFileSource.Instantiate();
            // Must run before connections are set, because it creates the runtime connection slot
            // used at index 0.
            flatFileWrapper.ProvideComponentProperties();

            // Attach the Flat File Connection Manager to this component
            // DtsConvert.GetExtendedInterface is required — SSIS needs InterfaceID hints 
            // to cast CM -> IDTSRuntimeConnection100.
            flatFileSource.RuntimeConnectionCollection[0].ConnectionManager = DtsConvert.GetExtendedInterface(flatFileCM);
            // The extended interface and the ID are both assigned; the ID is what is persisted
            // when saved.
            flatFileSource.RuntimeConnectionCollection[0].ConnectionManagerID = flatFileCM.ID;
            flatFileSource.Name = "Flat File Source";

            // Reinitializing builds output columns from the connection manager columns, so the
            // flat file columns must exist first.
            flatFileWrapper.AcquireConnections(null);
            flatFileWrapper.ReinitializeMetaData();
            flatFileWrapper.ReleaseConnections();
            Console.WriteLine("Flat File Source Created");


            ////  DESTINATION : OLE DB DESTINATION //////////////////////////////////////

            // * create connection manager
            ConnectionManager destinationTableCM = SsisHelper.createOLEDBDestinationConn(package, requestMetadata);

            //use of ole db destination
            IDTSComponentMetaData100 oleDestination = dataFlow.ComponentMetaDataCollection.New();
            oleDestination.ComponentClassID = app.PipelineComponentInfos["OLE DB Destination"].CreationName;
            oleDestination.ValidateExternalMetadata = false;

            CManagedComponentWrapper oleDstWrapper = oleDestination.Instantiate();
            oleDstWrapper.ProvideComponentProperties();
            oleDestination.Name = "OLE DB Destination";


            // Guards against a component exposing no runtime connection slot; without one the
            // destination stays unconnected.
            if(oleDestination.RuntimeConnectionCollection.Count > 0)
            {
                // connect to OLE DB
                oleDestination.RuntimeConnectionCollection[0].ConnectionManager = DtsConvert.GetExtendedInterface(destinationTableCM);
                oleDestination.RuntimeConnectionCollection[0].ConnectionManagerID = destinationTableCM.ID;
            }

            // AccessMode 3 selects fast load from a table or view name given in OpenRowset.
            oleDstWrapper.SetComponentProperty("AccessMode", 3);
            // Zero commits the whole load as one batch.
            oleDstWrapper.SetComponentProperty("FastLoadMaxInsertCommitSize", 0);
            // The table that SqlHelper created, named after FileName.
            oleDstWrapper.SetComponentProperty("OpenRowset", "[dbo].[" + (requestMetadata.FileName ?? "").Replace("]", "]]") + "]");  // target table
            oleDstWrapper.SetComponentProperty("FastLoadOptions", "TABLOCK,CHECK_CONSTRAINTS");
            oleDstWrapper.SetComponentProperty("FastLoadKeepIdentity", false);
            oleDstWrapper.SetComponentProperty("FastLoadKeepNulls", false);

            IDTSPath100 path = dataFlow.PathCollection.New();
            // The path must exist before reinitializing, so the destination input has a virtual
            // input built from the source output.
            path.AttachPathAndPropagateNotifications(flatFileSource.OutputCollection[0], oleDestination.InputCollection[0]);

            oleDstWrapper.AcquireConnections(null);
            // Reads the target table columns into external metadata; needs the database to be
            // reachable at generation time.
            oleDstWrapper.ReinitializeMetaData();
            oleDstWrapper.ReleaseConnections();

            IDTSInput100 destInput = oleDestination.InputCollection[0];
            IDTSVirtualInput100 virtIn = destInput.GetVirtualInput();
            IDTSInputColumnCollection100 inputCols = destInput.InputColumnCollection;
            IDTSExternalMetadataColumnCollection100 extCols = destInput.ExternalMetadataColumnCollection;

            IDTSOutputColumnCollection100 flatFileOutputCols = flatFileSource.OutputCollection[0].OutputColumnCollection;

            // strip the id column from destination metadata so it is not mapped
            foreach (IDTSExternalMetadataColumn100 v in extCols)
            {
                // Matched without regard to case, so "ID" and "Id" are removed too; the loop stops
                // after the first match because the collection just changed.
                if (v.Name.Equals("id", StringComparison.OrdinalIgnoreCase))
                {
                    extCols.RemoveObjectByID(v.ID);
                    break;
                }
            }

            // Map columns by name
            foreach (IDTSOutputColumn100 outCol in flatFileOutputCols)
            {
                // Skipped so the identity column is filled by the database.
                if (outCol.Name.ToLower().Equals("id")) continue;
                // The external column is the target column of the mapping this source column comes from,
                // or null where the table lacks it; the collection's indexer throws for a missing name.
                string trgColumnName = requestMetadata.Mappings.First(m => m.SrcColumnName == outCol.Name).TrgColumnName;
                IDTSExternalMetadataColumn100 extCol = extCols.Cast<IDTSExternalMetadataColumn100>().FirstOrDefault(c => c.Name == trgColumnName);
                if (extCol != null)
                {
                    // Marking a column read only creates the input column, which is then looked up
                    // by the source lineage ID.
                    virtIn.SetUsageType(outCol.ID, DTSUsageType.UT_READONLY);
                    IDTSInputColumn100 inputCol = inputCols.GetInputColumnByLineageID(outCol.ID);

                    if (inputCol != null)
                    {
                        oleDstWrapper.MapInputColumn(destInput.ID, inputCol.ID, extCol.ID);
                    }
                }
            }

            // With FilePath "C:\data\in.csv" and FileName "orders" this saves to
            // "C:\data\orders.dtsx"; a null FilePath throws.
            string outputPath = Path.GetDirectoryName(requestMetadata.FilePath) + "\\" + requestMetadata.FileName + ".dtsx";
            app.SaveToXml(outputPath, package, null);
            Console.WriteLine("Package saved to: " + outputPath);


        }
    }
}
