// Stand-in for the host's plug-in API, written for this project: the in-memory menu the driver fills.
using Brarovo.Front.Api.Data.Assortment;

namespace Brarovo.Front.Api.StandIn;

/// <summary>A product; two products are equal when their ids are.</summary>
public sealed class Product : IProduct
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; }

    public string Number { get; set; }

    public IReadOnlyList<IProductTag> ProductTags { get; set; } = Array.Empty<IProductTag>();

    /// <summary>The modifier groups offered with the product (menu data).</summary>
    public IReadOnlyList<IGroupModifier> GroupModifiers { get; set; } = Array.Empty<IGroupModifier>();

    /// <summary>The menu group the product is in, or null.</summary>
    public IProductGroup Parent { get; set; }

    public override bool Equals(object obj) => obj is IProduct other && other.Id == Id;

    public override int GetHashCode() => Id.GetHashCode();
}

public sealed class ProductTag : IProductTag
{
    public IProductTagGroup Group { get; set; }

    public string Value { get; set; }
}

public sealed class ProductTagGroup : IProductTagGroup
{
    public string Name { get; set; }
}

public sealed class ProductGroup : IProductGroup
{
}

public sealed class GroupModifier : IGroupModifier
{
    public IReadOnlyList<IChildModifier> Items { get; set; } = Array.Empty<IChildModifier>();
}

public sealed class ChildModifier : IChildModifier
{
    public IProduct Product { get; set; }

    public int DefaultAmount { get; set; }
}
