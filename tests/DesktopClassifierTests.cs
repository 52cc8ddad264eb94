using Xunit;

namespace MelmeNo.Tests {
    // The one-click tidy sorts desktop programs into the default app groups by name.
    public class DesktopClassifierTests {
        [Fact]
        public void ClassifiesByStoredNameThenSourceNameAndFallsBackToTheLastGroup() {
            Assert.Equal("聊天沟通", DesktopClassifier.Classify(@"C:\Users\a\Desktop\WeChat.exe"));
            // The stored copy's name says nothing; the name it was imported under decides.
            Assert.Equal("游戏娱乐", DesktopClassifier.Classify(@"C:\Store\1f2e\app.exe", "Steam.exe"));
            // The first group whose words match wins: "QQ音乐" is a chat word before a music word.
            Assert.Equal(DesktopClassifier.Groups[0], DesktopClassifier.Classify("QQ音乐.exe"));
            Assert.Equal(DesktopClassifier.Groups[DesktopClassifier.Groups.Length - 1], DesktopClassifier.Classify("Unheard.exe"));
        }
    }
}
