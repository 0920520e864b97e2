// Stand-in for the host's plug-in API, written for this project.
using Brarovo.Front.Api.Data.Common;

namespace Brarovo.Front.Api.Data.Assortment;

public interface IProduct : IEntity
{
    string Name { get; }

    /// <summary>The product's article number.</summary>
    string Number { get; }

    IReadOnlyList<IProductTag> ProductTags { get; }
}

public interface IProductTag
{
    IProductTagGroup Group { get; }

    string Value { get; }
}

public interface IProductTagGroup
{
    string Name { get; }
}

public interface IProductGroup
{
}

/// <summary>A group of modifiers offered with a product.</summary>
public interface IGroupModifier
{
    IReadOnlyList<IChildModifier> Items { get; }
}

public interface IChildModifier
{
    IProduct Product { get; }

    /// <summary>How many of this modifier the product comes with.</summary>
    int DefaultAmount { get; }
}
