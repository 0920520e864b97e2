// A replacement for RazorEngine written for this project: it hands the work on to RazorLight.

using RazorEngine.Compilation.ReferenceResolver;

namespace RazorEngine.Configuration
{
    /// <summary>
    /// Settings of an engine made by <see cref="Templating.RazorEngineService.Create(ITemplateServiceConfiguration)"/>.
    /// </summary>
    public interface ITemplateServiceConfiguration
    {
        /// <summary>
        /// Chooses the compile references of each template; null uses the engine's own choice
        /// (the engine's assemblies, the model type's assembly and the assemblies it references).
        /// </summary>
        IReferenceResolver ReferenceResolver { get; }
    }
}
