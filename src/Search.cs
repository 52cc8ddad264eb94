/*
 * Ranks catalogue entries against typed text. SearchQuery splits the query on whitespace into
 * folded, distinct terms. Score requires every term to match some field of a SearchNames and sums
 * each term's best value; it returns -1 when any term misses or the query is empty. Match scores
 * an exact field at 130, a prefix at 116, a substring from 90 to 102, and an in-order fuzzy hit at
 * 73 or less. SearchNames folds an entry's name and aliases once, and lazily asks PinyinNames for
 * ICU-made pinyin of the name so plain letters can find Chinese titles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace MelmeNo {
    internal sealed class SearchQuery {
        private readonly string[] terms;

        internal SearchQuery(string query) {
            // A null separator splits on any whitespace. For example, "Task  task" folds to the
            // single term "task".
            terms = query.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(Fold).Distinct().ToArray();
        }

        /// <summary>
        /// NFKC turns full-width letters and digits into ordinary ones before lower-casing.
        /// Punctuation and spaces are then dropped, so "Wi-Fi 6" becomes "wifi6". A value made only
        /// of symbols keeps its trimmed folded form, so it can still be searched.
        /// </summary>
        internal static string Fold(string value) {
            string folded = (value ?? "").Normalize(NormalizationForm.FormKC).ToLowerInvariant();
            string compact = new string(folded.Where(char.IsLetterOrDigit).ToArray());
            return compact.Length == 0 ? folded.Trim() : compact;
        }

        internal int Score(SearchNames names) {
            int total = 0;
            foreach (string word in terms) {
                int best = -1;
                // Each later field costs 9 points: a prefix hit scores 116 on field 0 but only 107
                // on field 1.
                for (int index = 0; index < names.Fields.Length; index++) {
                    int value = Match(names.Fields[index], word);
                    if (value >= 0) best = Math.Max(best, value - index * 9);
                }
                // Pinyin is tried only when the best direct value is under 76 and the term is at
                // least two letters a–z. That always holds for fuzzy-only hits, which top out at
                // 73. Pinyin hits lose 20 points, so direct text usually wins.
                if (best < 76 && word.Length >= 2 && word.All(c => c >= 'a' && c <= 'z')) {
                    foreach (string form in names.Phonetic) {
                        int value = Match(form, word);
                        if (value >= 0) best = Math.Max(best, value - 20);
                    }
                }
                // One term with no hit anywhere rejects the entry, so a multi-word query acts as
                // AND.
                if (best < 0) return -1;
                total += best;
            }
            // An all-whitespace query has no terms and matches nothing.
            return terms.Length == 0 ? -1 : total;
        }

        private static int Match(string value, string word) {
            if (value == word) return 130;
            int start = value.IndexOf(word, StringComparison.Ordinal);
            // Earlier substrings score higher: start 1 gives 101, and start 12 or later gives 90.
            if (start >= 0) return start == 0 ? 116 : 102 - Math.Min(12, start);
            if (word.Length < 2) return -1;
            int best = -1;
            // The allowed gap grows with the term at 3 per character, capped at 18.
            int maximumGap = Math.Min(18, word.Length * 3);
            // Every occurrence of the first character is tried as an anchor, and the best result
            // is kept. Each next character must appear after the previous one, and its drift
            // beyond a tight run (found - start - index) must stay within maximumGap.
            for (start = value.IndexOf(word[0]); start >= 0; start = value.IndexOf(word[0], start + 1)) {
                int previous = start + 1;
                int index = 1;
                for (; index < word.Length; index++) {
                    int found = value.IndexOf(word[index], previous);
                    if (found < 0 || found - start - index > maximumGap) break;
                    previous = found + 1;
                }
                // previous - start is the matched span, so each extra character costs one point
                // and starting at 0 adds 4. For example, "tm" in "taskmanager" finds t at 0 and m
                // at 4, a span of 5, giving 69 - 3 + 4 = 70.
                if (index == word.Length) best = Math.Max(best, 69 - (previous - start - word.Length) + (start == 0 ? 4 : 0));
            }
            return best;
        }
    }

    internal sealed class SearchNames {
        /// <summary>
        /// Holds the folded, non-blank, de-duplicated name first, then the aliases in order.
        /// Position feeds Score's per-field penalty, and a collapsed duplicate moves later fields
        /// up one place.
        /// </summary>
        internal readonly string[] Fields;
        private readonly string title;
        private string[] phonetic;

        internal SearchNames(string name, params string[] aliases) {
            title = name;
            Fields = new[] { name }.Concat(aliases).Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(SearchQuery.Fold).Distinct().ToArray();
        }

        internal string[] Phonetic {
            // Computed on first use from the unfolded name only. An empty array means no pinyin
            // forms.
            get { return phonetic ?? (phonetic = PinyinNames.For(title)); }
        }
    }

    internal static class PinyinNames {
        /// <summary>
        /// Wraps an ICU transliterator handle. The marshaler fills handle from utrans_openU, and
        /// ReleaseHandle closes it with utrans_close.
        /// </summary>
        private sealed class Transliterator : SafeHandleZeroOrMinusOneIsInvalid {
            private Transliterator() : base(true) {
            }

            protected override bool ReleaseHandle() {
                utrans_close(handle);
                return true;
            }
        }

        /// <summary>
        /// Lazy creates the transliterator once, on first use. If Create returns null, that null is
        /// kept and pinyin stays off for the rest of the process.
        /// </summary>
        private static readonly Lazy<Transliterator> converter = new Lazy<Transliterator>(Create);

        [DllImport("icu.dll", CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern Transliterator utrans_openU(string id, int length, int direction, IntPtr rules,
            int ruleLength, IntPtr parseError, ref int error);

        [DllImport("icu.dll", CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern void utrans_transUChars(Transliterator trans, [In, Out] char[] text, ref int length,
            int capacity, int start, ref int limit, ref int error);

        [DllImport("icu.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern void utrans_close(IntPtr trans);

        private static Transliterator Create() {
            try {
                int error = 0;
                // A length of -1 means the id is NUL-terminated, and direction 0 is forward. ICU
                // reports failure as an error code above zero.
                Transliterator value = utrans_openU("Han-Latin; Latin-ASCII", -1, 0, IntPtr.Zero, 0, IntPtr.Zero, ref error);
                if (error > 0) value.Dispose();
                else return value;
            } catch (DllNotFoundException) {
            } catch (EntryPointNotFoundException) {
            }
            return null;
        }

        internal static string[] For(string text) {
            // Only text containing a character in U+3400–U+9FFF is transliterated; any other text
            // gets no forms.
            if (!text.Any(c => c >= '\u3400' && c <= '\u9fff')) return new string[0];
            Transliterator engine = converter.Value;
            if (engine == null || engine.IsInvalid) return new string[0];
            // Transliteration rewrites the text in place, so the buffer allows 12 characters per
            // input character plus 16. length and limit start at the input length and come back
            // updated.
            char[] buffer = new char[text.Length * 12 + 16];
            text.CopyTo(0, buffer, 0, text.Length);
            int length = text.Length, limit = length, error = 0;
            // The lock serializes use of the single shared transliterator across threads.
            lock (engine) utrans_transUChars(engine, buffer, ref length, buffer.Length, 0, ref limit, ref error);
            // If the output needed more room than the buffer's capacity, length exceeds it and the
            // result is discarded.
            if (error > 0 || length > buffer.Length) return new string[0];
            string[] syllables = new string(buffer, 0, length).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // Returns two forms: all syllables joined, and their first letters. For example,
            // syllables "ab cd" give "abcd" and "ac".
            return new[] { SearchQuery.Fold(string.Concat(syllables)), SearchQuery.Fold(new string(syllables.Select(s => s[0]).ToArray())) };
        }
    }
}
