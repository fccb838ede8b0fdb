// Stand-in for Nancy.Serialization.JsonNet, which the package registry does not serve.
// Only the members that mideDor calls; the work is handed on to Newtonsoft.Json.
using System.IO;
using Nancy.ModelBinding;
using Newtonsoft.Json;

namespace Nancy.Serialization.JsonNet
{
    public class JsonNetBodyDeserializer : IBodyDeserializer
    {
        private readonly JsonSerializer serializer;

        public JsonNetBodyDeserializer(JsonSerializer serializer)
        {
            this.serializer = serializer;
        }

        public bool CanDeserialize(string contentType, BindingContext context)
        {
            return JsonContentType.Matches(contentType);
        }

        public object Deserialize(string contentType, Stream bodyStream, BindingContext context)
        {
            return serializer.Deserialize(new StreamReader(bodyStream), context.DestinationType);
        }
    }
}
