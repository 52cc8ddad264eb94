/*
 * Defines the catalogue of system tools the launcher can open. Each SystemTool carries display
 * text, a glyph, optional warning text and a delegate; Open only invokes that delegate, and any
 * exception it throws reaches the caller. SystemTools builds the list once in a static
 * initializer. Most entries start a program, control-panel item, ms-settings page or shell folder
 * through the shell. Power and session entries call Windows APIs directly and throw
 * InvalidOperationException when refused. Groups, Details and Glyphs are parallel six-element
 * arrays, and Build files tools under Groups by position.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MelmeNo {
    internal sealed class SystemTool {
        internal readonly string Name;
        internal readonly string Group;
        internal readonly string Section;
        internal readonly string Glyph;
        /// <summary>
        /// Null means the tool has no warning text. The power entries that end work or put the
        /// machine to sleep set it.
        /// </summary>
        internal readonly string Confirmation;
        private readonly Action run;
        /// <summary>
        /// Built from name, section and group in that order. SearchQuery.Score therefore ranks a
        /// hit on the name above the same hit on the section (9 less) or on the group (18 less).
        /// </summary>
        internal readonly SearchNames SearchNames;

        internal SystemTool(string group, string section, string name, string glyph, Action run, string confirmation = null) {
            Group = group;
            Section = section;
            Name = name;
            Glyph = glyph;
            this.run = run;
            SearchNames = new SearchNames(name, section, group);
            Confirmation = confirmation;
        }

        /// <summary>
        /// There is no error handling here: a failed Process.Start or a refused power call reaches
        /// the caller as an exception.
        /// </summary>
        internal void Open() {
            run();
        }
    }

    internal static class SystemTools {
        internal static readonly string[] Groups = {
            "设备与显示", "网络与连接", "声音与音量", "管理与维护", "桌面与清理", "电源与会话"
        };
        /// <summary>
        /// Entry i describes Groups[i], and Glyphs follows the same indexing, so all three arrays
        /// must keep the same order.
        /// </summary>
        internal static readonly string[] Details = {
            "显示、打印机、键盘和鼠标", "网络连接、远程桌面、拨号", "声音设置、音量合成器",
            "磁盘管理、服务、系统信息", "桌面图标、回收站、浏览记录", "锁定、休眠、重启与关机"
        };
        internal static readonly string[] Glyphs = { "\uE7F4", "\uE968", "\uE767", "\uE912", "\uE74D", "\uE7E8" };
        /// <summary>
        /// Three folder shortcuts opened through explorer with shell: names. They are not part of
        /// All.
        /// </summary>
        internal static readonly SystemTool[] Places = {
            Tool("常用位置", "目录", "此电脑", "\uE7F4", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), "shell:MyComputerFolder"),
            Tool("常用位置", "目录", "我的文档", "\uE8B7", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), "shell:Personal"),
            Tool("常用位置", "目录", "下载", "\uE896", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), "shell:Downloads")
        };
        /// <summary>
        /// Must stay below Groups. Static fields initialize in text order and Build reads Groups,
        /// so moving this line above it would leave Groups null during Build.
        /// </summary>
        internal static readonly List<SystemTool> All = Build();

        [DllImport("user32.dll")]
        private static extern bool LockWorkStation();

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr window, uint message, IntPtr w, IntPtr l);

        /// <summary>
        /// UseShellExecute lets the shell resolve ms-settings: URIs, .msc consoles and other
        /// non-executables. The using block only releases the Process object; it neither waits for
        /// nor stops the program.
        /// </summary>
        private static void Start(string target, string arguments = "") {
            ProcessStartInfo info = new ProcessStartInfo(target, arguments);
            info.UseShellExecute = true;
            using (Process.Start(info)) { }
        }

        private static SystemTool Tool(string group, string section, string name, string glyph, string target, string args = "", string confirm = null) {
            // The delegate captures target and args, so each tool starts the same command every
            // time.
            return new SystemTool(group, section, name, glyph, delegate { Start(target, args); }, confirm);
        }

        private static string SystemFile(string name) {
            return Path.Combine(Environment.SystemDirectory, name);
        }

        private static List<SystemTool> Build() {
            List<SystemTool> list = new List<SystemTool>();
            // Positions 0 to 5 of Groups are bound to these names, so reordering Groups reassigns
            // every tool below.
            string display = Groups[0], network = Groups[1], sound = Groups[2], admin = Groups[3], desktop = Groups[4], power = Groups[5];
            string control = SystemFile("control.exe");
            string explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
            list.Add(Tool(admin, "管理工具", "任务管理器", "\uE9D9", SystemFile("Taskmgr.exe")));
            list.Add(Tool(display, "显示与输入", "截图工具", "\uE8C6", SystemFile("SnippingTool.exe")));
            list.Add(Tool(admin, "管理工具", "控制面板", "\uE912", control));
            list.Add(Tool(display, "显示与输入", "显示设置", "\uE7F4", "ms-settings:display"));
            list.Add(Tool(display, "显示与输入", "打印机", "\uE749", "ms-settings:printers"));
            list.Add(Tool(display, "显示与输入", "鼠标", "\uE962", "ms-settings:mousetouchpad"));
            list.Add(Tool(display, "显示与输入", "键盘", "\uE765", control, "keyboard"));
            list.Add(Tool(display, "显示与输入", "屏幕键盘", "\uE765", SystemFile("osk.exe")));
            list.Add(Tool(display, "显示与输入", "屏幕保护", "\uE7F4", control, "desk.cpl,,1"));
            list.Add(Tool(display, "日期与时间", "日期和时间", "\uE917", "ms-settings:dateandtime"));
            list.Add(Tool(network, "连接设置", "网络连接", "\uE968", control, "ncpa.cpl"));
            list.Add(Tool(network, "连接设置", "远程桌面", "\uE8AF", SystemFile("mstsc.exe")));
            list.Add(Tool(network, "连接设置", "拨号连接", "\uE839", "ms-settings:network-dialup"));
            list.Add(Tool(network, "连接设置", "Internet 选项", "\uE774", control, "inetcpl.cpl"));
            list.Add(Tool(sound, "音量控制", "声音设置", "\uE767", "ms-settings:sound"));
            list.Add(Tool(sound, "音量控制", "音量合成器", "\uE995", SystemFile("sndvol.exe")));
            list.Add(Tool(sound, "音量控制", "播放与录音设备", "\uE720", control, "mmsys.cpl"));
            // Each row holds a name, a console file and a glyph. The loop reads the file from
            // item[1] and the glyph from item[2], not in row order.
            string[][] tools = {
                new[] { "设备管理器", "devmgmt.msc", "\uE950" }, new[] { "磁盘管理", "diskmgmt.msc", "\uEDA2" },
                new[] { "计算机管理", "compmgmt.msc", "\uE7F8" }, new[] { "服务", "services.msc", "\uE713" },
                new[] { "组策略", "gpedit.msc", "\uE8FD" }
            };
            foreach (string[] item in tools) list.Add(Tool(admin, "管理工具", item[0], item[2], SystemFile(item[1])));
            list.Add(Tool(admin, "管理工具", "系统信息", "\uE946", SystemFile("msinfo32.exe")));
            list.Add(Tool(admin, "管理工具", "系统配置", "\uE90F", SystemFile("msconfig.exe")));
            list.Add(Tool(admin, "管理工具", "系统属性", "\uE7F4", SystemFile("SystemPropertiesAdvanced.exe")));
            list.Add(Tool(admin, "管理工具", "注册表编辑器", "\uE81E", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "regedit.exe")));
            list.Add(Tool(admin, "管理工具", "命令提示符", "\uE756", SystemFile("cmd.exe")));
            list.Add(Tool(admin, "安全与权限", "Windows 防火墙", "\uE83D", control, "firewall.cpl"));
            list.Add(Tool(admin, "安全与权限", "用户账户控制", "\uE72E", SystemFile("UserAccountControlSettings.exe")));
            list.Add(Tool(admin, "应用与组件", "已安装的应用", "\uE74C", "ms-settings:appsfeatures"));
            list.Add(Tool(admin, "常用附件", "计算器", "\uE8EF", SystemFile("calc.exe")));
            list.Add(Tool(admin, "常用附件", "记事本", "\uE70B", SystemFile("notepad.exe")));
            list.Add(Tool(desktop, "桌面与文件", "回收站", "\uE74D", explorer, "shell:RecycleBinFolder"));
            list.Add(Tool(desktop, "桌面与文件", "桌面图标设置", "\uE80F", SystemFile("rundll32.exe"), "shell32.dll,Control_RunDLL desk.cpl,,0"));
            list.Add(Tool(desktop, "桌面与文件", "文件夹选项", "\uE8B7", control, "folders"));
            list.Add(Tool(desktop, "桌面与文件", "最近使用的文档", "\uE81C", explorer, "shell:recent"));
            list.Add(Tool(desktop, "存储与清理", "磁盘清理", "\uE74D", SystemFile("cleanmgr.exe")));
            list.Add(Tool(desktop, "存储与清理", "存储设置", "\uEDA2", "ms-settings:storagesense"));
            list.Add(Tool(desktop, "存储与清理", "浏览记录清理选项", "\uE81C", control, "inetcpl.cpl"));
            // The confirmation text is only carried along; the delegate itself shows no prompt.
            list.Add(new SystemTool(power, "电源操作", "睡眠", "\uE708", delegate {
                Suspend(PowerState.Suspend);
            }, "请先保存正在编辑的文件，电脑将进入睡眠。"));
            list.Add(new SystemTool(power, "电源操作", "休眠", "\uE708", delegate {
                Suspend(PowerState.Hibernate);
            }, "请先保存正在编辑的文件，电脑将进入休眠。"));
            list.Add(new SystemTool(power, "电源操作", "关闭显示器", "\uE7F4", delegate {
                // Only a failure to post the message is reported. PostMessage returns without
                // waiting for the message to be handled.
                if (!PostMessage(new IntPtr(0xffff), 0x112, new IntPtr(0xf170), new IntPtr(2)))
                    throw new InvalidOperationException("当前无法关闭显示器。");
            }, "显示器将关闭，移动鼠标或按键可以唤醒。"));
            // /t 0 makes the restart immediate, so the confirmation text is the only pause before
            // it.
            list.Add(Tool(power, "电源操作", "重启", "\uE777", SystemFile("shutdown.exe"), "/r /t 0", "请先保存正在编辑的文件。重启会关闭已打开的应用。"));
            list.Add(Tool(power, "电源操作", "关机", "\uE7E8", SystemFile("shutdown.exe"), "/s /t 0", "请先保存正在编辑的文件。关机会关闭已打开的应用。"));
            // No confirmation text is given, because locking ends no work.
            list.Add(new SystemTool(power, "会话操作", "锁定电脑", "\uE72E", delegate {
                if (!LockWorkStation()) throw new InvalidOperationException("当前无法锁定此会话。");
            }));
            list.Add(Tool(power, "会话操作", "注销", "\uE8AC", SystemFile("shutdown.exe"), "/l", "请先保存正在编辑的文件。注销会结束当前用户会话。"));
            list.Add(Tool(power, "电源设置", "电源选项", "\uE7E8", control, "powercfg.cpl"));
            return list;
        }

        private static void Suspend(PowerState mode) {
            // force and disableWakeEvent are both false. A false result from the call becomes an
            // exception for the caller of Open.
            if (!Application.SetSuspendState(mode, false, false))
                throw new InvalidOperationException("此电脑当前不支持该电源操作。");
        }
    }
}
