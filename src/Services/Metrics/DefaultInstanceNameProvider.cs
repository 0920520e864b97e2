using System;
using System.Diagnostics;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Contracts;


namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics {
    /// <summary>
    /// Предоставляет имя процесса, в котором исполняется текущий код.
    /// </summary>
    public sealed class DefaultInstanceNameProvider : IInstanceNameProvider {
        private readonly string _instanceName;
        
        
        /// <summary>
        /// The lookup runs once here, so construction can throw and may be slow because every
        /// process instance in the category is read.
        /// </summary>
        public DefaultInstanceNameProvider() {
            _instanceName = GetInstanceNameInternal();
        }
        
        public string GetInstanceName() {
            return _instanceName;
        }
        
        private string GetInstanceNameInternal() {
            Process   currentProcess   = Process.GetCurrentProcess();
            var       pcCategory       = new PerformanceCounterCategory("Process");
            var       instanceNames    = pcCategory.GetInstanceNames();
            
            // Instance names are not unique per executable, so each counter's process ID is
            // compared with the current one.
            foreach (var instanceName in instanceNames) {
                try {
                    using (var counterPid = new PerformanceCounter("Process", "ID Process", instanceName, readOnly: true)) {
                        // "ID Process" is a raw value, so the first NextValue call already gives
                        // the process ID.
                        var pidValue   = (int)counterPid.NextValue();

                        // Mono reads 0 here and names each instance "<pid>/<name>" instead.
                        if (pidValue == currentProcess.Id || instanceName.StartsWith($"{currentProcess.Id}/")) {
                            return instanceName;
                        }
                    }
                }
                catch (InvalidOperationException) {
                    // It's OK - https://stackoverflow.com/questions/8889879/getting-cannot-find-performance-counter-name
                    // No need to throw a specific exception in this case because a more general exception will be thrown at the end of the function
                }
            }
            
            // Reached when no instance matches, including when every counter read threw.
            throw new InvalidOperationException($@"Cannot find instance name for process [{currentProcess.ProcessName}] (PID={currentProcess.Id}) in category [{pcCategory.CategoryName}]");
        }
    }
}
