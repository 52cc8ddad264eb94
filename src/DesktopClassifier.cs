/*
 * Sorts desktop programs into the library's default app groups by the words in their names: the
 * original name it was imported under (else the item's own file name), and for a shortcut the file
 * name of its target. The first group whose words match wins; "qq" alone means 聊天沟通 (QQ音乐 is
 * music), and anything unmatched is 其他应用. It also
 * recognises the system browser's desktop shortcut, which a tidy leaves on the desktop.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace MelmeNo {
    internal static class DesktopClassifier {
        /// <summary>
        /// The default app groups, in the order they are listed; each name is also its own role.
        /// </summary>
        internal static readonly string[] Groups = { "聊天沟通", "网络工具", "美工设计", "游戏娱乐", "系统工具", "其他应用" };
        /// <summary>
        /// Words for each group except the last, in the order of Groups; matching ignores case.
        /// </summary>
        private static readonly string[][] words = {
            new[] { "微信", "wechat", "weixin", "wxwork", "钉钉", "dingtalk", "飞书", "feishu", "lark",
                "teams", "skype", "telegram", "discord", "slack", "zoom", "会议", "wemeet", "whatsapp" },
            new[] { "浏览器", "browser", "chrome", "msedge", "firefox", "opera", "brave", "迅雷", "thunder",
                "网盘", "netdisk", "onedrive", "dropbox", "vpn", "clash", "ftp", "putty", "xshell", "下载", "download" },
            new[] { "photoshop", "illustrator", "figma", "sketch", "blender", "cad", "3ds", "maya", "cinema 4d", "c4d",
                "coreldraw", "premiere", "after effects", "剪映", "jianying", "capcut", "美图", "画图", "paint", "设计", "krita", "gimp" },
            new[] { "游戏", "game", "steam", "epic", "wegame", "battle.net", "minecraft", "原神", "genshin", "英雄联盟",
                "音乐", "music", "酷狗", "kugou", "酷我", "spotify", "player", "potplayer", "vlc", "影音", "视频",
                "video", "爱奇艺", "iqiyi", "优酷", "youku", "bilibili", "哔哩" },
            new[] { "控制面板", "control", "cmd", "powershell", "terminal", "regedit", "taskmgr", "任务管理器", "此电脑",
                "回收站", "explorer", "7-zip", "7zfm", "winrar", "bandizip", "everything", "360", "火绒", "huorong",
                "管家", "ccleaner", "notepad", "记事本", "计算器", "calc", "设置", "settings", "驱动", "driver", "卸载", "uninstall" }
        };

        /// <summary>
        /// The group for an app at path; sourceName is the name it had before it was stored, and when
        /// given it is matched instead of the stored file's name.
        /// </summary>
        internal static string Classify(string path, string sourceName = null) {
            string names = (Path.GetFileNameWithoutExtension(sourceName ?? path)
                + "\n" + Path.GetFileNameWithoutExtension(LinkTarget(path) ?? "")).ToLowerInvariant();
            for (int i = 0; i < words.Length; i++)
                if (words[i].Any(word => names.Contains(word))) return Groups[i];
            return names.Contains("qq") ? Groups[0] : Groups[Groups.Length - 1];
        }

        /// <summary>
        /// True for a .lnk whose target is the system's Edge browser; an unreadable link is not.
        /// </summary>
        internal static bool IsSystemBrowserShortcut(string path) {
            string target = LinkTarget(path);
            return target != null && Path.GetFileName(target).Equals("msedge.exe", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null for anything but a readable .lnk file.
        /// </summary>
        private static string LinkTarget(string path) {
            if (!path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) return null;
            try {
                string target, arguments;
                ShellTransfer.ReadLink(path, out target, out arguments, false);
                return string.IsNullOrEmpty(target) ? null : target;
            } catch (COMException) {
                return null;
            } catch (IOException) {
                return null;
            } catch (UnauthorizedAccessException) {
                return null;
            }
        }
    }
}
