// Stand-in for the ACL library: the text that is written back.
namespace ACL.Net;

public class HttpResponse(string text)
{
    public string Text => text;
}
