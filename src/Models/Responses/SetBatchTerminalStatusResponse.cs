/*
 * Result of a batch terminal status change: a status string, an optional error and the
 * per-terminal outcomes. All setters are private, so the two factories are the only way to build
 * one. Success writes Success with a null Error, and Fail writes Fail with an Error built from the
 * given description and details. Both pass the terminal list through unchanged, and it stays null
 * when omitted. This class does not derive from Response, so its JSON uses a status string, and
 * its error key holds an object rather than a boolean.
 */
namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Responses
{
    public class SetBatchTerminalStatusResponse
    {
        [Newtonsoft.Json.JsonPropertyAttribute("status")]
        public string Status { get; private set; }
        [Newtonsoft.Json.JsonPropertyAttribute("error")]
        public Brarovo.Front.Api.KdsBalancerPlugin.Models.Responses.Error Error { get; private set; }
        [Newtonsoft.Json.JsonPropertyAttribute("terminalStatuses")]
        public System.Collections.Generic.IReadOnlyList<Brarovo.Front.Api.KdsBalancerPlugin.Models.Responses.SetBatchTerminalStatusTerminalResponse> TerminalStatuses { get; private set; }
        public static Brarovo.Front.Api.KdsBalancerPlugin.Models.Responses.SetBatchTerminalStatusResponse Success(System.Collections.Generic.IReadOnlyList<Brarovo.Front.Api.KdsBalancerPlugin.Models.Responses.SetBatchTerminalStatusTerminalResponse> terminalStatuses = null)
        {
            return new Brarovo.Front.Api.KdsBalancerPlugin.Models.Responses.SetBatchTerminalStatusResponse
            {
                Status = "Success",
                Error = null,
                TerminalStatuses = terminalStatuses
            };
        }
        public static Brarovo.Front.Api.KdsBalancerPlugin.Models.Responses.SetBatchTerminalStatusResponse Fail(string description, string details, System.Collections.Generic.IReadOnlyList<Brarovo.Front.Api.KdsBalancerPlugin.Models.Responses.SetBatchTerminalStatusTerminalResponse> terminalStatuses = null)
        {
            return new Brarovo.Front.Api.KdsBalancerPlugin.Models.Responses.SetBatchTerminalStatusResponse
            {
                Status = "Fail",
                Error = new Brarovo.Front.Api.KdsBalancerPlugin.Models.Responses.Error { Description = description, Details = details },
                TerminalStatuses = terminalStatuses
            };
        }
    }
}
