/*
 * Handles what happens inside the open thread. This covers saving an attachment, opening a photo,
 * playing and seeking voice messages, recording and sending a new voice message, and scrolling to
 * a quoted message. Playback state is kept in the pair _player and _playingVm, which are set
 * together in OnPlayAudio and cleared together by StopAudio. Recording state is kept in _recorder,
 * _writer and _recordPath, which StartRecording creates and StopRecorder tears down.
 * FinishRecordingAsync reads the path, chat and duration before calling StopRecorder, because that
 * call resets the recording fields and the screen. Downloaded recordings are cached in
 * _audioFiles, keyed by message id.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using NAudio.Wave;
using TalneNia.App.Services;
using TalneNia.Core;

namespace TalneNia.App.Views;

public partial class ChatsView
{
    // Save a file from a bubble somewhere, chosen by the person.
    private async void OnDownload(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the message id, and its DataContext supplies the suggested file
        // name.
        var button = (Button)sender;
        var id = (long)button.Tag;
        var name = ((MessageVM)button.DataContext).FileName;
        var dlg = new SaveFileDialog { FileName = name, Title = "Save file" };
        // Cancelling the dialog returns here, before anything is fetched.
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            // The full file is fetched, not its thumbnail; the false argument selects the
            // thumbnail flag.
            var from = await _s.Chat.OpenFileAsync(id, false);
            await using (from)
            await using (var to = File.Create(dlg.FileName))
                await from.CopyToAsync(to);
        }
        catch (Exception ex) { MessageBox.Show(Window.GetWindow(this), "Could not save: " + ex.Message, "TalneNia"); }
    }

    // Click a photo: it opens at full size.
    private void OnOpenImage(object sender, MouseButtonEventArgs e)
    {
        // Only elements bound to a MessageVM open the viewer; other senders are ignored.
        if (sender is not FrameworkElement { DataContext: MessageVM vm }) return;
        new ImageViewerWindow(_s, vm.Id, vm.FileName, vm.Sender, vm.Thumb) { Owner = Window.GetWindow(this) }.Show();
    }

    // ── voice messages ───────────────────────────────────────────────────────

    private void StopAudio()
    {
        // The progress timer is stopped first, so a pending tick finds nothing to update once the
        // fields below are cleared.
        _progress.Stop();
        try
        {
            // Errors from stopping or closing the player are ignored, so the reset below always
            // runs.
            _player?.Stop();
            _player?.Close();
        }
        catch { }
        // The bubble that was playing goes back to its idle look: not playing, bar empty, position
        // zero.
        if (_playingVm != null)
        {
            _playingVm.Playing = false;
            _playingVm.Progress = 0;
            _playingVm.Position = TimeSpan.Zero;
        }
        _player = null;
        _playingVm = null;
    }

    // The recording is fetched once into a temporary file the player can open.
    private async Task<string> AudioFileAsync(MessageVM vm)
    {
        // A cached path is reused only while the file still exists; if the temp file has been
        // removed, it is downloaded again.
        if (_audioFiles.TryGetValue(vm.Id, out var cached) && File.Exists(cached)) return cached;
        // The name combines the message id with the original extension, so each message has
        // exactly one temp file and the player can tell the format.
        var path = Path.Combine(Path.GetTempPath(), $"talnenia_voice_{vm.Id}{Path.GetExtension(vm.FileName)}");
        var from = await _s.Chat.OpenFileAsync(vm.Id, false);
        await using (from)
        await using (var to = File.Create(path))
            await from.CopyToAsync(to);
        // The path is stored in the cache and returned in a single expression.
        return _audioFiles[vm.Id] = path;
    }

    /// <summary>
    /// Clicking the bubble that is already loaded toggles pause and resume. Any other bubble stops
    /// the current playback and starts its own.
    /// </summary>
    private async void OnPlayAudio(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: MessageVM vm }) return;
        if (_playingVm == vm && _player != null)
        {
            if (vm.Playing) { _player.Pause(); vm.Playing = false; }
            else { _player.Play(); vm.Playing = true; }
            return;
        }
        StopAudio();
        try
        {
            var path = await AudioFileAsync(vm);
            var player = new MediaPlayer();
            // The duration is known only once the media opens; until then Length keeps its earlier
            // value. The player's events are marshalled to the UI thread.
            player.MediaOpened += (_, _) => Dispatcher.Invoke(() =>
            {
                if (player.NaturalDuration.HasTimeSpan) vm.Length = player.NaturalDuration.TimeSpan;
            });
            // When playback reaches the end, StopAudio resets the bubble and clears the player.
            player.MediaEnded += (_, _) => Dispatcher.Invoke(StopAudio);
            player.Open(new Uri(path));
            player.Play();
            _player = player;
            _playingVm = vm;
            vm.Playing = true;
            // The handler is removed before it is added, so repeated plays never attach it twice.
            _progress.Tick -= OnProgressTick;
            _progress.Tick += OnProgressTick;
            _progress.Start();
        }
        catch (Exception ex) { MessageBox.Show(Window.GetWindow(this), "Could not play: " + ex.Message, "TalneNia"); }
    }

    /// <summary>
    /// Runs every 200 ms. For example, with Length at 10 s and the player at 4 s, Progress becomes
    /// 0.4. Min caps it at 1, and an unknown length of zero gives 0.
    /// </summary>
    private void OnProgressTick(object? sender, EventArgs e)
    {
        if (_player == null || _playingVm == null) return;
        var total = _playingVm.Length.TotalSeconds;
        _playingVm.Position = _player.Position;
        _playingVm.Progress = total > 0 ? Math.Min(1, _player.Position.TotalSeconds / total) : 0;
    }

    // Clicking along the bar jumps to that point of the message being played.
    private void OnSeekAudio(object sender, MouseButtonEventArgs e)
    {
        // Seeking works only on the bubble that is currently playing.
        if (sender is not Slider slider || slider.DataContext is not MessageVM vm
            || _playingVm != vm || _player == null) return;
        // The click position is turned into a fraction of the bar's width. For example, a click at
        // x=150 on a 300-wide bar gives 0.5, which seeks 5 s into a 10 s message. Max(1, …) avoids
        // dividing by zero before layout.
        var fraction = Math.Clamp(e.GetPosition(slider).X / Math.Max(1, slider.ActualWidth), 0, 1);
        _player.Position = TimeSpan.FromSeconds(vm.Length.TotalSeconds * fraction);
    }

    // ── recording a voice message ────────────────────────────────────────────

    private void StartRecording()
    {
        // Recording needs an open chat to send to.
        if (_active == null) return;
        try
        {
            if (WaveInEvent.DeviceCount == 0)
            {
                MessageBox.Show(Window.GetWindow(this), "No microphone was found on this PC.", "TalneNia");
                return;
            }
            // The format is 16 kHz, 16-bit mono; the level meter below relies on samples being two
            // bytes each.
            var format = new WaveFormat(16000, 16, 1);
            _recordPath = Path.Combine(Path.GetTempPath(), $"talnenia_rec_{DateTime.Now:yyyyMMddHHmmss}.wav");
            _writer = new WaveFileWriter(_recordPath, format);
            // Each 100 ms buffer raises DataAvailable once. The handler touches only the writer
            // and _level, never UI elements.
            _recorder = new WaveInEvent { WaveFormat = format, BufferMilliseconds = 100 };
            _recorder.DataAvailable += (_, args) =>
            {
                try { _writer?.Write(args.Buffer, 0, args.BytesRecorded); } catch { }
                // The loudest sample of the buffer drives the level meter.
                int peak = 0;
                // The loop steps two bytes at a time; i + 1 < BytesRecorded stops it before a
                // trailing half sample.
                for (int i = 0; i + 1 < args.BytesRecorded; i += 2)
                    peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(args.Buffer, i)));
                // Max keeps the loudest buffer since the last tick. For example, a peak of 7000
                // gives 0.5, and anything at or above 14000 gives 1.
                _level = Math.Max(_level, Math.Min(1f, peak / 14000f));
            };
            _recorder.StartRecording();
            // Both the clock and the 700 ms minimum in FinishRecordingAsync measure from this
            // moment.
            _recordStart = DateTime.Now;
            TypeBox.Visibility = Visibility.Collapsed;
            RecordBox.Visibility = Visibility.Visible;
            Motion.Pulse(RecDot, 1.35, 500);
            BuildWave();
            _recordTick.Tick -= OnRecordTick;
            _recordTick.Tick += OnRecordTick;
            _recordTick.Start();
            // With _recorder set, the send button switches to sending the voice message.
            UpdateSendIcon();
        }
        catch (Exception ex)
        {
            // A failure partway through still tears down whatever was created and restores the
            // typing box.
            StopRecorder();
            MessageBox.Show(Window.GetWindow(this), "Could not start recording: " + ex.Message, "TalneNia");
        }
    }

    /// <summary>
    /// Creates 44 flat bars at the minimum height of 4 and resets the level, so a new recording
    /// starts with a silent wave.
    /// </summary>
    private void BuildWave()
    {
        Wave.Children.Clear();
        _bars.Clear();
        for (int i = 0; i < 44; i++)
        {
            var bar = new System.Windows.Shapes.Rectangle
            {
                Width = 3.5,
                Height = 4,
                RadiusX = 1.75,
                RadiusY = 1.75,
                Margin = new Thickness(1.25, 0, 1.25, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Fill = (Brush)FindResource("Brand.Gradient"),
            };
            _bars.Add(bar);
            Wave.Children.Add(bar);
        }
        _level = 0;
    }

    // The clock runs on, and the wave scrolls left with the latest level at its end.
    private void OnRecordTick(object? sender, EventArgs e)
    {
        // The clock reads minutes and seconds; for example, 75 s shows as 1:15.
        var elapsed = DateTime.Now - _recordStart;
        RecClock.Text = $"{(int)elapsed.TotalMinutes}:{elapsed.Seconds:00}";
        var level = _level;
        // The level decays by 0.55 per tick, so silence flattens the wave. For example, 0.5
        // becomes 0.275 and then about 0.15.
        _level *= 0.55f;
        for (int i = 0; i < _bars.Count - 1; i++)
            _bars[i].Height = _bars[i + 1].Height;
        if (_bars.Count > 0)
            _bars[^1].Height = 4 + level * 28;
    }

    private void StopRecorder()
    {
        // The wave timer is stopped first, so the bars freeze while the devices are closed.
        _recordTick.Stop();
        try
        {
            _recorder?.StopRecording();
            _recorder?.Dispose();
        }
        catch { }
        // Disposing the writer closes the WAV file, which must happen before FinishRecordingAsync
        // moves it.
        try { _writer?.Dispose(); } catch { }
        _recorder = null;
        _writer = null;
        RecordBox.Visibility = Visibility.Collapsed;
        TypeBox.Visibility = Visibility.Visible;
        RecClock.Text = "0:00";
        // With _recorder now null, the send button falls back to the microphone or send icon.
        UpdateSendIcon();
    }

    private void OnCancelRecording(object sender, RoutedEventArgs e) => _ = FinishRecordingAsync(false);

    // A discarded or too short recording is thrown away; otherwise it is sent
    // under a readable name.
    private async Task FinishRecordingAsync(bool send)
    {
        // These are copied before StopRecorder runs, because afterwards the chat may change and
        // the elapsed time would keep growing.
        var path = _recordPath;
        var convo = _active;
        var length = DateTime.Now - _recordStart;
        StopRecorder();
        if (path == null || convo == null) return;
        // Anything shorter than 700 ms is treated as a mis-tap and deleted along with cancelled
        // recordings.
        if (!send || length < TimeSpan.FromMilliseconds(700))
        {
            try { File.Delete(path); } catch { }
            return;
        }
        var named = Path.Combine(Path.GetTempPath(), $"Voice message {DateTime.Now:yyyy-MM-dd HH.mm.ss}.wav");
        try
        {
            // The file is moved to a name built from the current time, overwriting any file with
            // the same name, so the upload carries that name.
            File.Move(path, named, true);
            UploadNote.Visibility = Visibility.Visible;
            UploadNote.Text = "Sending voice message…";
            // The recording is sent as a reply when a reply is pending, and the reply bar is
            // cleared only after a successful send.
            await _s.Chat.SendFileAsync(convo, named, null, _replyTo?.Id);
            ClearReply();
        }
        catch (Exception ex) { MessageBox.Show(Window.GetWindow(this), "Voice message not sent: " + ex.Message, "TalneNia"); }
        finally
        {
            UploadNote.Visibility = Visibility.Collapsed;
            // The local copy is deleted whether or not sending worked.
            try { File.Delete(named); } catch { }
        }
        await ReloadAsync();
    }

    // ── jumping to a message ─────────────────────────────────────────────────

    // The clicked quote scrolls to and flashes the message it refers to.
    private void OnQuoteClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: MessageVM vm })
            ScrollToMessage(vm.ReplyToId);
        // Marks the click as handled even when there is no message to jump to.
        e.Handled = true;     // the click must not reach the bubble itself
    }

    private void ScrollToMessage(long id)
    {
        // An id of 0 means the message quotes nothing. Ids outside the loaded page are not in
        // _known, so nothing happens for them.
        if (id == 0 || !_known.TryGetValue(id, out var target)) return;
        // If the list has no container for the item yet, there is nothing to measure, so the jump
        // is skipped.
        if (Messages.ItemContainerGenerator.ContainerFromItem(target)
            is not FrameworkElement el) return;
        // Layout is refreshed so TranslatePoint and ActualHeight reflect the current state.
        el.UpdateLayout();
        var y = el.TranslatePoint(new Point(0, 0), Messages).Y;
        // Aims to centre the bubble in the viewport. For example, y=1000, top margin 4, viewport
        // 600 and bubble height 100 give 1000+4−250 = 754. The result is clamped at 0 here and at
        // ScrollableHeight below.
        var want = Math.Max(0, y + Messages.Margin.Top - (Scroll.ViewportHeight - el.ActualHeight) / 2);
        var anim = new DoubleAnimation(Scroll.VerticalOffset, Math.Min(want, Scroll.ScrollableHeight),
            TimeSpan.FromMilliseconds(280))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        var driver = new ScrollDriver(Scroll);
        driver.BeginAnimation(ScrollDriver.OffsetProperty, anim);

        // After a 220 ms delay, opacity goes 1→0.3→1, and this runs twice.
        var flash = new DoubleAnimation(1, 0.30, TimeSpan.FromMilliseconds(260)) { AutoReverse = true, RepeatBehavior = new RepeatBehavior(2), BeginTime = TimeSpan.FromMilliseconds(220) };
        // Removing the animation on completion hands opacity back to its local value.
        flash.Completed += (_, _) => el.BeginAnimation(OpacityProperty, null);
        el.BeginAnimation(OpacityProperty, flash);
    }

    // A ScrollViewer's offset cannot be animated directly, so an animatable
    // stand-in passes each animated value on to the viewer.
    private sealed class ScrollDriver : Animatable
    {
        /// <summary>
        /// The change callback forwards every new value to ScrollToVerticalOffset; that callback is
        /// the only link between this object and the viewer.
        /// </summary>
        public static readonly DependencyProperty OffsetProperty =
            DependencyProperty.Register("Offset", typeof(double), typeof(ScrollDriver),
                new PropertyMetadata(0.0, (d, e) => ((ScrollDriver)d)._viewer.ScrollToVerticalOffset((double)e.NewValue)));

        private readonly ScrollViewer _viewer;
        public ScrollDriver(ScrollViewer viewer) => _viewer = viewer;
        /// <summary>
        /// Freezable requires this override; the copy keeps the same viewer.
        /// </summary>
        protected override Freezable CreateInstanceCore() => new ScrollDriver(_viewer);
    }
}
