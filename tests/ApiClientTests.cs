/*
 * Runs ApiClient against Responder, a local HTTP server that returns a fixed status and body and
 * records each request as method, path, licence-key header and body. A failed scan or activation
 * must end in an ApiException whose message is meant for the user. PollAsync must read the three
 * command fields, but report no command for a malformed body, an error status or an unreachable
 * server.
 */
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace DalriTec.Tests
{
    public class ApiClientTests
    {
        [Fact]
        public async Task FailedCalls_GiveAMessageForTheUser()
        {
            using (var server = new Responder { Status = 500, Body = "<html>hata</html>" })
            {
                var error = await Assert.ThrowsAsync<ApiException>(() => new ApiClient(server.Url + "/").ScanAsync("K", "1"));
                // A 500 reply with an HTML body gives a message built from the status code, not
                // from the body.
                Assert.Equal("İşlem başarısız (500).", error.Message);
            }

            var offline = await Assert.ThrowsAsync<ApiException>(() => new ApiClient(Responder.Unreachable).ActivateAsync("K", "D"));
            Assert.Equal("Sunucuya bağlanılamadı. İnternet bağlantısını kontrol edin.", offline.Message);
        }

        [Fact]
        public async Task Poll_ReadsTheCommands_AndAnyFailureGivesNone()
        {
            using (var server = new Responder { Body = "{\"restart\":true,\"update\":true,\"update_url\":\"http://127.0.0.1/Kurulum.exe\"}" })
            {
                var api = new ApiClient(server.Url);
                var poll = await api.PollAsync("KEY-1");
                Assert.True(poll.Restart);
                Assert.True(poll.Update);
                Assert.Equal("http://127.0.0.1/Kurulum.exe", poll.UpdateUrl);
                // The recorded line ends in a space because a GET sends an empty body.
                Assert.Equal("GET /api/device/poll KEY-1 ", server.Requests.Single());

                server.Body = "bozuk";
                AssertNoCommand(await api.PollAsync("KEY-1"));
                server.Status = 503;
                // A well-formed body with commands still counts for nothing when the status is
                // 503.
                server.Body = "{\"restart\":true,\"update\":true}";
                AssertNoCommand(await api.PollAsync("KEY-1"));
            }

            AssertNoCommand(await new ApiClient(Responder.Unreachable).PollAsync("KEY-1"));
        }

        private static void AssertNoCommand(PollResult poll)
        {
            Assert.False(poll.Restart);
            Assert.False(poll.Update);
        }
    }
}
