using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using NAudio.CoreAudioApi;

namespace MelmeNo {
 /// <summary>
 /// The default playback device's volume: Ctrl+← and Ctrl+→ step it from anywhere while the keys are on,
 /// showing VolumeFeedback, and the panel's device drawer shows the device and its level.
 /// </summary>
 internal sealed class PanelVolume:IDisposable {
  private readonly Window window;
  private readonly Func<int,ModifierKeys,bool> captureKey;
  private LaunchHotkey downKey,upKey;
  private VolumeFeedback feedback;
  private bool wanted,available=true;
  internal PanelVolume(Window window,bool keysEnabled,Func<int,ModifierKeys,bool> captureKey){
   this.window=window;this.captureKey=captureKey;wanted=keysEnabled;
   Find<Button>("VolumeButton").Click+=(_,_)=>{if(CloseDrawer())return;Find<Border>("ShortcutGuide").Visibility=Visibility.Collapsed;ShowLevel(Change(0));Find<Border>("VolumeDrawer").Visibility=Visibility.Visible;};
   // Keys asked for before the window has a handle are registered once it has one.
   window.SourceInitialized+=(_,_)=>{var source=(HwndSource)PresentationSource.FromVisual(window);downKey=BindStep(source,false);upKey=BindStep(source,true);EnableKeys(wanted);UpdateGuide();};
  }
  private LaunchHotkey BindStep(HwndSource source,bool up)=>new LaunchHotkey(source,()=>{if(!captureKey(up?0x27:0x25,ModifierKeys.Control))Step(up?1:-1);},up?0x5267:0x5265);
  private T Find<T>(string id) where T:FrameworkElement=>(T)window.FindName(id);
  /// <summary>
  /// Both keys or neither: when one cannot be registered the other is released too. Each call while on retries.
  /// </summary>
  internal void EnableKeys(bool on){
   wanted=on;if(downKey==null)return;
   available=on&&downKey.TrySet(new ShortcutGesture(ModifierKeys.Control,0x25))&&upKey.TrySet(new ShortcutGesture(ModifierKeys.Control,0x27));
   if(!available){downKey.TrySet(ShortcutGesture.Default);upKey.TrySet(ShortcutGesture.Default);available=!on;}
  }
  internal bool KeysAvailable=>!wanted||available;
  internal void UpdateGuide(){
   foreach(string name in new[]{"VolumeDown","VolumeUp"}){
    string text="Ctrl + "+(name=="VolumeUp"?"→":"←");
    Find<TextBlock>("Guide"+name).Text=!wanted?text+"（已关闭）":available?text:text+"（不可用）";
    Find<TextBlock>("Settings"+name).Text=Find<TextBlock>("Guide"+name).Text;
   }
  }
  internal bool CloseDrawer(){var drawer=Find<Border>("VolumeDrawer");if(drawer.Visibility!=Visibility.Visible)return false;drawer.Visibility=Visibility.Collapsed;return true;}
  private void Step(int direction){
   var level=Change(direction);ShowLevel(level);
   if(feedback==null)feedback=new VolumeFeedback();feedback.Display("音量",level.device,level.percent,level.muted);
  }
  private void ShowLevel((string device,int? percent,bool muted) level){
   Find<TextBlock>("VolumeDevice").Text=level.device;
   Find<TextBlock>("VolumeLevel").Text=level.muted?"静音":level.percent.HasValue?level.percent.Value+"%":"";
  }
  /// <summary>
  /// Steps the default playback device's master volume (0 only reads it). With no such device the level is null.
  /// </summary>
  private static (string device,int? percent,bool muted) Change(int direction){
   try{
    using(var devices=new MMDeviceEnumerator())using(var device=devices.GetDefaultAudioEndpoint(DataFlow.Render,Role.Multimedia)){
     var volume=device.AudioEndpointVolume;if(direction>0)volume.VolumeStepUp();else if(direction<0)volume.VolumeStepDown();
     return (device.FriendlyName,(int)Math.Round(volume.MasterVolumeLevelScalar*100),volume.Mute);
    }
   }
   catch(COMException){return ("没有可用的播放设备",null,false);}
  }
  public void Dispose(){if(downKey!=null)downKey.Dispose();if(upKey!=null)upKey.Dispose();if(feedback!=null)feedback.Dispose();}
 }
}
