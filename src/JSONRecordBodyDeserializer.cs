/*
 * Binds JSON request bodies by deserializing the stream with Json.NET directly into the binding
 * context's destination type. When that type is a collection, the result is copied by reflection
 * into a new instance of the same type, calling its public Add once per element. It is the only
 * body deserializer the bootstrapper registers.
 */
using System;
using System.Collections;
using System.Dynamic;
using System.IO;
using System.Reflection;
using Nancy.ModelBinding;
using Nancy.Serialization.JsonNet;
using Nancy.Extensions;
using Newtonsoft.Json;

namespace mideDor
{
    /// <summary>
    /// Listing IBodyDeserializer again makes this class's public Deserialize the interface
    /// implementation, so Nancy calls it and not the base version. CanDeserialize is still
    /// inherited.
    /// </summary>
    class JSONRecordBodyDeserializer : JsonNetBodyDeserializer, Nancy.ModelBinding.IBodyDeserializer
    {
        private readonly JsonSerializer serializer;
        
        public JSONRecordBodyDeserializer()
        : this(JsonSerializer.CreateDefault())
        {
        }
        
        public JSONRecordBodyDeserializer(JsonSerializer serializer)
        : base(serializer)
        {
            this.serializer = serializer;
        }
        
        public object Deserialize(string contentType, Stream bodyStream, BindingContext context)
        {
            // contentType is not checked here, so accepting or rejecting the media type is left to
            // the inherited CanDeserialize.
            object item = serializer.Deserialize(new StreamReader(bodyStream), context.DestinationType);
            
            if (context.DestinationType.IsCollection()) {
                return ConvertCollection(item, context.DestinationType, context);
            }
            
            return item;
        }
        
        private static object ConvertCollection(object items, Type destinationType, BindingContext context)
        {
            // The destination type needs a public parameterless constructor and a single public
            // instance Add method, or the reflection calls throw.
            object list = Activator.CreateInstance(destinationType);
            
            MethodInfo add = destinationType.GetMethod("Add", BindingFlags.Public | BindingFlags.Instance);
            
            foreach (object item in (IEnumerable) items) {
                add.Invoke(list, new object[] { item });
            }
            
            return list;
        }
    }
}
