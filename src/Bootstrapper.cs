/*
 * Sets up the Nancy host. It registers an ExchangeSessionManager instance that is passed in from
 * outside into the application container, and turns any unhandled pipeline error into a JSON
 * ErrorResponse. It replaces the default serializers with Json.NET alone and limits response
 * processors to JsonHtmlProcessor and the view processor. Request bodies are bound only through
 * JSONRecordBodyDeserializer, and views are found as embedded resources under the "mideDor.Views"
 * namespace of the assembly that holds ExchangeModule.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Nancy;
using Nancy.Bootstrapper;
using Nancy.Diagnostics;
using Nancy.ModelBinding;
using Nancy.Responses;
using Nancy.Serialization.JsonNet;
using Nancy.TinyIoc;
using Nancy.ViewEngines;

namespace mideDor
{
    public class Bootstrapper : DefaultNancyBootstrapper
    {
        private readonly ExchangeSessionManager sessionManager;

        public Bootstrapper(ExchangeSessionManager sessionManager)
        {
            this.sessionManager = sessionManager;
        }

        protected override void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
        {
            // The hook runs after any earlier OnError items, and the response it returns is sent
            // to the client in place of Nancy's default error page.
            pipelines.OnError.AddItemToEndOfPipeline((context, exception) => ErrorResponse.FromException(exception));
            
            base.ApplicationStartup(container, pipelines);
        }
        
        protected override NancyInternalConfiguration InternalConfiguration
        {
            get
            {
                return NancyInternalConfiguration.WithOverrides(c => { 
                    // Clearing first leaves Json.NET as the only serializer, which
                    // JsonHtmlProcessor receives through its constructor.
                    c.Serializers.Clear();
                    c.Serializers.Insert(0, typeof(JsonNetSerializer) );
                    // Clearing removes Nancy's stock processors, so only these two can be picked
                    // during content negotiation.
                    c.ResponseProcessors.Clear();
                    c.ResponseProcessors.Add(typeof(JsonHtmlProcessor));
                    c.ResponseProcessors.Add(typeof(Nancy.Responses.Negotiation.ViewProcessor));
                    c.ViewLocationProvider = typeof(ResourceViewLocationProvider);
                });
            }
        }

        /// <summary>
        /// One static array serves every bootstrapper instance, and the getter never changes it.
        /// </summary>
        private static readonly Type[] bodyDeserializers = new[] { typeof(JSONRecordBodyDeserializer) };
        protected override IEnumerable<Type> BodyDeserializers
        {
            get
            {
                return bodyDeserializers;
            }
        }
        
        protected override void ConfigureApplicationContainer(TinyIoCContainer container)
        {
            base.ConfigureApplicationContainer(container);
            // The given instance itself is registered, so every module that resolves
            // ExchangeSessionManager shares the same object.
            container.Register(sessionManager);
            // RootNamespaces is static, so this mapping applies to the whole process and not just
            // this bootstrapper.
            ResourceViewLocationProvider.RootNamespaces.Add(Assembly.GetAssembly(typeof(ExchangeModule)), "mideDor.Views");
        }
        
        protected override DiagnosticsConfiguration DiagnosticsConfiguration
        {
            get { 
                return new DiagnosticsConfiguration { Password = "<diagnostics-password>" }; 
            }
        }
    }
}
