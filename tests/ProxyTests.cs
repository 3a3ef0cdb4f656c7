using System.Net.Http;
using Xunit;

namespace RestApi.Tests
{
    public class ProxyTests
    {
        [Fact]
        public void ProxyStartsAndListsNoSessions()
        {
            var port = TapProcess.FreePort();
            using var proxy = new TapProcess("restapi", "--address", "http://127.0.0.1", "--port", port.ToString());
            Assert.True(proxy.WaitFor($"TapManager listening on the following addresses: http://127.0.0.1:{port}"), proxy.Output);
            using var client = new HttpClient();
            Assert.Equal("[]", client.GetStringAsync($"http://127.0.0.1:{port}/session").Result);
        }
    }
}
