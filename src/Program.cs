/*
 * Runs one request end to end: it takes the request file path from the first argument, parses the
 * JSON into request metadata, creates the destination table, then builds and saves the SSIS
 * package. It prints a message and stops when the argument is missing or the file does not exist.
 */
using System;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using Microsoft.SqlServer.Dts.Runtime;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;
using System.Runtime.Remoting.Messaging;
using Microsoft.SqlServer.Server;
using System.Runtime.Remoting.Metadata;
using System.IO;

namespace ssisGen
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length == 0) { Console.WriteLine("Path is missing"); return; }
            string filePath = args[0];
            if (!File.Exists(filePath)) { Console.WriteLine("Request file not found: " + filePath); return; }

            RequestMetadata requestMetadata = RequestParser.extractMetadata(filePath);

            Console.WriteLine(string.Format("Request : {0}", requestMetadata));


            //Create Destination Table if not exists
            SqlHelper.CreateDestinationTable(requestMetadata);



            //Generate a SSIS package
            PackageGenerator.GenerateSsisPackage(requestMetadata);


            Console.ReadKey();


        }
    }
}
