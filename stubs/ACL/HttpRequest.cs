// Stand-in for the ACL library: a request as the gateway reads it.
namespace ACL.Net;

public class HttpRequest(string method, string url)
{
    public HttpAction HeaderAction { get; } = new HttpAction(url);

    public string FullRequestLine => method + " " + url;
}
