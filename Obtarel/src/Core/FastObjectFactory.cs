/*
 * Builds, once for each T, a delegate that runs T's parameterless constructor through emitted IL.
 * Callers can then create instances repeatedly without reflecting on each call.
 */
using System;
using System.Reflection.Emit;

namespace Obtarel.Core
{
    public static class FastObjectFactory<T> where T : class, new()
    {
        private static Func<T> s_createObjectFunction;

        static FastObjectFactory()
        {
            var t = typeof(T);

            var dm = new DynamicMethod("ctor$" + t.Name, t, null, t);
            var con = dm.GetILGenerator();
            // GetConstructor with Type.EmptyTypes finds the public parameterless constructor that
            // the new() constraint guarantees.
            con.Emit(OpCodes.Newobj, t.GetConstructor(Type.EmptyTypes));
            con.Emit(OpCodes.Ret);
            s_createObjectFunction = (Func<T>)dm.CreateDelegate(typeof(Func<T>));
        }

        public static Func<T> CreateObjectFunction
        {
            get { return s_createObjectFunction; }
        }
    }
}
