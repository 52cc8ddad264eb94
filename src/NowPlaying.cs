/*
 * Shows the system media session in the window's music bar and sends playback commands to it.
 * While the window is visible, a two-second timer calls Poll, which reads the session through
 * WindowsMedia and renders it. Buttons and two global Ctrl+Alt arrow hotkeys go through
 * RunCommand. The shared epoch counter ties each asynchronous result to the state it started in,
 * so late results are dropped. The polling and commandBusy flags keep reads and commands from
 * overlapping.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Windows.Media.Control;
using Windows.Storage.Streams;

namespace MelmeNo {
 internal static class WindowsAsync {
  /// <summary>
  /// The Completed handler turns Canceled into a cancelled task and any other status into a result.
  /// On an error status, GetResults throws and the exception is passed on instead.
  /// </summary>
  internal static async Task<T> Read<T>(Windows.Foundation.IAsyncOperation<T> operation,CancellationToken token){
   // RunContinuationsAsynchronously keeps awaiting code from running inline inside the WinRT
   // callback.
   var done=new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
   operation.Completed=(op,status)=>{
    try{if(status==Windows.Foundation.AsyncStatus.Canceled)done.TrySetCanceled();else done.TrySetResult(op.GetResults());}
    catch(Exception ex){done.TrySetException(ex);}
   };
   // Cancelling the token only asks the operation to cancel; the task still finishes through
   // Completed. The operation is closed on every outcome.
   using(token.Register(()=>{try{operation.Cancel();}catch{}}))try{return await done.Task.ConfigureAwait(false);}finally{operation.Close();}
  }
 }
 internal sealed class NowPlaying:IDisposable {
  private readonly Window window;
  private WindowsMedia media;
  private readonly DispatcherTimer timer=new DispatcherTimer(){Interval=TimeSpan.FromSeconds(2)};
  private LaunchHotkey previousKey;
  private LaunchHotkey nextKey;
  private Song displayedSong;
  private CancellationTokenSource lifetime;
  private readonly CancellationTokenSource commands=new CancellationTokenSource();
  private bool polling,commandBusy,disposed,unsupported;
  /// <summary>
  /// Bumped by visibility changes, commands and Dispose; a result is used only if epoch still
  /// matches the value captured at the start.
  /// </summary>
  private int epoch;
  private readonly Func<int,ModifierKeys,bool> captureKey;
  internal NowPlaying(Window window,Func<int,ModifierKeys,bool> captureKey){
   this.window=window;this.captureKey=captureKey;unsupported=Environment.OSVersion.Version<new Version(10,0,17763);
   Find<Button>("SongPrevious").Click+=(_,_)=>RunCommand("previous");Find<Button>("SongNext").Click+=(_,_)=>RunCommand("next");
   Find<Button>("SongToggle").Click+=(_,_)=>RunCommand("toggle");
   window.SourceInitialized+=(_,_)=>{var source=(HwndSource)PresentationSource.FromVisual(window);previousKey=BindSkip(source,true);nextKey=BindSkip(source,false);};
   timer.Tick+=(_,_)=>Poll();
   // Showing the window creates a fresh lifetime token and polls at once rather than after two
   // seconds; hiding it cancels the token and clears the bar.
   window.IsVisibleChanged+=(_,_)=>{epoch++;if(window.IsVisible&&!unsupported&&!disposed){lifetime=new CancellationTokenSource();timer.Start();Poll();}else Stop();};
  }
  private LaunchHotkey BindSkip(HwndSource source,bool previous){
   var gestureModifiers=ModifierKeys.Control|ModifierKeys.Alt;
   // 0x25 and 0x27 are the left and right arrow key codes. A press that captureKey accepts is
   // consumed there and no skip is sent.
   var hotkey=new LaunchHotkey(source,()=>{if(!captureKey(previous?0x25:0x27,gestureModifiers))RunCommand(previous?"previous":"next",true);},previous?0x5261:0x5263);
   bool available=!unsupported&&hotkey.TrySet(new ShortcutGesture(gestureModifiers,previous?0x25:0x27));
   string name=previous?"Previous":"Next";string text="Ctrl + Alt + "+(previous?"←":"→");
   Find<TextBlock>("Guide"+name).Text=available?text:text+"（不可用）";
   Find<TextBlock>("Settings"+name).Text=Find<TextBlock>("Guide"+name).Text;
   return hotkey;
  }
  private T Find<T>(string id) where T:FrameworkElement=>(T)window.FindName(id);
  private async void Poll(){if(polling||commandBusy||lifetime==null||disposed)return;polling=true;int generation=epoch;
   // On error, the bar is cleared and media is dropped so the next tick rebuilds it. A missing
   // type or method, or class-not-registered, marks the API unsupported and stops polling for
   // good.
   try{if(media==null)media=new WindowsMedia();var song=await media.Read(lifetime.Token);if(generation==epoch&&!disposed&&!commandBusy)Render(song);}
   catch(Exception ex){if(generation==epoch&&!disposed){Render(null);media=null;unsupported=ex is TypeLoadException||ex is MissingMethodException||ex.HResult==unchecked((int)0x80040154);if(unsupported)timer.Stop();}}
   finally{polling=false;}
  }
  /// <summary>
  /// The pre-increment makes any poll already in flight discard its stale result.
  /// </summary>
  private async void RunCommand(string command,bool global=false){if(commandBusy||disposed||unsupported||!global&&(media==null||lifetime==null))return;commandBusy=true;int generation=++epoch;
   // Global hotkey commands pass null rather than the displayed session and skip the session
   // checks above.
   try{Find<Border>("MusicBar").IsEnabled=false;if(media==null)media=new WindowsMedia();bool performed=await media.Command(global?null:displayedSong,command,commands.Token);
    // The failure message survives only until the poll in finally renders fresh state.
    if(!performed&&generation==epoch)Find<TextBlock>("SongBy").Text="播放器未响应，请重试";}
   catch(Exception){if(generation==epoch)Find<TextBlock>("SongBy").Text="播放器当前不可用";}
   finally{commandBusy=false;if(!disposed){Find<Border>("MusicBar").IsEnabled=true;Poll();}}
  }
  private void Render(Song song){displayedSong=song;var bar=Find<Border>("MusicBar");bar.Visibility=song==null?Visibility.Collapsed:Visibility.Visible;
   if(song==null){Find<Image>("MusicArt").Source=null;return;}
   var name=Find<TextBlock>("SongName");name.Text=song.Name;name.ToolTip=song.Name;
   var by=Find<TextBlock>("SongBy");by.Text=(string.IsNullOrWhiteSpace(song.Artist)?"":song.Artist+" · ")+song.Player;by.ToolTip=by.Text;
   Find<Image>("MusicArt").Source=song.Art;var toggle=Find<Button>("SongToggle");
   Find<FrameworkElement>("SongPlayMark").Visibility=song.Playing?Visibility.Collapsed:Visibility.Visible;
   Find<FrameworkElement>("SongPauseMark").Visibility=song.Playing?Visibility.Visible:Visibility.Collapsed;
   string label=song.Playing?"暂停":"播放";toggle.ToolTip=label;System.Windows.Automation.AutomationProperties.SetName(toggle,label);toggle.IsEnabled=song.Toggle;Find<Button>("SongPrevious").IsEnabled=song.Previous;Find<Button>("SongNext").IsEnabled=song.Next;
   bool hasTimeline=song.Duration>TimeSpan.Zero;Find<Grid>("SongTimeline").Visibility=hasTimeline?Visibility.Visible:Visibility.Collapsed;
   // The fraction played: 1:30 of 3:00 gives 0.5 and "1:30 / 3:00". A zero duration hides the
   // timeline and avoids dividing by zero.
   if(hasTimeline){Find<ProgressBar>("SongProgress").Value=song.Position.TotalSeconds/song.Duration.TotalSeconds;Find<TextBlock>("SongTime").Text=TimeText(song.Position)+" / "+TimeText(song.Duration);}
  }
  /// <summary>
  /// Minutes are not wrapped into hours: 3725 seconds shows as "62:05".
  /// </summary>
  private static string TimeText(TimeSpan t)=>(int)t.TotalMinutes+":"+t.Seconds.ToString("00");
  private void Stop(){timer.Stop();if(lifetime!=null){lifetime.Cancel();lifetime.Dispose();lifetime=null;}Render(null);}
  /// <summary>
  /// Setting disposed and bumping epoch first stops pending polls and commands from rendering or
  /// re-polling after teardown.
  /// </summary>
  public void Dispose(){disposed=true;epoch++;Stop();if(previousKey!=null)previousKey.Dispose();if(nextKey!=null)nextKey.Dispose();commands.Cancel();commands.Dispose();}
 }
 internal sealed class Song {
  internal GlobalSystemMediaTransportControlsSession Session;
  internal string Name,Artist,Player;
  internal bool Playing,Toggle,Previous,Next;
  internal TimeSpan Position,Duration;
  internal BitmapSource Art;
 }
}
