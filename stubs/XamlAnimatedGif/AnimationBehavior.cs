// Stand-in for the XamlAnimatedGif package, which NuGet here does not serve: plays a GIF given as
// a stream in a WPF Image. WPF's GifBitmapDecoder reads the frames; each is drawn over the last at
// its own offset, and the pictures are shown in turn for each frame's delay, forever.
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace XamlAnimatedGif;

public static class AnimationBehavior
{
    public static readonly DependencyProperty SourceStreamProperty = DependencyProperty.RegisterAttached("SourceStream",
        typeof(Stream), typeof(AnimationBehavior), new PropertyMetadata(null, (d, e) => Play((Image)d, e.NewValue as Stream)));

    public static Stream? GetSourceStream(DependencyObject d) => (Stream?)d.GetValue(SourceStreamProperty);
    public static void SetSourceStream(DependencyObject d, Stream? value) => d.SetValue(SourceStreamProperty, value);

    private static void Play(Image image, Stream? stream)
    {
        image.BeginAnimation(Image.SourceProperty, null);
        if (stream == null) { image.Source = null; return; }
        var decoder = new GifBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
        if (decoder.Frames.Count == 1) { image.Source = decoder.Frames[0]; return; }

        // The logical screen size, else the first frame's.
        int width = Read<ushort>(decoder.Metadata, "/logscrdesc/Width") is var w and > 0 ? w : decoder.Frames[0].PixelWidth;
        int height = Read<ushort>(decoder.Metadata, "/logscrdesc/Height") is var h and > 0 ? h : decoder.Frames[0].PixelHeight;
        var anim = new ObjectAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
        var at = TimeSpan.Zero;
        var canvas = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        foreach (var frame in decoder.Frames)
        {
            var meta = (BitmapMetadata)frame.Metadata;
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                dc.DrawImage(canvas, new Rect(0, 0, width, height));
                dc.DrawImage(frame, new Rect(Read<ushort>(meta, "/imgdesc/Left"), Read<ushort>(meta, "/imgdesc/Top"),
                    frame.PixelWidth, frame.PixelHeight));
            }
            var next = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            next.Render(visual);
            next.Freeze();
            anim.KeyFrames.Add(new DiscreteObjectKeyFrame(next, KeyTime.FromTimeSpan(at)));
            // The delay is in hundredths of a second; none or zero plays at ten frames a second.
            int delay = Read<ushort>(meta, "/grctlext/Delay");
            at += TimeSpan.FromMilliseconds(delay > 0 ? delay * 10 : 100);
            // Disposal 2 (back to the background): the next frame is drawn on a clear picture.
            canvas = Read<byte>(meta, "/grctlext/Disposal") == 2 ? new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32) : next;
        }
        anim.Duration = at;
        image.BeginAnimation(Image.SourceProperty, anim);
    }

    private static T Read<T>(BitmapMetadata? meta, string query) where T : struct
    {
        try { return meta?.GetQuery(query) is T v ? v : default; }
        catch (Exception) { return default; }
    }
}
