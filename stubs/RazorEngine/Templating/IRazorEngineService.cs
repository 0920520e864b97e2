// A replacement for RazorEngine written for this project: it hands the work on to RazorLight.

using RazorEngine.Configuration;

namespace RazorEngine.Templating
{
    /// <summary>
    /// Compiles Razor templates under a name and renders them with a model.
    /// Callers use the extension methods <see cref="RazorEngineServiceExtensions.Compile"/> and
    /// <see cref="RazorEngineServiceExtensions.Run"/>. Safe to use from several threads.
    /// </summary>
    public interface IRazorEngineService
    {
        /// <summary>
        /// The settings the service was created with.
        /// </summary>
        ITemplateServiceConfiguration Configuration { get; }

        /// <summary>
        /// Compiles <paramref name="templateSource"/> and keeps it under <paramref name="name"/>,
        /// replacing a template compiled earlier under that name.
        /// </summary>
        /// <exception cref="TemplateCompilationException">The template does not compile.</exception>
        void CompileTemplate(string name, string templateSource, Type modelType);

        /// <summary>
        /// Renders the template compiled under <paramref name="name"/> with <paramref name="model"/>.
        /// </summary>
        /// <exception cref="InvalidOperationException">No template has been compiled under that name.</exception>
        string RunTemplate(string name, Type modelType, object model);
    }
}
