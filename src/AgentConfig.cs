/*
 * The agent's registration as RegistryHelper stores it.
 */
namespace BelreLix
{
    public class AgentConfig
    {
        public string ApiBaseUrl   { get; set; } = "";
        public string ComputerID   { get; set; } = "";
        public string ClientName   { get; set; } = "";
        public string LocationName { get; set; } = "";

        /// <summary>
        /// The API hands out the Computer ID at registration, so a stored ID means registered.
        /// </summary>
        public bool IsRegistered => !string.IsNullOrEmpty(ComputerID);
    }
}
