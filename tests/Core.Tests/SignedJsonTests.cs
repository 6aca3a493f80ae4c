/*
 * Tests SignedJson: strict parsing, the canonical text that signatures cover, and RSA verification
 * of a payload against a signature.
 */
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrabeRex.Lite.Tests
{
    public class SignedJsonTests
    {
        [Fact]
        public void CanonicalSortsKeysDropsWhitespaceAndEscapes()
        {
            var value = SignedJson.Parse("{ \"b\": 9007199254740991, \"a\": { \"d\": \"q\\\"\\\\\\u0001\\n\u00e9\", \"c\": [true, null, -1] } }");
            // Keys are sorted at every level and whitespace is dropped. Quote, backslash, newline
            // and the control character stay escaped, while é is written as is. 9007199254740991
            // is 2^53−1, the largest integer that still passes.
            Assert.Equal("{\"a\":{\"c\":[true,null,-1],\"d\":\"q\\\"\\\\\\u0001\\n\u00e9\"},\"b\":9007199254740991}", SignedJson.Canonical(value));
        }

        [Fact]
        public void ValuesThatCannotBeSignedAreRefused()
        {
            // 2^53 is one past the limit, and a fraction is refused as well.
            Assert.Throws<InvalidDataException>(() => SignedJson.Parse("{\"a\":9007199254740992}"));
            Assert.Throws<InvalidDataException>(() => SignedJson.Parse("{\"a\":1.5}"));
            // Lone or reversed surrogates, escaped or raw, cannot be signed; a proper pair is
            // written out as the raw character.
            Assert.Throws<InvalidDataException>(() => SignedJson.Parse("{\"a\":\"\\ud800\"}"));
            Assert.Throws<InvalidDataException>(() => SignedJson.Parse("{\"a\":\"\\udc00\\ud800\"}"));
            Assert.Throws<InvalidDataException>(() => SignedJson.Parse("{\"a\":\"x\ud800\"}"));
            Assert.Equal("\"\ud83d\ude00\"", SignedJson.Canonical(SignedJson.Parse("{\"a\":\"\\ud83d\\ude00\"}")["a"]));
        }

        [Fact]
        public void DuplicateKeysAndTrailingContentAreRefused()
        {
            Assert.Throws<JsonReaderException>(() => SignedJson.Parse("{\"a\":1,\"a\":2}"));
            // A second top-level value fails in the reader, while a trailing comment reaches the
            // parser's own check.
            Assert.Throws<JsonReaderException>(() => SignedJson.Parse("{\"a\":1} {\"b\":2}"));
            Assert.Equal("Trailing JSON content", Assert.Throws<InvalidDataException>(() => SignedJson.Parse("{\"a\":1} /* more */")).Message);
        }

        [Fact]
        public void ASignatureOverOtherContentDoesNotVerify()
        {
            var key = new TestKey(); var payload = new JObject { ["a"] = 1 };
            var signature = key.Sign(payload);
            SignedJson.Verify(payload, signature, key.Public);
            // Changing the payload after signing changes its canonical text, so verification
            // fails.
            payload["a"] = 2;
            Assert.Equal("RSA signature mismatch", Assert.Throws<InvalidDataException>(() => SignedJson.Verify(payload, signature, key.Public)).Message);
        }
    }
}
