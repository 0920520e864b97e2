// A replacement for RazorEngine written for this project: it hands the work on to RazorLight.

namespace RazorEngine.Compilation
{
    /// <summary>
    /// Describes the template class being compiled, for an <see cref="ReferenceResolver.IReferenceResolver"/>.
    /// </summary>
    public sealed class TypeContext
    {
        public TypeContext(string templateName, Type modelType)
        {
            TemplateName = templateName;
            ModelType = modelType;
        }

        /// <summary>
        /// The name (key) the template is compiled under.
        /// </summary>
        public string TemplateName { get; }

        /// <summary>
        /// The model type the template is compiled for, or null for a dynamic model.
        /// </summary>
        public Type ModelType { get; }
    }
}
