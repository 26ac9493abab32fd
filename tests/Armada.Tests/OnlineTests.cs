using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Armada.Tests
{
    /// <summary>
    /// The online part: the Discord bot web service's address setting.
    /// </summary>
    public class OnlineTests
    {
        [Fact]
        public void MatchHistoryIsAskedOfTheServiceTheSettingNames()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var service = new HttpListener();
            service.Prefixes.Add("http://localhost:" + port + "/");
            service.Start();
            string oldUrl = Environment.GetEnvironmentVariable("ARMADA_BOT_SERVICE_URL");
            Environment.SetEnvironmentVariable("ARMADA_BOT_SERVICE_URL", "http://localhost:" + port);
            try
            {
                Task<DiscordBotServiceGetMatchHistoryWebRequest.Response> request = DiscordBotServiceGetMatchHistoryWebRequest.Execute();
                HttpListenerContext context = service.GetContext();
                Assert.Equal("/get_match_history/v1", context.Request.Url.AbsolutePath);
                byte[] answer = Encoding.UTF8.GetBytes("{\"count\":1,\"event_counter\":2,\"history\":[{\"winner\":\"bob\",\"loser\":\"alice\"}]}");
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();

                DiscordBotServiceGetMatchHistoryWebRequest.Response response = request.Result;
                Assert.Equal(1, response.count);
                Assert.Equal("bob", Assert.Single(response.history).winner);
            }
            finally
            {
                Environment.SetEnvironmentVariable("ARMADA_BOT_SERVICE_URL", oldUrl);
                service.Stop();
            }
        }
    }
}
