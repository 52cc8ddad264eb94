/*
 * Shows a short-lived overlay with a volume level and device name, centred near the bottom of the
 * screen that holds the foreground window. Each Display call refills, repositions and shows it,
 * then restarts a timer that hides it after 1.55 seconds.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Threading;

namespace MelmeNo {
 internal sealed class VolumeFeedback:IDisposable {
  [DllImport("user32")]static extern IntPtr GetForegroundWindow();
  [DllImport("user32",EntryPoint="GetWindowLongW")]static extern int GetWindowLong(IntPtr hwnd,int index);
  [DllImport("user32",EntryPoint="SetWindowLongW")]static extern int SetWindowLong(IntPtr hwnd,int index,int value);
  private readonly Window window;private readonly DispatcherTimer timer;
  internal VolumeFeedback(){using(Stream s=typeof(VolumeFeedback).Assembly.GetManifestResourceStream("VolumeFeedback.xaml"))window=(Window)XamlReader.Load(s);
   // Adds the no-activate, click-through and tool-window extended styles, so the overlay never
   // takes focus or mouse input.
   window.SourceInitialized+=delegate{var h=new WindowInteropHelper(window).Handle;SetWindowLong(h,-20,GetWindowLong(h,-20)|0x08000000|0x20|0x80);};
   timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(1550)};timer.Tick+=delegate{timer.Stop();window.Hide();};}
  internal void Display(string title,string device,int? percent,bool muted){
   ((TextBlock)window.FindName("FeedbackLabel")).Text=title;((TextBlock)window.FindName("FeedbackDevice")).Text=device;
   ((TextBlock)window.FindName("FeedbackValue")).Text=percent.HasValue?percent.Value+"%":"";((TextBlock)window.FindName("FeedbackGlyph")).Text=muted?"\uE74F":"\uE767";
   var rail=(Grid)window.FindName("FeedbackRail");rail.Visibility=percent.HasValue?Visibility.Visible:Visibility.Hidden;
   var helper=new WindowInteropHelper(window);var source=HwndSource.FromHwnd(helper.EnsureHandle());
   var work=System.Windows.Forms.Screen.FromHandle(GetForegroundWindow()).WorkingArea;Matrix m=source.CompositionTarget.TransformFromDevice;
   // Pixels become device-independent units first; a 1920-wide work area at 150% scaling centres
   // at 640.
   Point p=m.Transform(new Point(work.Left+work.Width/2.0,work.Bottom));window.Left=p.X-window.Width/2;window.Top=p.Y-window.Height-22;
   // Layout runs after showing so the rail's ActualWidth is measured; a null percent leaves the
   // fill empty.
   if(!window.IsVisible)window.Show();window.UpdateLayout();((Border)window.FindName("FeedbackFill")).Width=rail.ActualWidth*(percent??0)/100;
   // Repeated calls keep the overlay up until 1.55 seconds after the last one.
   timer.Stop();timer.Start();
  }
  public void Dispose(){timer.Stop();if(new WindowInteropHelper(window).Handle!=IntPtr.Zero)window.Close();}
 }
}
