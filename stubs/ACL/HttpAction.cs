// Stand-in for the ACL library: the parameters of a request's URL.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Web;

namespace ACL.Net;

public class HttpAction
{
    private readonly NameValueCollection _Parameters;

    public HttpAction(string url)
    {
        var index = url.IndexOf('?');
        _Parameters = HttpUtility.ParseQueryString(index < 0 ? "" : url[(index + 1)..]);
    }

    public string this[string name] => _Parameters[name];

    public IEnumerable<KeyValuePair<string, string>> GetParameters() =>
        _Parameters.AllKeys.Where(name => name != null)
            .Select(name => new KeyValuePair<string, string>(name.ToLowerInvariant(), _Parameters[name]));
}
