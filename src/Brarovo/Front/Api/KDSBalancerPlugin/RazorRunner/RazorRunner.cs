/*
 * Wraps the process-wide RazorEngine service. UpdateRazorAssemblyReference replaces Engine.Razor
 * with a new service whose reference resolver is built from the given assemblies. RunCompile and
 * Compile then use whichever service is current, so a replacement affects all later calls.
 */
using System;
using System.Collections.Generic;
using RazorEngine;
using RazorEngine.Configuration;
using RazorEngine.Templating;

namespace Brarovo.Front.Api.KDSBalancerPlugin.RazorRunner
{
    public static class RazorRunner
    {
        public static void UpdateRazorAssemblyReference(string brarovoApiAssemblyToUse, IEnumerable<string> allowedAssembliesReferences)
        {
            Engine.Razor = RazorEngineService.Create(new TemplateServiceConfiguration
            {
                ReferenceResolver = new ExternalAssemblyReferenceResolver(brarovoApiAssemblyToUse, allowedAssembliesReferences)
            });
        }

        public static string RunCompile(string template, object model)
        {
            Type modelType = model?.GetType();
            // A model whose type has no namespace, or a null model, is run with a null model type
            // instead of its own.
            return Engine.Razor.Run(template, modelType?.Namespace != null ? modelType : null, model);
        }

        public static void Compile(string template, string key, Type modelType)
        {
            // Compiles the template and stores it under key on the current service.
            Engine.Razor.Compile(template, key, modelType);
        }
    }
}
