// A replacement for RazorEngine written for this project: it hands the work on to RazorLight.

namespace RazorEngine
{
    /// <summary>
    /// Thrown by <c>Compile</c> when a template does not parse or its generated class does not compile.
    /// The message names the template and lists the errors.
    /// </summary>
    public class TemplateCompilationException : Exception
    {
        public TemplateCompilationException(string templateName, IReadOnlyList<string> errors, Exception innerException)
            : base(BuildMessage(templateName, errors), innerException)
        {
            TemplateName = templateName;
            Errors = errors ?? Array.Empty<string>();
        }

        /// <summary>
        /// The name (key) the template was compiled under.
        /// </summary>
        public string TemplateName { get; }

        /// <summary>
        /// The parser's or compiler's error lines.
        /// </summary>
        public IReadOnlyList<string> Errors { get; }

        private static string BuildMessage(string templateName, IReadOnlyList<string> errors)
        {
            var message = $"Template '{templateName}' failed to compile.";
            return errors == null || errors.Count == 0
                ? message
                : message + Environment.NewLine + string.Join(Environment.NewLine, errors);
        }
    }
}
