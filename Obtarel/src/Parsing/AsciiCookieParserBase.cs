/*
 * Gives the base parser its cookie bytes by ASCII-encoding a text cookie that derived classes
 * declare. The bytes are built on the first read of CookieBytes and kept in a field. When
 * CacheCookie is overridden to return false, every read encodes again, so a Cookie whose text
 * changes is picked up each time. The byte order goes straight to the base constructor.
 */
namespace Obtarel.Parsing
{
    using System;
    using System.Text;

    using Obtarel.Conversion;

    [System.CLSCompliant(false)]
    public abstract class AsciiCookieParserBase<Tresult> : BinaryCookieParserBase<Tresult>
    {
        private byte[] _cookieBytes;

        #region Overrides - default behaviors can be overriden for advanced users

        protected virtual bool CacheCookie => true;

        #endregion

        #region Abstract members for developers

        public abstract string Cookie { get; }

        /// <summary>
        /// The result for a message that has not fully arrived yet.
        /// </summary>
        protected static IParserResult<Tresult> NotEnoughData => ParserResult<Tresult>.NotEnoughData;

        #endregion

        public AsciiCookieParserBase(Endian endian)
            : base(endian)
        {
        }

        #region implemented Properties

        //  implemented base members

        public override byte[] CookieBytes
        {
            get
            {
                // With caching on, the bytes are built once, and later changes to Cookie are not
                // seen.
                if (_cookieBytes == null || !CacheCookie)
                {
                    // The rejected case is whatever IsNullOrEmpty reports for Cookie; it fails
                    // with InvalidOperationException on each read until Cookie is fixed.
                    if (Cookie.IsNullOrEmpty())
                    {
                        throw new InvalidOperationException("Invalid parser configuration: Cookie is null");
                    }

                    // Encoding.ASCII gives one byte per character and turns characters outside the
                    // ASCII range into '?'.
                    _cookieBytes = Encoding.ASCII.GetBytes(Cookie);
                }

                return _cookieBytes;
            }
        }

        #endregion
    }
}
