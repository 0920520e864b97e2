using System;
using System.Collections.Generic;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Enums;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Settings;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;

using RazorEngine;
using RazorEngine.Templating;
using RazorEngine.Configuration;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services
{
    /// <summary>
    /// Implements generation of text from template and passed model. 
    /// </summary>
    internal sealed class RazorRunnerService : IRazorRunnerService
    {
        private readonly object _syncLock = new object();

        private IRazorEngineService _engine;

        public IRazorEngineService Engine
        {
            get
            {
                // Double-checked lazy creation: the outer check skips the lock once the engine
                // exists, and the inner check stops two threads racing past the outer check from
                // both creating an engine.
                if (_engine == null)
                {
                    lock (_syncLock)
                    {
                        if (_engine == null)
                        {
                            _engine = RazorEngineService.Create();
                        }
                    }
                }

                return _engine;
            }
            set
            {
                _engine = value;
            }
        }

        /// <summary>
        /// Updates the razor assembly reference.
        /// </summary>
        /// <param name="brarovoApiAssemblyToUse">The brarovo api assembly to use.</param>
        /// <param name="allowedAssembliesReferences">The allowed assemblies.</param>
        public void UpdateRazorAssemblyReference(string brarovoApiAssemblyToUse, IEnumerable<string> allowedAssembliesReferences)
        {
            // Replaces the engine outright, so templates compiled or cached by the previous engine
            // are no longer reachable through this service.
            _engine = RazorEngineService.Create(new TemplateServiceConfiguration
            {
                ReferenceResolver = new ExternalAssemblyReferenceResolver(brarovoApiAssemblyToUse, allowedAssembliesReferences)
            });
        }

        /// <summary>
        /// Runs the compile.
        /// </summary>
        /// <param name="template">The template.</param>
        /// <param name="model">The model.</param>
        /// <returns></returns>
        public string RunCompile(string template, object model)
        {
            // A null model gives a null model type, which the engine receives as a dynamic model.
            var modelType = model?.GetType();

            // Types with no namespace, such as anonymous types declared outside any namespace, are
            // passed as a null model type so the engine does not try to reference them by name.
            return _engine.Run(template, (modelType != null && modelType.Namespace != null) ? modelType : null, model);
        }

        /// <summary>
        /// Compiles the specified template.
        /// </summary>
        /// <param name="template">The template.</param>
        /// <param name="key">The key.</param>
        /// <param name="modelType">Type of the model.</param>
        public void Compile(string template, string key, Type modelType)
        {
            // Reads the field directly, not the lazy property, so calling this before an engine
            // exists throws rather than creating one.
            _engine.Compile(template, key, modelType);
        }
    }
}
