/*
 * Wraps Nancy's JsonProcessor but claims an exact model match for Record models when no view name
 * has been set, whatever media type was requested. Such records are therefore written as JSON even
 * when a browser asks for HTML. Every other model gets JsonProcessor's own match result.
 */
using System;
using System.Collections.Generic;
using Nancy;
using Nancy.Responses.Negotiation;

namespace mideDor
{
    class JsonHtmlProcessor : IResponseProcessor
    {
        private readonly JsonProcessor processor;

        public JsonHtmlProcessor(IEnumerable<ISerializer> serializers)
        {
            this.processor = new JsonProcessor(serializers);
        }

        public ProcessorMatch CanProcess(MediaRange requestedMediaRange, object model, NancyContext context)
        {
            var match = processor.CanProcess(requestedMediaRange, model, context);
            
            // A view name means the route asked for a view, so only then is the decision left to
            // normal negotiation.
            if (model is Record && context.NegotiationContext.ViewName == null)
            {
                return new ProcessorMatch { ModelResult = MatchResult.ExactMatch, RequestedContentTypeResult = MatchResult.DontCare };
            }
            
            return match;
        }

        public IEnumerable<Tuple<string, MediaRange>> ExtensionMappings
        {
            get { return processor.ExtensionMappings; }
        }

        public Response Process(MediaRange requestedMediaRange, dynamic model, NancyContext context)
        {
            return processor.Process(requestedMediaRange, model, context);
        }
    }
}
