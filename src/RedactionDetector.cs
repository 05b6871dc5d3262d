/*
 * Finds the rectangles of OCR words that hold email addresses, IPv4 addresses or phone numbers.
 * Words with text and finite, positive bounds are grouped into rows by vertical centre and
 * overlap. Each row is sorted left to right and split into segments at wide gaps, and each
 * segment's words are joined with single spaces into one string for the regexes. Every match is
 * mapped back to the union of the words it touches, merged with any overlapping box found so far,
 * and returned.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;

namespace Renremex
{
    public sealed class OcrWord
    {
        public string Text { get; set; }
        public RectangleF Bounds { get; set; }
    }

    public sealed class OcrResult
    {
        public string Text { get; set; }
        public List<OcrWord> Words { get; set; }
        public OcrResult() { Text = ""; Words = new List<OcrWord>(); }
    }

    public static class RedactionDetector
    {
        /// <summary>
        /// Allows whitespace around dots and the @, since OCR text may space them apart. The
        /// lookarounds stop a match from starting or ending inside a longer word, and the last
        /// label must be 2 to 63 letters.
        /// </summary>
        private static readonly Regex Email = new Regex(
            @"(?<![\p{L}\p{N}_!#$%&'*+/=?^`{|}~.-])[\p{L}\p{N}_!#$%&'*+/=?^`{|}~-]+(?:\s*\.\s*[\p{L}\p{N}_!#$%&'*+/=?^`{|}~-]+)*\s*@\s*(?:[\p{L}\p{N}](?:[\p{L}\p{N}-]*[\p{L}\p{N}])?\s*\.\s*)+[\p{L}]{2,63}(?![\p{L}\p{N}_-])",
            PatternOptions);
        private static readonly Regex Ip = new Regex(@"(?<![\p{L}\p{N}_])(?:\d{1,3}\s*\.\s*){3}\d{1,3}(?![\p{L}\p{N}_])", PatternOptions);
        /// <summary>
        /// Matches 8 to 15 digits with an optional leading + and spaces, brackets, dots or hyphens
        /// between digits. For example, "+47 123 45 678" has 10 digits. IsPhoneCandidate filters
        /// matches further.
        /// </summary>
        private static readonly Regex Phone = new Regex(@"(?<![\p{L}\p{N}_])(?:\+\s*)?\d(?:[\s().-]*\d){7,14}(?![\p{L}\p{N}_])", PatternOptions);
        private const RegexOptions PatternOptions = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        public static List<RectangleF> FindSensitiveBounds(List<OcrWord> words)
        {
            var result = new List<RectangleF>();
            if (words == null || words.Count == 0) return result;
            var safeWords = new List<OcrWord>();
            foreach (var word in words)
                if (word != null && !string.IsNullOrWhiteSpace(word.Text) && ValidBounds(word.Bounds)) safeWords.Add(word);
            safeWords.Sort((a, b) => { int y = a.Bounds.Top.CompareTo(b.Bounds.Top); return y != 0 ? y : a.Bounds.Left.CompareTo(b.Bounds.Left); });

            var lines = new List<Line>();
            foreach (var word in safeWords)
            {
                // A word joins the nearest line whose centre is within 0.65 of the taller height
                // and whose band overlaps the word by at least 0.35 of the shorter height.
                // Example: a word with top 100 and height 20 (centre 110), tested against a line
                // at centre 114 with height 20, has distance 4 ≤ 13 and overlap 120−104 = 16 ≥ 7,
                // so it joins that line.
                Line match = null; float distance = float.MaxValue; float center = word.Bounds.Top + word.Bounds.Height / 2;
                foreach (var line in lines)
                {
                    float currentDistance = Math.Abs(center - line.Center);
                    float overlap = Math.Min(word.Bounds.Bottom, line.Center + line.Height / 2) - Math.Max(word.Bounds.Top, line.Center - line.Height / 2);
                    if (currentDistance <= Math.Max(word.Bounds.Height, line.Height) * 0.65f && overlap >= Math.Min(word.Bounds.Height, line.Height) * 0.35f && currentDistance < distance) { match = line; distance = currentDistance; }
                }
                if (match == null) { match = new Line(); lines.Add(match); }
                match.Add(word);
            }
            lines.Sort((a, b) => a.Center.CompareTo(b.Center));

            foreach (var line in lines)
            {
                line.Words.Sort((a, b) => a.Bounds.Left.CompareTo(b.Bounds.Left));
                // A large horizontal gap is a table/form column boundary. OCR
                // words must not be joined across it, or an email in one cell
                // can change a neighbouring value into a phone number.
                var segment = new List<OcrWord>();
                OcrWord previous = null;
                foreach (var word in line.Words)
                {
                    // The gap must exceed the larger of 36 and 2.8 times the taller height. With
                    // two words 20 high, that limit is 56.
                    if (previous != null && word.Bounds.Left - previous.Bounds.Right > Math.Max(36, Math.Max(previous.Bounds.Height, word.Bounds.Height) * 2.8f))
                    {
                        DetectSegment(segment, result);
                        segment.Clear();
                    }
                    segment.Add(word);
                    previous = word;
                }
                DetectSegment(segment, result);
            }
            return result;
        }

        private static bool ValidBounds(RectangleF bounds)
        {
            return bounds.Width > 0 && bounds.Height > 0 && !float.IsNaN(bounds.X) && !float.IsInfinity(bounds.X) && !float.IsNaN(bounds.Y) && !float.IsInfinity(bounds.Y) && !float.IsNaN(bounds.Width) && !float.IsInfinity(bounds.Width) && !float.IsNaN(bounds.Height) && !float.IsInfinity(bounds.Height);
        }

        private static void DetectSegment(List<OcrWord> words, List<RectangleF> boxes)
        {
            if (words.Count == 0) return;

            // Each word's whitespace is collapsed and its start and length are recorded, so regex
            // indices map back to words. For "a@b" and "c.com", the spans are 0–3 and 4–9.
            var content = new StringBuilder();
            var spans = new List<WordSpan>();
            foreach (var word in words)
            {
                if (content.Length > 0) content.Append(' ');
                string text = Regex.Replace(word.Text.Trim(), @"\s+", " ");
                spans.Add(new WordSpan { Word = word, Start = content.Length, Length = text.Length });
                content.Append(text);
            }

            string textContent = content.ToString();
            foreach (Match match in Email.Matches(textContent)) AddMatch(match, spans, boxes);
            foreach (Match match in Ip.Matches(textContent))
            {
                var parts = Regex.Replace(match.Value, "\\s", "").Split('.');
                bool valid = parts.Length == 4;
                foreach (string part in parts) { int number; if (!int.TryParse(part, out number) || number > 255) { valid = false; break; } }
                if (valid) AddMatch(match, spans, boxes);
            }
            foreach (Match match in Phone.Matches(textContent)) if (IsPhoneCandidate(textContent, match)) AddMatch(match, spans, boxes);
        }

        private static bool IsPhoneCandidate(string content, Match match)
        {
            // Skipping separators, a neighbouring digit means the match is only part of a longer
            // number. In "1234 5678 9012 3456 7890", the regex settles on the first twelve digits,
            // and the 3 after the next space rejects the match.
            int before = match.Index - 1;
            while (before >= 0 && IsPhoneSeparator(content[before])) before--;
            if (before >= 0 && char.IsDigit(content[before])) return false;

            int after = match.Index + match.Length;
            while (after < content.Length && IsPhoneSeparator(content[after])) after++;
            if (after < content.Length && char.IsDigit(content[after])) return false;

            // Token ends are found by walking to whitespace or : ; , [ ] { }. So "tel:12345678"
            // keeps its label outside the token, while "ID-12345678" has letters inside it and is
            // rejected.
            int tokenStart = match.Index;
            while (tokenStart > 0 && !IsTokenBoundary(content[tokenStart - 1])) tokenStart--;
            int tokenEnd = match.Index + match.Length;
            while (tokenEnd < content.Length && !IsTokenBoundary(content[tokenEnd])) tokenEnd++;
            // A telephone number may use separators such as "+47 123 45 678",
            // but a label immediately before or immediately after the value
            // means the value belongs to the label's field.
            for (int i = tokenStart; i < match.Index; i++) if (char.IsLetter(content[i]) || content[i] == '_') return false;
            for (int i = match.Index + match.Length; i < tokenEnd; i++) if (char.IsLetter(content[i]) || content[i] == '_') return false;

            string withoutSpaces = Regex.Replace(match.Value, @"\s", "");
            if (Regex.IsMatch(withoutSpaces, @"^\d{1,3}(?:\.\d{1,3}){3}$")) return false;
            // Date-like values are excluded only when the entire value is a
            // date.
            string wholeDate = Regex.Replace(match.Value.Trim(), @"\s+", " ");
            DateTime ignoredDate;
            // Whitespace was collapsed to single spaces first, so the space-separated layouts
            // still match unevenly spaced OCR text.
            if (DateTime.TryParseExact(wholeDate, new[] { "yyyy-MM-dd", "yyyy.MM.dd", "yyyy MM dd", "dd-MM-yyyy", "dd.MM.yyyy", "dd MM yyyy", "d-M-yyyy", "d.M.yyyy" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out ignoredDate)) return false;
            return true;
        }

        private static bool IsPhoneSeparator(char value)
        {
            return char.IsWhiteSpace(value) || value == '(' || value == ')' || value == '.' || value == '-';
        }

        private static bool IsTokenBoundary(char value)
        {
            return char.IsWhiteSpace(value) || value == ':' || value == ';' || value == ',' || value == '[' || value == ']' || value == '{' || value == '}';
        }

        /// <summary>
        /// Unions the bounds of every word whose span overlaps the match's range. The result then
        /// absorbs each existing box it touches or contains, repeating until nothing merges,
        /// because each union can reach boxes it missed before. Scanning backwards keeps RemoveAt
        /// from shifting unvisited indices.
        /// </summary>
        private static void AddMatch(Match match, List<WordSpan> spans, List<RectangleF> boxes)
        {
            RectangleF result = RectangleF.Empty;
            int end = match.Index + match.Length;
            foreach (var span in spans) if (span.Start < end && span.Start + span.Length > match.Index) result = result.IsEmpty ? span.Word.Bounds : RectangleF.Union(result, span.Word.Bounds);
            if (result.IsEmpty) return;
            bool merged;
            do
            {
                merged = false;
                for (int i = boxes.Count - 1; i >= 0; i--) if (boxes[i].IntersectsWith(result) || boxes[i].Contains(result) || result.Contains(boxes[i]))
                {
                    result = RectangleF.Union(result, boxes[i]);
                    boxes.RemoveAt(i);
                    merged = true;
                }
            } while (merged);
            boxes.Add(result);
        }

        private sealed class WordSpan { public OcrWord Word; public int Start; public int Length; }
        private sealed class Line
        {
            public float Center;
            public float Height;
            public readonly List<OcrWord> Words = new List<OcrWord>();
            /// <summary>
            /// Both means update incrementally. A line at centre 110 with one word, given a word
            /// centred at 116, moves to (110·1 + 116) / 2 = 113.
            /// </summary>
            public void Add(OcrWord word) { int count = Words.Count; Center = (Center * count + word.Bounds.Top + word.Bounds.Height / 2) / (count + 1); Height = (Height * count + word.Bounds.Height) / (count + 1); Words.Add(word); }
        }
    }
}
