/*
 * Checks the balancer models' equality comparers. QueueData.Comparer takes two queues whose Ids
 * differ only in case as one. QueueByQueueType.Comparer takes two entries as one when their type
 * keys differ only in case and their queues share a Code but not an Id.
 */
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto;
using Xunit;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Tests
{
    public sealed class BalanceModelTests
    {
        [Fact]
        public void QueuesThatCompareEqualAreTakenOnce()
        {
            var queue = new QueueData(new Queue { Id = "q-1", Code = 101 }, 1);
            var sameIdOtherCase = new QueueData(new Queue { Id = "Q-1", Code = 101 }, 1);
            var sameCodeOtherId = new QueueData(new Queue { Id = "q-2", Code = 101 }, 1);

            Assert.Single(new[] { queue, sameIdOtherCase }.Distinct(QueueData.Comparer));
            Assert.Single(new[] { new QueueByQueueType("hot", queue, 1, "HOT"), new QueueByQueueType("HOT", sameCodeOtherId, 1, "HOT") }
                .Distinct(QueueByQueueType.Comparer));
        }
    }
}
