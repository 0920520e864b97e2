// A replacement for RazorEngine written for this project: it hands the work on to RazorLight.

namespace RazorEngine.Compilation.ReferenceResolver
{
    /// <summary>
    /// Chooses the assemblies a template is compiled against.
    /// </summary>
    public interface IReferenceResolver
    {
        /// <summary>
        /// Returns the references for compiling the template described by <paramref name="context"/>.
        /// </summary>
        /// <param name="context">The template being compiled: its name and model type.</param>
        /// <param name="includeAssemblies">
        /// What the engine's generated template class itself needs (the template base class and
        /// the framework). A resolver should return these as well; the engine adds them again anyway.
        /// </param>
        IEnumerable<CompilerReference> GetReferences(TypeContext context, IEnumerable<CompilerReference> includeAssemblies = null);
    }
}
