using System;
using Obtarel.Collections;
using Obtarel.Parsing;

namespace Obtarel.Pmu.Parsing
{
    /// <summary>
    /// A parser that hands the source to a delegate.
    /// </summary>
    public class DelegateParser<T> : IParser<T>
    {
        private readonly Func<IIndexable<byte>, IParserResult<T>> _parse;

        public DelegateParser(Func<IIndexable<byte>, IParserResult<T>> parse)
        {
            _parse = parse;
        }

        public IParserResult<T> Parse(IIndexable<byte> source)
        {
            return _parse(source);
        }
    }
}
