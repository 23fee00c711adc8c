/*
 * Callback signature that reports an exception along with its sender.
 */
using System;

namespace Obtarel.Threading
{
  public delegate void ExceptionHandler(object sender, Exception e);
}
