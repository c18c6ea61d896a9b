/*
 * Reads the whole request file as text and deserializes it into request metadata with Json.NET.
 */
using Newtonsoft.Json;
using System;
using System.IO;


namespace ssisGen
{
    class RequestParser
    {

        public static RequestMetadata extractMetadata(String RequestFilePath)
        {
            String Request = File.ReadAllText(RequestFilePath);


            return JsonConvert.DeserializeObject<RequestMetadata>(Request);

        }
    }

}
