// Stand-in for the ACL library: the program's arguments, given as name=value.
using System;
using System.Collections.Generic;

namespace ACL.Sys;

public class AppArguments
{
    private readonly Dictionary<string, string> _Values = new(StringComparer.OrdinalIgnoreCase);

    public AppArguments(string[] args)
    {
        foreach (var arg in args)
        {
            var index = arg.IndexOf('=');

            if (index > 0)
                _Values[arg[..index]] = arg[(index + 1)..];
        }
    }

    public string this[string name] => _Values.TryGetValue(name, out var value) ? value : null;
}
