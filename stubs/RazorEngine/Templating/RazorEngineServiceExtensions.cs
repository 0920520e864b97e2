// A replacement for RazorEngine written for this project: it hands the work on to RazorLight.

namespace RazorEngine.Templating
{
    /// <summary>
    /// The compile and run calls on an <see cref="IRazorEngineService"/>.
    /// </summary>
    public static class RazorEngineServiceExtensions
    {
        /// <summary>
        /// Compiles a template and keeps it under <paramref name="name"/> for <see cref="Run"/>.
        /// With a <paramref name="modelType"/> and no <c>@model</c>/<c>@inherits</c> line in the source,
        /// the template is compiled with that model type (<c>Model</c> is typed); without one,
        /// <c>Model</c> is dynamic.
        /// </summary>
        /// <exception cref="TemplateCompilationException">The template does not compile.</exception>
        public static void Compile(this IRazorEngineService service, string templateSource, string name, Type modelType = null)
        {
            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }

            service.CompileTemplate(name, templateSource, modelType);
        }

        /// <summary>
        /// Renders the template compiled under <paramref name="name"/> with <paramref name="model"/>
        /// and returns the text. Runs synchronously.
        /// </summary>
        /// <exception cref="InvalidOperationException">No template has been compiled under that name.</exception>
        public static string Run(this IRazorEngineService service, string name, Type modelType = null, object model = null)
        {
            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }

            return service.RunTemplate(name, modelType, model);
        }
    }
}
