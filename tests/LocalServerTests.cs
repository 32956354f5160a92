using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

public class LocalServerTests
{
    private static readonly byte[] Page = Encoding.UTF8.GetBytes("<title>GE Kéziszerszám VBF</title>");
    private static readonly byte[] Icon = { 0, 0, 1, 0 };

    private static (HttpStatusCode, string, byte[]) Get(string url)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        request.Proxy = null;
        HttpWebResponse response;
        try { response = (HttpWebResponse)request.GetResponse(); }
        catch (WebException exception) when (exception.Response != null) { response = (HttpWebResponse)exception.Response; }
        using (response)
        using (MemoryStream body = new MemoryStream())
        {
            response.GetResponseStream().CopyTo(body);
            return (response.StatusCode, response.ContentType, body.ToArray());
        }
    }

    [Fact]
    public void ServesPageAndIconOnLoopbackAndNothingElse()
    {
        using (LocalServer server = new LocalServer(42391, Page, Icon, () => true))
        {
            Assert.Equal("http://127.0.0.1:42391/", server.Url);
            var page = Get(server.Url);
            Assert.Equal((HttpStatusCode.OK, "text/html; charset=utf-8"), (page.Item1, page.Item2));
            Assert.Equal(Page, page.Item3);
            var icon = Get(server.Url + "favicon.ico");
            Assert.Equal((HttpStatusCode.OK, "image/x-icon"), (icon.Item1, icon.Item2));
            Assert.Equal(Icon, icon.Item3);
            Assert.Equal(HttpStatusCode.NotFound, Get(server.Url + "app.js").Item1);
        }
    }

    [Fact]
    public void AsksTheLicenceOnEveryRequest()
    {
        bool active = true;
        using (LocalServer server = new LocalServer(42392, Page, Icon, () => active))
        {
            Assert.Equal(HttpStatusCode.OK, Get(server.Url).Item1);
            active = false;
            Assert.Equal(HttpStatusCode.Forbidden, Get(server.Url).Item1);
            Assert.Equal(HttpStatusCode.Forbidden, Get(server.Url + "favicon.ico").Item1);
        }
    }

    [Fact]
    public void TakenPortThrowsSocketException()
    {
        using (new LocalServer(42393, Page, Icon, () => true))
        {
            Assert.Throws<SocketException>(() => new LocalServer(42393, Page, Icon, () => true));
        }
    }
}
