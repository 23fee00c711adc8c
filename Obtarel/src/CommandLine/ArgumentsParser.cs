/*
 * Reads command-line arguments of the form name=value. Names are matched without regard to case;
 * a name that was not given reads as null, and an argument without '=' is a name with an empty
 * value.
 */
using System;
using System.Collections.Generic;

namespace Obtarel.CommandLine
{
  public class ArgumentsParser
  {
    private readonly Dictionary<string, string> _arguments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public ArgumentsParser(string[] args)
    {
      foreach (var arg in args)
      {
        var separator = arg.IndexOf('=');
        var name = separator < 0 ? arg : arg.Substring(0, separator);
        _arguments[name] = separator < 0 ? "" : arg.Substring(separator + 1);
      }
    }

    public string this[string name] => _arguments.TryGetValue(name, out var value) ? value : null;
  }
}
