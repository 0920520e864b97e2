// Stand-in for the combo service client, written for this project: a GET of the combo list from
// the combo service (the cloud stand-in serves it at api/combo/specifications).
using System.Net;
using System.Text;
using Brarovo.Front.Api.Integration.Combo.Common;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Integration.Combo;

public interface IComboSpecificationClient
{
    IReadOnlyList<ComboSpecification> GetCombos();
}

/// <summary>Reads the combo specifications of a restaurant from the combo service.</summary>
public sealed class ComboSpecificationClient : IComboSpecificationClient
{
    private readonly Uri _serviceUri;
    private readonly string _crmId;
    private readonly string _password;

    // The plug-in builds the client at start-up even when it never calls it: the constructor must not throw.
    public ComboSpecificationClient(Uri serviceUri, string crmId, string password)
    {
        _serviceUri = serviceUri;
        _crmId = crmId;
        _password = password;
    }

    /// <summary>
    /// Sends the CRM id and password as basic credentials; throws a WebException when the service
    /// does not answer with a success status.
    /// </summary>
    public IReadOnlyList<ComboSpecification> GetCombos()
    {
        using var web = new WebClient { Encoding = Encoding.UTF8 };
        web.Headers[HttpRequestHeader.Authorization] =
            "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{_crmId}:{_password}"));
        return JsonConvert.DeserializeObject<List<ComboSpecification>>(
            web.DownloadString(new Uri(_serviceUri, "api/combo/specifications")));
    }
}
