// Stand-in for the host's plug-in API, written for this project.
namespace Brarovo.Front.Api.Exceptions;

/// <summary>The host knows no entity with the given id.</summary>
public class EntityNotFoundException : Exception
{
    public EntityNotFoundException(string message)
        : base(message)
    {
    }
}
