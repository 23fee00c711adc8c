/*
 * Profiles named work; the name passed to Step defaults to the calling member, and the other two
 * methods wrap a delegate.
 */
using System;
using System.Runtime.CompilerServices;

namespace Obtarel.Diagnostics
{
  public interface IProfiler
  {
    IDisposable Step([CallerMemberName]string name = "");

    T ProfiledGet<T>(string name, Func<T> func);

    void ProfiledDo(string name, Action action);
  }
}
