using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts
{
    /// <summary>
    /// Compiles Razor templates and generates text from a compiled template and a model.
    /// </summary>
    internal interface IRazorRunnerService
    {
        void UpdateRazorAssemblyReference(string brarovoApiAssemblyToUse, IEnumerable<string> allowedAssembliesReferences);

        string RunCompile(string template, object model);

        void Compile(string template, string key, Type modelType);
    }
}
