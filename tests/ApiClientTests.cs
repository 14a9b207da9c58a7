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
                Assert.Equal("İşlem başarısız (500).", error.Message);
            }

            var offline = await Assert.ThrowsAsync<ApiException>(() => new ApiClient(Responder.Unreachable).ActivateAsync("K", "D"));
            Assert.Equal("Sunucuya bağlanılamadı. İnternet bağlantısını kontrol edin.", offline.Message);
        }
    }
}
