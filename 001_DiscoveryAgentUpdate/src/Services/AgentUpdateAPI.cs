/*
 * Runs one synchronous update check. The request is serialized to JSON and POSTed to the URL in
 * the UpdateDiscoveryAgentUrl setting, and a 200 OK body is deserialized into the response. Any
 * other status, or any exception, returns a fresh response whose upgradeNow is false, so callers
 * skip the update.
 */
using DiscoveryAgentUpdate.Models;
using Newtonsoft.Json;
using log4net;
using System;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Net;

namespace DiscoveryAgentUpdate.Services
{
    public static class AgentUpdateAPI
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static bool _debug;

        static AgentUpdateAPI()
        {
            _debug = AppSettings.GetAppSettingByKey<bool>("Debug") ?? false;
        }

        public static UpdateAgentResponse GetUpdateDiscoveryAgent(UpdateAgentRequest request)
        {

            var result = new UpdateAgentResponse();
            var uri = AppSettings.GetAppSettingByKey("UpdateDiscoveryAgentUrl");

            HttpResponseMessage response = null;

            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
                using (var client = new HttpClient())
                {
                    // By default PostAsync buffers the whole body, so Content can still be read
                    // after the client is disposed. .Result blocks the calling thread until the
                    // reply arrives.
                    response = client.PostAsync(uri, content).Result;
                }

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var responseStr = response.Content.ReadAsStringAsync().Result;
                    result = JsonConvert.DeserializeObject<UpdateAgentResponse>(responseStr);
                    _log.Info("UpdateDiscoveryAgen palyload: " + responseStr);
                }
                else
                    _log.Info(@" Connection error with URL " + uri);
            }
            catch (Exception e)
            {
                _log.Fatal("CheckUpdateDiscoveryAgent terminated unexpectedly", e);
            }

            return result;

        }

    }
}
