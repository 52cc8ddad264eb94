using Xunit;

namespace MelmeNo.Tests {
    // The one-click tidy sorts desktop programs into the default app groups by name.
    public class DesktopClassifierTests {
        [Fact]
        public void ClassifiesBySourceNameElseStoredNameAndFallsBackToTheLastGroup() {
            Assert.Equal("聊天沟通", DesktopClassifier.Classify(@"C:\Users\a\Desktop\WeChat.exe"));
            // The stored copy's hex id holds "cad"; the name it was imported under decides.
            Assert.Equal("游戏娱乐", DesktopClassifier.Classify(@"C:\Store\Shortcuts\0cad1f2e.exe", "Steam.exe"));
            // "qq" decides only when no other group's words match.
            Assert.Equal("游戏娱乐", DesktopClassifier.Classify("QQ音乐.exe"));
            Assert.Equal("聊天沟通", DesktopClassifier.Classify("QQ.exe"));
            Assert.Equal(DesktopClassifier.Groups[DesktopClassifier.Groups.Length - 1], DesktopClassifier.Classify("Unheard.exe"));
        }
    }
}
