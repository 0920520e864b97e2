// Stand-in for the host's plug-in API, written for this project.
using Brarovo.Front.Api.Data.Common;

namespace Brarovo.Front.Api.Data.Organization.Sections;

/// <summary>A kitchen section (cooking place) of the restaurant.</summary>
public interface IRestaurantSection : IEntity
{
}
