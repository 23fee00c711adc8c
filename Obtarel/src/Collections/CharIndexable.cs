/*
 * Exposes a string's characters through IIndexable<char> by reading the index and the length
 * straight from the wrapped string. Both enumerators walk it by index through IndexableEnumerator.
 */
using System;
using System.Collections.Generic;
using System.Security;

namespace Obtarel.Collections
{
    public class CharIndexable : IIndexable<Char>, IEnumerable<Char>
    {
        readonly string _src;

        public CharIndexable( string source )
        {
            // The reference is kept as given, so a null source only fails later, when Length or
            // the indexer is used.
            _src = source;
        }

        public Char this[ int index ]
        {
            get { return _src[index]; }
        }

        public int Length
        {
            get { return _src.Length; }
        }


        public IEnumerator<char> GetEnumerator()
        {
            return new IndexableEnumerator<Char>(this);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return new IndexableEnumerator<Char>(this);
        }
    }
}
