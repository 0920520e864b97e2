// A replacement for RazorEngine written for this project: it hands the work on to RazorLight.

using System.Reflection;

namespace RazorEngine.Compilation.ReferenceResolver
{
    /// <summary>
    /// One assembly a template is compiled against, known by the path of its file.
    /// Two references to the same file are equal, so a list of them can be made distinct.
    /// </summary>
    public sealed class CompilerReference : IEquatable<CompilerReference>
    {
        private CompilerReference(string filePath, Assembly assembly)
        {
            FilePath = Path.GetFullPath(filePath);
            Assembly = assembly;
        }

        /// <summary>
        /// Full path of the assembly file handed to the compiler.
        /// </summary>
        public string FilePath { get; }

        /// <summary>
        /// The loaded assembly the reference was made from, or null for a reference made from a path.
        /// </summary>
        public Assembly Assembly { get; }

        /// <summary>
        /// A reference to the assembly file at <paramref name="filePath"/>.
        /// </summary>
        public static CompilerReference From(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("An assembly file path is required.", nameof(filePath));
            }

            return new CompilerReference(filePath, null);
        }

        /// <summary>
        /// A reference to the file a loaded assembly came from.
        /// </summary>
        /// <exception cref="ArgumentException">The assembly is dynamic or was loaded from bytes, so it has no file.</exception>
        public static CompilerReference From(Assembly assembly)
        {
            if (assembly == null)
            {
                throw new ArgumentNullException(nameof(assembly));
            }

            if (!TryGetLocation(assembly, out var location))
            {
                throw new ArgumentException($"Assembly '{assembly.FullName}' has no file to compile against.", nameof(assembly));
            }

            return new CompilerReference(location, assembly);
        }

        /// <summary>
        /// A reference to the file a loaded assembly came from, or null when it has none
        /// (dynamic assemblies, assemblies loaded from bytes).
        /// </summary>
        public static CompilerReference TryFrom(Assembly assembly)
        {
            return assembly != null && TryGetLocation(assembly, out var location)
                ? new CompilerReference(location, assembly)
                : null;
        }

        public bool Equals(CompilerReference other)
        {
            return other != null && string.Equals(FilePath, other.FilePath, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj) => Equals(obj as CompilerReference);

        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(FilePath);

        public override string ToString() => FilePath;

        private static bool TryGetLocation(Assembly assembly, out string location)
        {
            location = null;
            if (assembly.IsDynamic)
            {
                return false;
            }

            try
            {
                location = assembly.Location;
            }
            catch (NotSupportedException)
            {
                return false;
            }

            return !string.IsNullOrEmpty(location) && File.Exists(location);
        }
    }
}
