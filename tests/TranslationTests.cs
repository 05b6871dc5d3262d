/*
 * Tests L, which translates between English and Norwegian ("nb"). Translates switches language,
 * checks text pairs through L.T and always switches back to English. The cases cover exact entries
 * in both directions, and texts split at line breaks, pipes, separators or a colon. They also
 * cover patterns that keep a number or file name, language-code normalisation with the Changed
 * event, and attached forms that follow later language and text changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Renremex.Tests
{
    public class TranslationTests
    {
        /// <summary>Expects each pair's second text as the first's translation; restores English for the other tests.</summary>
        static void Translates(string language, params string[] pairs)
        {
            // Runs on the UI thread. The finally restores English even when an assertion fails,
            // because L's language is shared by all tests.
            Ui.Run(() =>
            {
                try { L.Language = language; for (int i = 0; i < pairs.Length; i += 2) Assert.Equal(pairs[i + 1], L.T(pairs[i])); }
                finally { L.Language = "en"; }
            });
        }

        [Fact]
        public void ExactEntriesWinAndTranslateBothWays()
        {
            // Unknown or already-English text comes back unchanged and null stays null; the
            // two-line message is translated line by line, with CRLF turned into LF.
            Translates("en", "Åpne", "Open", "Hei verden", "Hei verden", "Open", "Open", null, null,
                "Ctrl+Shift+A tar et nytt utsnitt.\r\nAlt lagres lokalt på denne PC-en.", "Ctrl+Shift+A captures a new region.\nCaptures stay on this PC.");
            Translates("nb", "Open", "Åpne",
                "Line", "Linje",                                         // the first Norwegian phrase for a shared English text
                "Capture ready. Select a tool to annotate it.", "Skjermbildet er klart. Velg et verktøy for å merke det."); // not the "Capture " prefix
        }

        [Fact]
        public void SplitRulesTranslateEachPart()
        {
            // An unknown line is kept, and file patterns stay while the names around them are
            // translated. " px   ·   Klar" and "Ukjent: Klar" stay whole, whereas the 800 × 600
            // and Eksporten feilet texts are split and translated.
            Translates("en", "Klar\r\nUkjent linje", "Ready\nUkjent linje",
                "Bilder|*.png|Alle filer|Bilder", "Images|*.png|All files|Bilder",  // patterns are kept
                "800 × 600 px   ·   Klar", "800 × 600 px   ·   Ready", " px   ·   Klar", " px   ·   Klar",
                "Eksporten feilet: Klar", "Export failed: Ready", "Ukjent: Klar", "Ukjent: Klar");
        }

        [Fact]
        public void PatternRulesKeepTheVariablePart()
        {
            // The number in parentheses and the file names pass through unchanged while the fixed
            // words around them are translated both ways.
            Translates("en", "Velg datapunkt (3)", "Select review point (3)",
                "Åpnet rapport.png", "Opened rapport.png", "Rapport · skjermopptak", "Rapport · screen recording");
            Translates("nb", "Select review point (12)", "Velg datapunkt (12)", "Opened rapport.png", "Åpnet rapport.png", "Rapport · screen recording", "Rapport · skjermopptak");
        }

        [Fact]
        public void LanguageIsNormalisedAndChangedFiresOnlyOnARealChange()
        {
            var seen = new List<string>();
            EventHandler handler = (s, e) => seen.Add(L.Language);
            Ui.Run(() =>
            {
                L.Changed += handler;
                try
                {
                    // Select is lazy, so ToArray below runs the assignments in order. Region tags
                    // and case fold to nb, "no" maps to nb, and nn, de and null fall back to en.
                    var languages = new[] { "en", "nb-NO", "NB", "nn", "de", "no", null }.Select(value => { L.Language = value; return L.Language; });
                    Assert.Equal(new[] { "en", "nb", "nb", "en", "en", "nb", "en" }, languages.ToArray());
                    // Changed fires four times for seven assignments, only when the normalised
                    // value differs from the previous one.
                    Assert.Equal(new[] { "nb", "en", "nb", "en" }, seen);
                }
                finally { L.Changed -= handler; L.Language = "en"; }
            });
        }

        [Fact]
        public void AttachedFormFollowsTheLanguageIncludingTextSetLater()
        {
            Ui.Run(() =>
            {
                using (var form = new Form())
                {
                    var label = new Label { Text = "Åpne" }; var box = new TextBox { Text = "Åpne" };
                    form.Controls.Add(label); form.Controls.Add(box);
                    try
                    {
                        // Attach translates the label's existing text at once.
                        L.Attach(form);
                        Assert.Equal("Open", label.Text);
                        L.Language = "nb"; Assert.Equal("Åpne", label.Text);
                        L.Language = "en"; Assert.Equal("Open", label.Text);
                        // Text assigned after attaching is translated on assignment, and a control
                        // added later follows the next language change.
                        label.Text = "Lagre"; Assert.Equal("Save", label.Text);
                        L.Language = "nb"; Assert.Equal("Lagre", label.Text);
                        var later = new Label { Text = "Avbryt" }; form.Controls.Add(later);
                        L.Language = "en"; Assert.Equal("Cancel", later.Text);
                        Assert.Equal("Åpne", box.Text);                  // user input is never translated
                    }
                    finally { L.Language = "en"; }
                }
            });
        }
    }
}
