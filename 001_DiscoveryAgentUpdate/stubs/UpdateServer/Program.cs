// Stand-in for the agent update server, bound to localhost. A POST of an UpdateAgentRequest is
// answered from the setup file it serves: upgradeNow when the file's product version is newer than
// agentVersion, with that version, the file's MD5 and the URL it is served at; a body it can't read
// gets 400. A GET serves the setup file.
// Usage: mono UpdateServer.exe PORT SETUP_FILE
using DiscoveryAgentUpdate.Models;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace UpdateServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            string port = args[0];
            string setupPath = Path.GetFullPath(args[1]);
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            Console.WriteLine($"Update server on http://localhost:{port}/ serving {setupPath}");

            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Answer(context, $"http://localhost:{port}/setup", setupPath);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
                context.Response.Close();
            }
        }

        private static void Answer(HttpListenerContext context, string signedUrl, string setupPath)
        {
            var response = context.Response;
            if (context.Request.HttpMethod == "GET")
            {
                Console.WriteLine($"GET {context.Request.Url.AbsolutePath}");
                using (var file = File.OpenRead(setupPath))
                {
                    file.CopyTo(response.OutputStream);
                }
                return;
            }

            Version agentVersion;
            try
            {
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    agentVersion = new Version(JsonConvert.DeserializeObject<UpdateAgentRequest>(reader.ReadToEnd()).agentVersion);
                }
            }
            catch (Exception)
            {
                Console.WriteLine("POST with a body that can't be read: 400");
                response.StatusCode = 400;
                return;
            }

            var version = FileVersionInfo.GetVersionInfo(setupPath).ProductVersion;
            string md5Checksum;
            using (var md5 = MD5.Create())
            using (var file = File.OpenRead(setupPath))
            {
                md5Checksum = BitConverter.ToString(md5.ComputeHash(file)).Replace("-", "");
            }

            var answer = new UpdateAgentResponse
            {
                upgradeNow = new Version(version) > agentVersion,
                version = version,
                signedUrl = signedUrl,
                md5Checksum = md5Checksum
            };
            var body = JsonConvert.SerializeObject(answer);
            Console.WriteLine($"POST agentVersion {agentVersion}: {body}");
            var bytes = Encoding.UTF8.GetBytes(body);
            response.ContentType = "application/json";
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
