// Stand-in for the host's plug-in API, written for this project.
namespace Brarovo.Front.Api.Data.Common;

public interface IEntity
{
    Guid Id { get; }
}

/// <summary>An entity whose revision grows with every change the host makes to it.</summary>
public interface IVersionedEntity
{
    int Revision { get; }
}

public enum EntityEventType
{
    Created = 0,
    Updated = 1,
    Removed = 2,
}

public class EntityChangedEventArgs<TEntity> : EventArgs
{
    public EntityChangedEventArgs(TEntity entity, EntityEventType eventType)
    {
        Entity = entity;
        EventType = eventType;
    }

    public TEntity Entity { get; }

    public EntityEventType EventType { get; }
}

/// <summary>One external data value; public values are shown to other plug-ins.</summary>
public sealed class ExternalDataItem
{
    public ExternalDataItem(string value, bool isPublic)
    {
        Value = value;
        IsPublic = isPublic;
    }

    public string Value { get; }

    public bool IsPublic { get; }
}
