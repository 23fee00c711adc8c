/*
 * Parses a text block identified by one of five 16-bit cookies, each tied to a block type. A
 * channel number is read from bytes 2 and 3, and the block length depends on the type. The text is
 * read as ASCII up to the first zero byte, and long lines are broken with CRLF at 40 characters.
 */
using System;

using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Weld.Communication.Messages;
using Obtarel.Weld.Entities;
using System.Text;
using System.Collections.Generic;

namespace Obtarel.Weld.Communication.Parsers
{
    internal class RecordTextBlockParser : MultipleCookieParserBase<TextBlock, TextBlockType>
    {
        /// <summary>
        /// Reports 48 as this parser's Length, the same as a grinding block; the length for each
        /// type comes from GetLengthFromCookie.
        /// </summary>
        public override int Length { get { return 48; } }

        public override IEnumerable<TypeCookie<TextBlockType>> GetCookies()
        {
            return new ListIndexable<TypeCookie<TextBlockType>>(new TypeCookie<TextBlockType>[]{
                new TypeCookie<TextBlockType>(0xdeda, TextBlockType.WeldingBlock),
                new TypeCookie<TextBlockType>(0xbaba, TextBlockType.GrindingBlock),
                new TypeCookie<TextBlockType>(0xc1ca, TextBlockType.TrimmingBlock),
                new TypeCookie<TextBlockType>(0xcafe, TextBlockType.MoldingBlock),
                new TypeCookie<TextBlockType>(0xf1fa, TextBlockType.TestBlock)
            });
        }

        public override IParserResult<TextBlock> ParseWithKnownCookie(TypeCookie<TextBlockType> cookie, IIndexable<byte> source)
        {
            int fullLength = this.GetLengthFromCookie(cookie, source);
            // Subtracts the 2-byte cookie, the 2-byte channel and two more bytes, so a 906-byte
            // block leaves 900 bytes for text and a 48-byte block leaves 42.
            int dataLength = fullLength - 2 - 2 - 2;

            int pos = 2;
            UInt16 channel = Endian.Little.ToUInt16(source, pos);

            // Text starts at byte 4 and ends at the first zero byte or after dataLength bytes,
            // whichever comes first.
            string blockText = source.Skip(4)
                .Take(dataLength)
                .TakeWhile(b => b != 0)
                .ToArray()
                .ToAsciiString();

            blockText = BreakLongLines(blockText, 40);

            return ParserResult<TextBlock>.Success(new TextBlock()
            {
                ChannelNumber = channel,
                BlockText = blockText,
                Type = cookie.Type
            }, fullLength);
        }

        /// <summary>
        /// Every block type except the test block is expected to end with a CRC.
        /// </summary>
        protected override bool EndsWithCRC(TypeCookie<TextBlockType> cookie)
        {
            return cookie.Type != TextBlockType.TestBlock;
        }

        private string BreakLongLines(string textBlock, int maxLen)
        {
            var textBlockBuilder = new StringBuilder(textBlock.Length);
            int cnt = 0;
            bool hasBreaks = false;
            for (int i = 0; i < textBlock.Length; i++)
            {
                var c = textBlock[i];
                if (c == '\r' || c == '\n')
                {
                    // A CR or LF restarts the character count for the line.
                    cnt = 0;
                    textBlockBuilder.Append(c);
                }
                else
                {
                    cnt++;

                    // Implicitly breaking line
                    if (cnt > maxLen && i + 1 < textBlock.Length && textBlock[i + 1] != '\r')
                    {
                        textBlockBuilder.Append("\r\n");
                        cnt = 0;
                        hasBreaks = true;
                    }

                    // Append character
                    textBlockBuilder.Append(c);
                }
            }

            // Returns the original string unchanged when no break was added.
            return hasBreaks
                ? textBlockBuilder.ToString()
                : textBlock;
        }

        public override int GetLengthFromCookie(TypeCookie<TextBlockType> cookie, IIndexable<byte> data)
        {
            // Welding, molding and test blocks are 906 bytes, grinding blocks 48 and trimming
            // blocks 90; any other type throws NotImplementedException.
            switch (cookie.Type)
            {
                case TextBlockType.WeldingBlock:
                case TextBlockType.MoldingBlock:
                case TextBlockType.TestBlock:
                    return 906;
                case TextBlockType.GrindingBlock:
                    return 48;
                case TextBlockType.TrimmingBlock:
                    return 90;
                default:
                    throw new NotImplementedException("Unknown text block type");
            }
        }
    }
}
