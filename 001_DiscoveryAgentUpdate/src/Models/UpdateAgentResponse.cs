/*
 * Update API reply, read from JSON: whether to upgrade, target version, download URL and MD5
 * checksum.
 */
namespace DiscoveryAgentUpdate.Models
{
    public class UpdateAgentResponse
    {
        public bool upgradeNow { get; set; }
        public string version { get; set; }
        public string signedUrl { get; set; }
        public string md5Checksum { get; set; }
    }
}
