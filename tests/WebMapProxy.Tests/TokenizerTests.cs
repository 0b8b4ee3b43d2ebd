/*
 * Round-trip tests of Tokenizer with the project's Encryptor. A token is made either from a
 * MakeTokenModel or from login, password, UTC offset, UserRestrictions and IDC, and then parsed
 * back with Tokenizer(encryptor, token). The model path must shift local dates to UTC by the
 * offset, while the restrictions path keeps its view dates unchanged. Tokens that can't be read
 * must leave the parsed fields null.
 */
using System;
using DBLayer;
using DBLayer.Interfaces;
using Shared;
using Xunit;

namespace WebMapProxy.Tests
{
    public class TokenizerTests
    {
        /// <summary>
        /// The same encryptor instance both makes and reads every token.
        /// </summary>
        private readonly IEncryptor encryptor = new FendeFen.Helpers.Encryptor();

        [Fact]
        public void TokenFromModelReadsBackWithDatesMovedToUtc()
        {
            // With UTCOffset 180 minutes, SFrom "2026-12-13 08:30" must read back as 05:30 and STo
            // "2026-12-14T18:00:00" as 15:00, three hours earlier; both the space and the 'T' date
            // forms are used.
            var made = new Tokenizer(encryptor, new MakeTokenModel
            {
                SLogin = "alice", SPass = "secret", UTCOffset = 180, SDevices = new[] { 7, 42 },
                SFrom = "2026-12-13 08:30", STo = "2026-12-14T18:00:00",
                carPath = "1/2", geoPathFilter = "3", geoPathShow = "4/5",
            });
            var read = new Tokenizer(encryptor, made.Token);
            Assert.Equal(("alice", "secret", TimeSpan.FromMinutes(180)), (read.Login, read.Pass, read.UTCOffset));
            Assert.Equal(new[] { 7, 42 }, read.Serials);
            Assert.Equal(new DateTime(2026, 12, 13, 5, 30, 0), read.SFrom);
            Assert.Equal(new DateTime(2026, 12, 14, 15, 0, 0), read.STo);
            Assert.Equal(("1/2", "3", "4/5"), (read.carPath, read.geoPathFilter, read.geoPathShow));
        }

        [Fact]
        public void TokenFromRestrictionsReadsBackWithViewDatesAndIdc()
        {
            var restrictions = new UserRestrictions { ViewFrom = new DateTime(2026, 1, 2, 3, 4, 5), ViewTo = new DateTime(2026, 2, 3) };
            // An offset of -60 minutes and IDC 17; ViewFrom and ViewTo are expected back exactly,
            // not shifted by the offset.
            var made = new Tokenizer(encryptor, "bob", "pw", TimeSpan.FromMinutes(-60), restrictions, 17);
            var read = new Tokenizer(encryptor, made.Token);
            Assert.Equal(("bob", "pw", TimeSpan.FromMinutes(-60), 17), (read.Login, read.Pass, read.UTCOffset, read.IDC));
            Assert.Equal((restrictions.ViewFrom, restrictions.ViewTo), (read.SFrom, read.STo));
            // No devices given here, and Serials comes back as an empty array, not null.
            Assert.Empty(read.Serials);
        }

        /// <summary>
        /// One string that isn't hex, and one that is hex but not a token made by Tokenizer.
        /// </summary>
        [Theory]
        [InlineData("not hex")]
        [InlineData("00112233445566778899AABBCCDDEEFF")]
        public void DamagedTokenLeavesFieldsEmpty(string token)
        {
            var read = new Tokenizer(encryptor, token);
            // Unlike a token with no devices, a token that can't be read leaves Serials null as
            // well.
            Assert.Equal((null, null, null, null), (read.Login, read.Pass, read.Serials, read.SFrom));
        }
    }
}
