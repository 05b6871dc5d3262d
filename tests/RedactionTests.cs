using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Xunit;

namespace Renremex.Tests
{
    public class RedactionTests
    {
        static OcrWord W(string text, float x, float y, float w, float h = 20) { return new OcrWord { Text = text, Bounds = new RectangleF(x, y, w, h) }; }

        /// <summary>Words on one line, 10 apart, 12 wide per character.</summary>
        static List<OcrWord> Line(float y, params string[] texts)
        {
            var words = new List<OcrWord>(); float x = 0;
            foreach (string t in texts) { words.Add(W(t, x, y, t.Length * 12)); x += t.Length * 12 + 10; }
            return words;
        }

        static List<RectangleF> Find(IEnumerable<OcrWord> words) { return RedactionDetector.FindSensitiveBounds(words.ToList()); }
        static RectangleF Span(List<OcrWord> words, int first, int last) { return RectangleF.Union(words[first].Bounds, words[last].Bounds); }

        [Fact]
        public void FindsEmailPhoneAndIpAsTheUnionOfTheirWords()
        {
            var email = Line(0, "Kontakt", "ola.nordmann", "@", "firma.no");
            var phone = Line(100, "Ring", "+47", "123", "45", "678", "nå");
            var ip = Line(200, "Server", "192.168.1.10");
            var found = Find(email.Concat(phone).Concat(ip));
            Assert.Equal(new[] { Span(email, 1, 3), Span(phone, 1, 4), ip[1].Bounds }, found);
        }

        [Fact]
        public void NumbersThatAreNotContactDetailsAreNotReported()
        {
            Assert.Empty(Find(Line(0, "192.168.10.256")));        // an octet over 255
            Assert.Empty(Find(Line(0, "2024-01-31")));            // a whole date
            Assert.Empty(Find(Line(0, "1234", "5678", "9012", "3456", "78"))); // slice of a longer number
            Assert.Empty(Find(Line(0, "ID-12345678")));           // label glued before
            Assert.Empty(Find(Line(0, "12345678-A")));            // label glued after
            var dated = Line(0, "2024-01-31", "12");
            Assert.Equal(new[] { Span(dated, 0, 1) }, Find(dated)); // a date with a number is no whole date
            var colon = Line(0, "ID:12345678");
            Assert.Equal(new[] { colon[0].Bounds }, Find(colon));  // a colon separates tokens
            var spaced = Line(0, "tlf", "12345678");
            Assert.Equal(new[] { spaced[1].Bounds }, Find(spaced));
        }

        [Fact]
        public void WideColumnGapKeepsCellsApart()
        {
            // Joined, "12345678 9@firma.no" makes the number part of the e-mail's token, so it is not a phone.
            Func<float, List<RectangleF>> find = gap => Find(new[] { W("12345678", 0, 0, 96), W("9@firma.no", 96 + gap, 0, 120) });
            Assert.Equal(new[] { new RectangleF(106, 0, 120, 20) }, find(10));
            Assert.Equal(new[] { new RectangleF(0, 0, 96, 20), new RectangleF(156, 0, 120, 20) }, find(60));
        }

        [Fact]
        public void TouchingBoxesAreMergedUntilNoneTouch()
        {
            // The phone touches only a@b.no (stored first); their union reaches c@d.no (stored second).
            var words = new[] { W("a@b.no", 0, 0, 50), W("12345678", 45, 15, 40), W("c@d.no", 0, 25, 30) };
            Assert.Equal(new[] { new RectangleF(0, 0, 85, 45) }, Find(words));
        }

        [Fact]
        public void InvalidWordsAreDropped()
        {
            var valid = W("a@b.no", 0, 300, 60);
            // Each bridge word, if kept, would join "1234" and "9012" across the gap into a phone number.
            var words = new List<OcrWord> { null, W("12345678", float.NaN, 100, 90), W("12345678", 0, 200, 90, float.PositiveInfinity), valid,
                W("1234", 0, 400, 48), W("   ", 60, 400, 60), W("9012", 130, 400, 48), W("1234", 0, 500, 48), W("5678", 90, 500, 0), W("9012", 130, 500, 48) };
            Assert.Equal(new[] { valid.Bounds }, Find(words));
            Assert.Empty(RedactionDetector.FindSensitiveBounds(null));
        }

        [Fact]
        public void WordOrderDoesNotMatter()
        {
            // A staircase: the middle word joins whichever neighbour forms a line first.
            var words = new List<OcrWord> { W("1234", 0, 0, 48), W("5678", 58, 12, 48), W("9012", 116, 24, 48) };
            words.AddRange(Line(100, "Ring", "+47", "123", "45", "678", "eller", "ola@firma.no", "10.1.2.3"));
            var sorted = Find(words);
            Assert.Equal(new RectangleF(0, 0, 106, 32), sorted[0]);
            Assert.Equal(sorted, Find(Enumerable.Reverse(words)));
            for (int seed = 1; seed <= 5; seed++) { var random = new Random(seed); Assert.Equal(sorted, Find(words.OrderBy(w => random.Next()))); }
        }
    }
}
