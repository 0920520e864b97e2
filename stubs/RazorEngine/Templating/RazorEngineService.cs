// A replacement for RazorEngine written for this project: it hands the work on to RazorLight.

using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;
using System.Text.Unicode;
using Microsoft.CodeAnalysis;
using RazorEngine.Compilation;
using RazorEngine.Compilation.ReferenceResolver;
using RazorEngine.Configuration;
using RazorLight;
using RazorLight.Razor;

namespace RazorEngine.Templating
{
    /// <summary>
    /// Creates template services. Each compiled template gets its own RazorLight engine, built
    /// with the compile references the configured <see cref="IReferenceResolver"/> returns for it.
    /// </summary>
    public sealed class RazorEngineService : IRazorEngineService
    {
        /// <summary>
        /// Escapes markup characters (&lt; &gt; &amp; quotes) in written values but leaves
        /// letters of every script as they are, so Cyrillic text stays readable.
        /// </summary>
        private static readonly HtmlEncoder OutputEncoder = HtmlEncoder.Create(UnicodeRanges.All);

        private static readonly Regex ModelDirective = new Regex(@"^\s*@(model|inherits)\s", RegexOptions.Multiline | RegexOptions.CultureInvariant);

        /// <summary>
        /// The engine of each compiled template, by template name.
        /// </summary>
        private readonly ConcurrentDictionary<string, RazorLightEngine> _engines = new ConcurrentDictionary<string, RazorLightEngine>(StringComparer.Ordinal);

        private RazorEngineService(ITemplateServiceConfiguration configuration)
        {
            Configuration = configuration;
        }

        /// <inheritdoc />
        public ITemplateServiceConfiguration Configuration { get; }

        /// <summary>
        /// A service with the default settings.
        /// </summary>
        public static IRazorEngineService Create()
        {
            return Create(new TemplateServiceConfiguration());
        }

        /// <summary>
        /// A service with the given settings.
        /// </summary>
        public static IRazorEngineService Create(ITemplateServiceConfiguration configuration)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            return new RazorEngineService(configuration);
        }

        /// <inheritdoc />
        public void CompileTemplate(string name, string templateSource, Type modelType)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("A template name is required.", nameof(name));
            }

            if (templateSource == null)
            {
                throw new ArgumentNullException(nameof(templateSource));
            }

            var references = ResolveReferences(new TypeContext(name, modelType));
            var engine = new RazorLightEngineBuilder()
                // RazorLight adds the operating assembly and everything it references (found through
                // Assembly.Location, as there is no .deps.json); here that is this assembly and RazorLight.
                .SetOperatingAssembly(typeof(RazorEngineService).Assembly)
                .UseProject(new SingleTemplateProject(name, AddModelDirective(templateSource, modelType)))
                .UseMemoryCachingProvider()
                // Templates can write @(new RawString(markup)) without a @using.
                .AddDefaultNamespaces(typeof(Text.RawString).Namespace)
                .AddMetadataReferences(references.Select(r => (MetadataReference)MetadataReference.CreateFromFile(r.FilePath)).ToArray())
                .AddPrerenderCallbacks(page =>
                {
                    if (page is TemplatePageBase pageBase)
                    {
                        pageBase.HtmlEncoder = OutputEncoder;
                    }
                })
                .Build();

            try
            {
                Wait(() => engine.CompileTemplateAsync(name));
            }
            catch (RazorLight.Compilation.TemplateCompilationException ex)
            {
                throw new TemplateCompilationException(name, ex.CompilationErrors, ex);
            }
            catch (RazorLight.Generation.TemplateGenerationException ex)
            {
                var errors = ex.Diagnostics?.Select(d => d.ToString()).ToList() ?? new List<string> { ex.Message };
                throw new TemplateCompilationException(name, errors, ex);
            }
            catch (RazorLightException ex)
            {
                throw new TemplateCompilationException(name, new[] { ex.Message }, ex);
            }

            _engines[name] = engine;
        }

        /// <inheritdoc />
        public string RunTemplate(string name, Type modelType, object model)
        {
            if (name == null || !_engines.TryGetValue(name, out var engine))
            {
                throw new InvalidOperationException($"No template has been compiled under the name '{name}'.");
            }

            // The compiled page class comes from the engine's cache; each run gets a new page instance.
            // The model's own runtime type decides how RazorLight hands it over (an anonymous
            // object becomes an ExpandoObject); modelType is only needed at compile time.
            var page = Wait(() => engine.CompileTemplateAsync(name));
            return Wait(() => engine.RenderTemplateAsync(page, model));
        }

        /// <summary>
        /// The references for one template: the resolver's, or without a resolver the engine's own
        /// assemblies plus the model type's assembly and the assemblies it references.
        /// </summary>
        private IReadOnlyList<CompilerReference> ResolveReferences(TypeContext context)
        {
            var includeAssemblies = EngineReferences.Value;
            var resolver = Configuration.ReferenceResolver;
            var references = resolver != null
                ? resolver.GetReferences(context, includeAssemblies) ?? Enumerable.Empty<CompilerReference>()
                : includeAssemblies.Concat(AssemblyWithReferences(context.ModelType?.Assembly));
            return references.Where(r => r != null).Distinct().ToList();
        }

        /// <summary>
        /// What the generated template class needs whatever the model: the framework (incl.
        /// Microsoft.CSharp for a dynamic model and the netstandard facade), RazorLight with the
        /// assemblies it references, and this assembly.
        /// </summary>
        private static readonly Lazy<IReadOnlyList<CompilerReference>> EngineReferences = new Lazy<IReadOnlyList<CompilerReference>>(() =>
        {
            var assemblies = new List<Assembly>
            {
                typeof(object).Assembly,
                typeof(Uri).Assembly,
                typeof(Enumerable).Assembly,
                typeof(Microsoft.CSharp.RuntimeBinder.Binder).Assembly,
                typeof(RazorEngineService).Assembly,
            };
            var references = assemblies.Select(CompilerReference.TryFrom)
                .Concat(AssemblyWithReferences(typeof(RazorLightEngine).Assembly))
                .Concat(AssemblyWithReferences(typeof(Microsoft.AspNetCore.Html.IHtmlContent).Assembly));
            return references.Where(r => r != null).Distinct().ToList();
        });

        /// <summary>
        /// An assembly and the assemblies it references directly, as far as they load and have a file.
        /// </summary>
        private static IEnumerable<CompilerReference> AssemblyWithReferences(Assembly assembly)
        {
            if (assembly == null)
            {
                yield break;
            }

            yield return CompilerReference.TryFrom(assembly);
            foreach (var name in assembly.GetReferencedAssemblies())
            {
                Assembly referenced;
                try
                {
                    referenced = Assembly.Load(name);
                }
                catch (Exception ex) when (ex is FileNotFoundException || ex is FileLoadException || ex is BadImageFormatException)
                {
                    continue;
                }

                yield return CompilerReference.TryFrom(referenced);
            }
        }

        /// <summary>
        /// Puts <c>@model</c> for <paramref name="modelType"/> in front of the source when the source
        /// names no model type or base class itself. A directive line writes nothing, so the output
        /// is unchanged; the compiler's line numbers in errors then count this added first line.
        /// </summary>
        private static string AddModelDirective(string templateSource, Type modelType)
        {
            if (modelType == null || !modelType.IsVisible || ModelDirective.IsMatch(templateSource))
            {
                return templateSource;
            }

            return "@model " + CSharpTypeName(modelType) + "\n" + templateSource;
        }

        /// <summary>
        /// The type as C# source writes it, e.g. <c>global::System.Collections.Generic.List&lt;global::System.Int32&gt;</c>.
        /// </summary>
        private static string CSharpTypeName(Type type)
        {
            if (type.IsArray)
            {
                return CSharpTypeName(type.GetElementType()) + "[" + new string(',', type.GetArrayRank() - 1) + "]";
            }

            if (type.IsGenericParameter)
            {
                return type.Name;
            }

            var arguments = type.IsGenericType ? type.GetGenericArguments() : Type.EmptyTypes;
            return "global::" + QualifiedName(type, arguments, arguments.Length);
        }

        private static string QualifiedName(Type type, Type[] arguments, int count)
        {
            string prefix;
            var first = 0;
            if (type.IsNested)
            {
                var outer = type.DeclaringType;
                var outerCount = outer.IsGenericTypeDefinition ? outer.GetGenericArguments().Length : 0;
                prefix = QualifiedName(outer, arguments, outerCount) + ".";
                first = outerCount;
            }
            else
            {
                prefix = string.IsNullOrEmpty(type.Namespace) ? string.Empty : type.Namespace + ".";
            }

            var name = new StringBuilder(type.Name);
            var tick = type.Name.IndexOf('`');
            if (tick >= 0)
            {
                name.Length = tick;
            }

            if (count > first)
            {
                name.Append('<')
                    .Append(string.Join(", ", arguments.Skip(first).Take(count - first).Select(CSharpTypeName)))
                    .Append('>');
            }

            return prefix + name;
        }

        /// <summary>
        /// Waits for RazorLight's task on the thread pool, so a caller's synchronization context
        /// (a UI thread) cannot deadlock it; exceptions come out unwrapped.
        /// </summary>
        private static T Wait<T>(Func<Task<T>> action)
        {
            return Task.Run(action).GetAwaiter().GetResult();
        }

        /// <summary>
        /// A RazorLight project holding the one template source kept under its name.
        /// </summary>
        private sealed class SingleTemplateProject : RazorLightProject
        {
            private readonly string _key;
            private readonly string _source;

            public SingleTemplateProject(string key, string source)
            {
                _key = key;
                _source = source;
            }

            public override Task<RazorLightProjectItem> GetItemAsync(string templateKey)
            {
                return Task.FromResult<RazorLightProjectItem>(new SourceItem(templateKey, templateKey == _key ? _source : null));
            }

            public override Task<IEnumerable<RazorLightProjectItem>> GetImportsAsync(string templateKey)
            {
                return Task.FromResult(Enumerable.Empty<RazorLightProjectItem>());
            }

            public override Task<IEnumerable<string>> GetKnownKeysAsync()
            {
                return Task.FromResult<IEnumerable<string>>(new[] { _key });
            }
        }

        private sealed class SourceItem : RazorLightProjectItem
        {
            private readonly string _source;

            public SourceItem(string key, string source)
            {
                Key = key;
                _source = source;
            }

            public override string Key { get; }

            public override bool Exists => _source != null;

            public override Stream Read()
            {
                return new MemoryStream(Encoding.UTF8.GetBytes(_source ?? string.Empty));
            }
        }
    }
}
