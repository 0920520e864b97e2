using System;
using System.Collections.Generic;
using System.Linq;
using RazorEngine.Compilation;
using RazorEngine.Compilation.ReferenceResolver;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Utils
{
    /// <summary>
    /// Chooses the assemblies the print templates are compiled against, so that a template can use
    /// the host API types and the allowed libraries (Newtonsoft.Json) besides its model.
    /// </summary>
    public sealed class ExternalAssemblyReferenceResolver : IReferenceResolver
    {
        private readonly HashSet<string> _moduleNames;

        /// <summary>
        /// <inheritdoc cref="ExternalAssemblyReferenceResolver"/>
        /// </summary>
        /// <param name="brarovoApiAssemblyToUse">Manifest module file name of the host API assembly, e.g. "Brarovo.Front.Api.dll".</param>
        /// <param name="allowedAssembliesReferences">Manifest module file names of further assemblies the templates may use.</param>
        public ExternalAssemblyReferenceResolver(string brarovoApiAssemblyToUse, IEnumerable<string> allowedAssembliesReferences)
        {
            // Module file names are compared without regard to case, as file names on Windows are.
            _moduleNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (!string.IsNullOrWhiteSpace(brarovoApiAssemblyToUse))
            {
                _moduleNames.Add(brarovoApiAssemblyToUse);
            }

            foreach (var name in allowedAssembliesReferences ?? Enumerable.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(name))
                {
                    _moduleNames.Add(name);
                }
            }
        }

        /// <summary>
        /// Returns the loaded assemblies whose manifest module name is the host API or an allowed
        /// name, the plug-in assembly (the template models), the model type's assembly, the core
        /// framework assemblies and the engine's own <paramref name="includeAssemblies"/>, each once.
        /// An assembly that is not loaded yet is not looked for.
        /// </summary>
        public IEnumerable<CompilerReference> GetReferences(TypeContext context, IEnumerable<CompilerReference> includeAssemblies = null)
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && _moduleNames.Contains(a.ManifestModule.Name))
                .ToList();

            assemblies.Add(typeof(ExternalAssemblyReferenceResolver).Assembly);

            if (context?.ModelType != null)
            {
                assemblies.Add(context.ModelType.Assembly);
            }

            // mscorlib, System and System.Core.
            assemblies.Add(typeof(object).Assembly);
            assemblies.Add(typeof(Uri).Assembly);
            assemblies.Add(typeof(Enumerable).Assembly);

            // Assemblies without a file (dynamic or loaded from bytes) cannot be compiled against
            // and are left out.
            return assemblies
                .Select(CompilerReference.TryFrom)
                .Concat(includeAssemblies ?? Enumerable.Empty<CompilerReference>())
                .Where(r => r != null)
                .Distinct()
                .ToList();
        }
    }
}
