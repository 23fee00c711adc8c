/*
 * Pairs a 16-bit cookie with the type it identifies, and precomputes the cookie's little-endian
 * bytes. For example, 0xdeda is stored as the bytes 0xda, 0xde.
 */
using System;

using Obtarel.Collections;
using Obtarel.Conversion;

namespace Obtarel.Weld.Communication.Messages
{
    internal class TypeCookie<T>
    {
        private readonly UInt16 _cookie;
        private readonly IIndexable<byte> _bytes;
        private readonly T _type;
        public TypeCookie(UInt16 cookie, T type)
        {
            _cookie = cookie;
            _bytes = Endian.Little.GetBytes(cookie).AsIndexable();
            _type = type;
        }

        public UInt16 Cookie { get { return _cookie; } }
        public IIndexable<byte> CookieBytes { get { return _bytes; } }
        public T Type { get { return _type; } }

    }
}
