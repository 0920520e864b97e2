/*
 * Links a source block to two targets with opposite filters, so that each message goes to one of
 * them.
 */
using System.Threading.Tasks.Dataflow;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Extensions
{
    internal static class DataflowExtensions
    {
        public static void ConditionalLinkTo<TParam>(this ISourceBlock<TParam> source, ITargetBlock<TParam> ifBlock, ITargetBlock<TParam> elseBlock, Predicate<TParam> predicate, DataflowLinkOptions dataflowLinkOptions)
        {
            // The predicate is run separately for each link, so it must give the same answer every
            // time for the same message.
            source.LinkTo(ifBlock, dataflowLinkOptions, e => predicate(e));
            source.LinkTo(elseBlock, dataflowLinkOptions, e => !predicate(e));
        }
    }
}
