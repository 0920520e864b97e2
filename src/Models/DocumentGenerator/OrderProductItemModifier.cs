using System;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.DocumentGenerator
{
    /// <summary>
    /// One modifier of a grill slip item. Two modifiers are equal when all seven values are equal,
    /// so printed and current modifier lists can be compared with SequenceEqual.
    /// </summary>
    public sealed class OrderProductItemModifier : IEquatable<OrderProductItemModifier>
    {
        public OrderProductItemModifier(Guid? id, decimal amount, Guid productId, string name, decimal defaultAmount, bool smartGrill, bool deleted)
        {
            Id = id;
            Amount = amount;
            ProductId = productId;
            Name = name;
            DefaultAmount = defaultAmount;
            SmartGrill = smartGrill;
            Deleted = deleted;
        }

        public Guid? Id { get; }

        public decimal Amount { get; }

        public Guid ProductId { get; }

        public string Name { get; }

        public decimal DefaultAmount { get; }

        public bool SmartGrill { get; }

        public bool Deleted { get; }

        public bool Equals(OrderProductItemModifier other) =>
            other != null && Id == other.Id && Amount == other.Amount && ProductId == other.ProductId && Name == other.Name
            && DefaultAmount == other.DefaultAmount && SmartGrill == other.SmartGrill && Deleted == other.Deleted;

        public override bool Equals(object obj) => Equals(obj as OrderProductItemModifier);

        public override int GetHashCode() => (Id, Amount, ProductId, Name, DefaultAmount, SmartGrill, Deleted).GetHashCode();
    }
}
