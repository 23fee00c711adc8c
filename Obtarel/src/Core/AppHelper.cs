/*
 * Reports whether the process is a web application. It looks up the System.Web HttpContext type by
 * reflection and checks that its static Current property is non-null, so System.Web is never
 * referenced directly. If any step throws, the result is false.
 */
using System;
using System.Reflection;

namespace Obtarel.Core
{
    public class AppHelper
    {
        public static bool IsCurrentAppWeb
        {
            get
            {
                var isWebApp = false;
                try
                {
                    // A process with no managed entry assembly is counted as web without any
                    // further checks.
                    if (Assembly.GetEntryAssembly() == null)
                    {
                        return true;
                    }

                    const string className =
                        "System.Web.HttpContext" +
                        ", System.Web, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";
                    const string propertyName = "Current";

                    // The false argument makes a missing type return null instead of throwing; the
                    // true argument makes the name match ignore case.
                    var type = Type.GetType(className, false, true);

                    if (type == null)
                    {
                        return false;
                    }

                    var property = type.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Static);

                    if (property == null)
                    {
                        return false;
                    }

                    var value = property.GetValue(null, null);

                    isWebApp = value != null;

                    return isWebApp;
                }
                catch { }

                return false;
            }
        }
    }
}
