// Stand-in for the host's plug-in API, written for this project.
namespace Brarovo.Front.Api.Data.Cheques;

/// <summary>What a plug-in adds to a cash cheque being printed.</summary>
public sealed class ShortenedChequeExtensions
{
}
