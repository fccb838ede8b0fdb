// Stand-in for Nancy.Serialization.JsonNet, which the package registry does not serve.
// Only the members that mideDor calls; the work is handed on to Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Nancy.Serialization.JsonNet
{
    public class JsonNetSerializer : ISerializer
    {
        private readonly JsonSerializer serializer = JsonSerializer.CreateDefault();

        public bool CanSerialize(string contentType)
        {
            return JsonContentType.Matches(contentType);
        }

        public IEnumerable<string> Extensions
        {
            get { yield return "json"; }
        }

        public void Serialize<TModel>(string contentType, TModel model, Stream outputStream)
        {
            using (var writer = new StreamWriter(outputStream))
            {
                serializer.Serialize(writer, model);
            }
        }
    }

    internal static class JsonContentType
    {
        // application/json, text/json and vendor types such as application/vnd.x+json, with or without parameters.
        public static bool Matches(string contentType)
        {
            if (string.IsNullOrEmpty(contentType))
            {
                return false;
            }
            string type = contentType.Split(';')[0].Trim();
            return type.Equals("application/json", StringComparison.OrdinalIgnoreCase)
                || type.Equals("text/json", StringComparison.OrdinalIgnoreCase)
                || type.EndsWith("+json", StringComparison.OrdinalIgnoreCase);
        }
    }
}
