using Xunit;

namespace MelmeNo.Tests {
    // The panel's search box ranks entries with SearchQuery.Score over each entry's SearchNames.
    public class SearchTests {
        [Fact]
        public void EveryTermMustMatchSomeField() {
            SearchNames names = new SearchNames("Task Manager", "taskmgr");
            Assert.True(new SearchQuery("task mgr").Score(names) > 0);
            Assert.Equal(-1, new SearchQuery("task zebra").Score(names));
            Assert.Equal(-1, new SearchQuery("   ").Score(names));
        }

        [Fact]
        public void ExactBeatsPrefixBeatsSubstringBeatsFuzzy() {
            int exact = new SearchQuery("notepad").Score(new SearchNames("Notepad"));
            int prefix = new SearchQuery("note").Score(new SearchNames("Notepad"));
            int substring = new SearchQuery("pad").Score(new SearchNames("Notepad"));
            int fuzzy = new SearchQuery("ntpd").Score(new SearchNames("Notepad"));
            Assert.True(exact > prefix && prefix > substring && substring > fuzzy && fuzzy > 0);
            // A hit in a later field (an alias) scores below the same hit in the name.
            Assert.True(new SearchQuery("note").Score(new SearchNames("Editor", "Notepad")) < prefix);
        }

        [Fact]
        public void WidthCasePunctuationAndSpacesAreFolded() {
            Assert.True(new SearchQuery("ｗｉｆｉ6").Score(new SearchNames("Wi-Fi 6 设置")) > 0);
            // A name made only of symbols can still be found.
            Assert.True(new SearchQuery("++").Score(new SearchNames("++")) > 0);
        }
    }
}
