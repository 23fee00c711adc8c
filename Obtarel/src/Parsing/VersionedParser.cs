/*
 * Chooses among several parsers by a version number read from a callback. Each parser is paired
 * with the lowest version it handles, and the pairs are sorted from highest to lowest. The first
 * pair whose minimum is at or below the current version wins. The version is read again on each
 * Parse, and a new parser is chosen only when the version differs from the last one used. The
 * nested fluent composer builds such a parser step by step and, by default, clears bit 0x8000 from
 * the version before it is compared.
 */
using System;

namespace Obtarel.Parsing
{
    using System.Collections.Generic;
    using System.Linq;

    using Obtarel.Collections;
    using Obtarel.Extensions;

    public class VersionedParser<T> : IParser<T>
    {
        private readonly Func<int> _versionProvider;

        /// <summary>
        /// The list is sorted from highest minimum version to lowest, and its last entry must have
        /// minimum 0.
        /// </summary>
        private readonly IIndexable<Tuple<int, IParser<T>>> _parsers;

        /// <summary>
        /// This is the version for which _currentParser was chosen.
        /// </summary>
        private volatile int _previousVersion;
        private IParser<T> _currentParser;

        public IIndexable<Tuple<int, IParser<T>>> Parsers => _parsers;

        public IParser<T> CurrentParser
        {
            get
            {
                // Each access calls the provider at least once, and twice when the version has
                // changed.
                GetNewParserIfNeeded();
                return _currentParser;
            }
        }

        public VersionedParser(Func<int> versionProvider, params Tuple<int, IParser<T>>[] parsers)
        {
            versionProvider.ThrowIfNull(nameof(versionProvider));
            parsers.ThrowIfNull(nameof(parsers));

            if (parsers.Length == 0)
            {
                throw new ArgumentException("at least one parser needed");
            }

            _versionProvider = versionProvider;

            var l = parsers.ToList();
            // Sorting on the negated key gives descending order; for example, minimums 0, 5, 3
            // become 5, 3, 0.
            l.InsertionSort(p => -p.Item1);// order from highest to lowest

            _parsers = l.AsIndexable();
            // The version-0 check ensures that the search in GetNewParser finds a parser for any
            // version of 0 or more.
            EnsureAllVersionsSupported();
            GetNewParser();
        }

        private void GetNewParserIfNeeded()
        {
            var newVersion = _versionProvider();

            // For example, with a previous version of 3 and the provider now returning 7, the
            // parser is chosen again.
            if (newVersion != _previousVersion)
            {
                GetNewParser();
            }
        }

        private void GetNewParser()
        {
            // The provider is called again rather than reusing the value just compared, so the
            // stored version is whatever the provider returns at this moment.
            _previousVersion = _versionProvider();

            // list of parsers is ordered from highest version to lowest
            for (int i = 0; i < _parsers.Length; i++)
            {
                // Example: with minimums 5, 3, 0 and version 4, the 5 is skipped and the parser
                // paired with 3 is chosen.
                if (_parsers[i].Item1 <= _previousVersion)
                {
                    _currentParser = _parsers[i].Item2;
                    return;
                }
            }

            // This is reached only when the version is below every minimum, for example a negative
            // version, since the constructor requires a 0 entry.
            throw new InvalidOperationException(
                @"Error in {0} - parser not found for version {1}".FormatWith(this, _previousVersion));
        }

        private void EnsureAllVersionsSupported()
        {
            // After sorting, the last entry holds the lowest minimum.
            if (_parsers.Last().Item1 != 0)
            {
                throw new ArgumentException(
                    "at least one parser should have a min fw version '0' to support all versions");
            }
        }

        public IParserResult<T> Parse(IIndexable<byte> source)
        {
            return CurrentParser.Parse(source);
        }
    }

    // API class, easy to use with code prediction
    public class VersionedParser
    {
        /// <summary>
        /// ignoreUnofficialFlag defaults to true, so bit 0x8000 is cleared unless the caller passes
        /// false.
        /// </summary>
        public static FluentVersionedParserComposer<T> ForMessage<T>(bool ignoreUnofficialFlag = true)
        {
            return new FluentVersionedParserComposer<T>(ignoreUnofficialFlag);
        }


        public class FluentVersionedParserComposer<T>
        {
            private readonly bool _ignoreUnofficialFlag;

            public FluentVersionedParserComposer(bool shouldIgnoreUnofficialFlag)
            {
                _ignoreUnofficialFlag = shouldIgnoreUnofficialFlag;
            }

            public VersionedParserComposer UsingVersionProvider(Func<int> versionProvider)
            {
                Func<int> resultingVersionProvider = versionProvider;

                if (_ignoreUnofficialFlag)
                {
                    // Only bit 0x8000 is cleared; for example, 0x8005 becomes 5 and is compared as
                    // version 5.
                    resultingVersionProvider = () => versionProvider() & ~0x8000;
                }

                return new VersionedParserComposer(resultingVersionProvider);
            }

            public class VersionedParserComposer
            {
                private readonly Func<int> _versionProvider;
                private readonly List<Tuple<int, IParser<T>>> _parsers = new List<Tuple<int, IParser<T>>>();

                public VersionedParserComposer(Func<int> versionProvider)
                {
                    _versionProvider = versionProvider;
                }

                /// <summary>
                /// Nothing is added until ThenUse is called on the returned helper.
                /// </summary>
                public VersionedParserTupleComposer IfVersionAtLeast(int version)
                {
                    return new VersionedParserTupleComposer(this, version);
                }

                public VersionedParserComposer OtherwiseUse(IParser<T> parser)
                {
                    // This registers the parser with minimum version 0, the entry the
                    // VersionedParser constructor requires; each call adds another 0 entry.
                    _parsers.Add(new Tuple<int, IParser<T>>(0, parser));
                    return this;
                }

                public VersionedParser<T> Create()
                {
                    // The order of the Add calls doesn't matter because VersionedParser sorts
                    // them; an empty list, or one without a 0 entry, makes the constructor throw
                    // ArgumentException.
                    return new VersionedParser<T>(_versionProvider, _parsers.ToArray());
                }

                public class VersionedParserTupleComposer
                {
                    private readonly VersionedParserComposer _parent;
                    private readonly int _version;

                    public VersionedParserTupleComposer(VersionedParserComposer parent, int version)
                    {
                        _parent = parent;
                        _version = version;
                    }

                    public VersionedParserComposer ThenUse(IParser<T> parser)
                    {
                        // ThenUse adds to the parent's private list, which the nested class can
                        // reach, and returns the parent so the chain can continue.
                        _parent._parsers.Add(new Tuple<int, IParser<T>>(_version, parser));
                        return _parent;
                    }
                }
            }
        }
    }
}
