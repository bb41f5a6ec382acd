/*
 * Talks JSON over HTTP to the SyleLia API at the base URL it is created with: registers the agent,
 * fetches the agent's pending commands and posts each command's result back. A failed request or
 * an HTTP error status throws, and the caller reports it.
 */
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace BelreLix
{
    public class ApiClient
    {
        public const string AgentVersion = "1.0.0";

        private readonly string _baseUrl;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        public ApiClient(string baseUrl)
        {
            _baseUrl = baseUrl.TrimEnd('/');
        }

        /// <summary>
        /// Returns the Computer ID that the API hands out for this agent.
        /// </summary>
        public string Register(string computerName, string clientName, string locationName)
        {
            string answer = Send("POST", "/api/agents/register",
                new { computerName, clientName, locationName, agentVersion = AgentVersion });
            var fields = _json.Deserialize<Dictionary<string, object>>(answer);
            string computerId = fields != null && fields.TryGetValue("computerId", out object id) ? id as string : null;
            if (string.IsNullOrEmpty(computerId))
                throw new WebException("The API's answer holds no computerId.");
            return computerId;
        }

        public List<AgentCommand> GetPendingCommands(string computerId) =>
            _json.Deserialize<List<AgentCommand>>(Send("GET", $"/api/agents/{computerId}/commands", null));

        public void PostResult(string computerId, string commandId, int exitCode, string output) =>
            Send("POST", $"/api/agents/{computerId}/commands/{commandId}/result", new { exitCode, output });

        private string Send(string method, string path, object body)
        {
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
            {
                if (body == null) return web.DownloadString(_baseUrl + path);
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                return web.UploadString(_baseUrl + path, method, _json.Serialize(body));
            }
        }
    }

    /// <summary>
    /// One remote management command as the API hands it out.
    /// </summary>
    public class AgentCommand
    {
        public string Id      { get; set; }
        public string Command { get; set; }
    }
}
