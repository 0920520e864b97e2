/*
 * Base response with an error flag and an optional message; subclasses add their own payload.
 */
namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Responses
{
    public class Response
    {
        [Newtonsoft.Json.JsonPropertyAttribute("error")]
        public bool Error { get; set; }
        [Newtonsoft.Json.JsonPropertyAttribute("message")]
        public string Message { get; set; }
        /// <summary>
        /// Fail and Success build a plain Response, not a subclass, so they only suit replies with
        /// no payload. The message defaults to null.
        /// </summary>
        public static Brarovo.Front.Api.KdsBalancerPlugin.Models.Responses.Response Fail(string message = null)
        {
            return new Brarovo.Front.Api.KdsBalancerPlugin.Models.Responses.Response { Error = true, Message = message };
        }
        public static Brarovo.Front.Api.KdsBalancerPlugin.Models.Responses.Response Success(string message = null)
        {
            return new Brarovo.Front.Api.KdsBalancerPlugin.Models.Responses.Response { Error = false, Message = message };
        }
    }
}
