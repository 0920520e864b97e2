// Stand-in for the combo service client, written for this project (compile surface; issue 7 makes it work).
using Brarovo.Front.Api.Integration.Combo.Common;

namespace Brarovo.Front.Api.Integration.Combo;

public interface IComboSpecificationClient
{
    IReadOnlyList<ComboSpecification> GetCombos();
}

/// <summary>Reads the combo specifications of a restaurant from the combo service.</summary>
public sealed class ComboSpecificationClient : IComboSpecificationClient
{
    // The plug-in builds the client at start-up even when it never calls it: the constructor must not throw.
    public ComboSpecificationClient(Uri serviceUri, string crmId, string password)
    {
    }

    public IReadOnlyList<ComboSpecification> GetCombos() =>
        throw new NotImplementedException("issue 7");
}
