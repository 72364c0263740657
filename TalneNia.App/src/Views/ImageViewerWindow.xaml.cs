/*
 * Shows a chat picture in a window of its own. The preview passed in appears at once. Once the
 * window has loaded, the whole file is read from the chat into memory, decoded and swapped in, or
 * Note tells why it failed. Escape closes the window.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TalneNia.App.Services;

namespace TalneNia.App.Views;

/// <summary>A photo from a chat at full size. The small preview shows until the whole file is in.</summary>
public partial class ImageViewerWindow : Window
{
    public ImageViewerWindow(Session session, long messageId, string fileName, string sender, ImageSource? thumb)
    {
        InitializeComponent();
        Title = fileName + " · " + sender;
        Picture.Source = thumb;
        Note.Text = "Loading…";
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        Loaded += async (_, _) =>
        {
            try
            {
                var ms = new MemoryStream();
                await using (var from = await session.Chat!.OpenFileAsync(messageId, false))
                    await from.CopyToAsync(ms);
                // CopyToAsync leaves the stream at its end, and the decoder reads from the current
                // position.
                ms.Position = 0;
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the image keeps no hold on
                // the stream afterwards.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.EndInit();
                Picture.Source = bmp;
                Note.Text = "";
            }
            catch (Exception ex) { Note.Text = "Could not load the full picture: " + ex.Message; }
        };
    }
}
