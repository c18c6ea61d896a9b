/*
 * Checks that a JSON request file is read into RequestMetadata and printed by its ToString, and
 * that Main with no arguments prints only that the path is missing. Tests run one at a time
 * because the last one redirects Console.Out.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

// Program and the package test write to Console, which the usage test reads.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ssisGen
{
    public class RequestTests
    {
        [Fact]
        public void RequestFileIsReadAndPrinted()
        {
            string path = Path.GetTempFileName();
            // The keys mix snake_case with filePath, and the qualifier value is a single double
            // quote character.
            File.WriteAllText(path, "{\"field_qualifier\":\"\\\"\",\"field_delimiter\":\";\",\"row_separator\":\"CR\",\"file_name\":\"orders\"," +
                "\"filePath\":\"/data/orders.csv\",\"mappings\":[{\"src_column_name\":\"no\",\"trg_column_name\":\"order_no\",\"datatype\":\"int\"}]}");

            RequestMetadata request = RequestParser.extractMetadata(path);

            Assert.Equal("orders", request.FileName);
            Assert.Equal("/data/orders.csv", request.FilePath);
            // ToString prints a src and a trg line for each mapping, with the data type in
            // parentheses, and leaves out the file name and path.
            Assert.Equal("FieldQualifier: \"\nFieldDelimiter: ;\nRowSeparator: CR\nMappings:\n src: no\n trg: order_no (int)\n\n", request.ToString());
        }

        [Fact]
        public void NoArgumentPrintsPathIsMissing()
        {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                // Main is not public, so it is called by reflection with an empty argument array.
                typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Equal("Path is missing" + Environment.NewLine, output.ToString());
        }
    }
}
