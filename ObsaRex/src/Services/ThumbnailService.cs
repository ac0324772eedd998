/*
 * Keeps a PNG cover image for each book in a "Thumbnails" folder beside the executable, named by
 * book id. When an image is missing, EnsureThumbnailAsync resolves the book's PDF and renders its
 * first page on a dedicated STA thread. It then reloads the saved file through LoadThumbnailImage.
 * Failures of any kind end in a null result, not an exception.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using PdfiumViewer;
using ObsaRex.Database;
using ObsaRex.Models;

namespace ObsaRex.Services
{
    public static class ThumbnailService
    {
        /// <summary>
        /// Set once in the static constructor and shared by all path lookups.
        /// </summary>
        private static readonly string ThumbnailsDir;

        static ThumbnailService()
        {
            ThumbnailsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Thumbnails");
            // If the folder cannot be created, the error is swallowed. Later saves into it then
            // fail inside EnsureThumbnailAsync and yield null.
            try
            {
                if (!Directory.Exists(ThumbnailsDir))
                {
                    Directory.CreateDirectory(ThumbnailsDir);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Book 42, for example, maps to "&lt;base&gt;/Thumbnails/42.png".
        /// </summary>
        public static string GetThumbnailPath(int bookId) =>
            Path.Combine(ThumbnailsDir, $"{bookId}.png");

        public static bool HasThumbnail(int bookId) =>
            File.Exists(GetThumbnailPath(bookId));

        public static BitmapImage? LoadThumbnailImage(int bookId)
        {
            try
            {
                string path = GetThumbnailPath(bookId);
                if (File.Exists(path))
                {
                    // The bytes are read into memory first, and OnLoad makes EndInit decode them
                    // fully. Because of this, neither the stream nor the file stays open, and the
                    // PNG can later be overwritten.
                    using var ms = new MemoryStream(File.ReadAllBytes(path));
                    var bi = new BitmapImage();
                    bi.BeginInit();
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.StreamSource = ms;
                    bi.EndInit();
                    // Freezing lets the frozen image be handed to UI code on another thread.
                    bi.Freeze();
                    return bi;
                }
            }
            catch
            {
            }

            return null;
        }

        public static async Task<BitmapImage?> EnsureThumbnailAsync(Book book, VelvivioDatabase database)
        {
            if (book == null)
            {
                return null;
            }

            // An existing file is reused as is; it is never re-rendered.
            if (HasThumbnail(book.Id))
            {
                return LoadThumbnailImage(book.Id);
            }

            try
            {
                string? resolvedPdf = PdfPathHelper.ResolvePdfPath(book, database);
                if (!string.IsNullOrEmpty(resolvedPdf) && File.Exists(resolvedPdf))
                {
                    string targetPath = GetThumbnailPath(book.Id);
                    // The TaskCompletionSource lets the caller await the render thread, and an
                    // exception on that thread reaches the surrounding catch through it.
                    var tcs = new TaskCompletionSource<bool>();
                    var thread = new Thread(() =>
                    {
                        try
                        {
                            using (var pdoc = PdfiumViewer.PdfDocument.Load(resolvedPdf))
                            {
                                // PdfiumViewer's Render takes page index, width, height, DPI X and
                                // DPI Y, so this draws page 0 into a 200 by 280 pixel image at 200
                                // DPI, with transparency.
                                using (Image? renderedImage = pdoc.Render(0, 200, 280, 200f, 200f, PdfRenderFlags.Transparent))
                                {
                                    renderedImage.Save(targetPath, ImageFormat.Png);
                                    tcs.SetResult(true);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            tcs.SetException(ex);
                        }
                    });
                    // Rendering runs on its own STA background thread, which will not keep the
                    // process alive on exit.
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.IsBackground = true;
                    thread.Start();
                    await tcs.Task;
                    return LoadThumbnailImage(book.Id);
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
