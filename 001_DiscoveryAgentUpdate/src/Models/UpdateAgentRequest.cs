/*
 * JSON body posted to the update API: license key, device name, agent version.
 */
namespace DiscoveryAgentUpdate.Models
{
    public class UpdateAgentRequest
    {
        public string licenseKey { get; set; }
        public string deviceName { get; set; }
        public string agentVersion { get; set; }
    }
}
