/*
 * Mutable queue settings. When a Queue is used in sets or dictionaries through the shared
 * Comparer, its identity is its Id compared without regard to case, and no other property affects
 * equality.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto;

public sealed class Queue
{
    public static readonly QueueComparer Comparer = new QueueComparer();

    public string Id { get; set; }

    public int Code { get; set; }

    public string TypeId { get; set; }

    public string Name { get; set; }

    public bool IsActive { get; set; }

    public string QueueTypeCode { get; set; }

    public List<Guid> RestrictedProductionPlaces { get; set; }

    public override string ToString() => $"Name: {Name}, Code: {Code}";

    public sealed class QueueComparer : IEqualityComparer<Queue>
    {
        public bool Equals(Queue first, Queue second)
        {
            // A null on either side gives false, even when both are null, so a null entry matches
            // nothing.
            if (first == null || second == null) return false;
            return string.Equals(first.Id, second.Id, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The hash also ignores case, to agree with Equals, so "Q1" and "q1" hash alike.
        /// </summary>
        public int GetHashCode(Queue obj)
            => 17 * 23 + StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Id);
    }
}
