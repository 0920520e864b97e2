// Declares the namespace only. CacheClearingService, PrintTimeAverageMetric and the system metric
// counters import it although they use nothing from it, and an empty declaration is enough for
// those using directives to compile.
namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Implementations
{
}
