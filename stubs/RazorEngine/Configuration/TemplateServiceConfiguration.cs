// A replacement for RazorEngine written for this project: it hands the work on to RazorLight.

using RazorEngine.Compilation.ReferenceResolver;

namespace RazorEngine.Configuration
{
    /// <summary>
    /// Settable engine settings.
    /// </summary>
    public class TemplateServiceConfiguration : ITemplateServiceConfiguration
    {
        /// <inheritdoc />
        public IReferenceResolver ReferenceResolver { get; set; }
    }
}
