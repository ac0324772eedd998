// Stand-in for PdfiumViewer (not served here): opens a PDF and renders its pages through
// Docnet.Core, which carries PDFium.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Docnet.Core;
using Docnet.Core.Converters;
using Docnet.Core.Models;

namespace PdfiumViewer;

[Flags]
public enum PdfRenderFlags
{
    None = 0,
    /// <summary>Keeps the page background transparent instead of white.</summary>
    Transparent = 1,
    /// <summary>Renders for printing.</summary>
    ForPrinting = 2,
    /// <summary>Sizes are taken as given at the given dpi.</summary>
    CorrectFromDpi = 4
}

public sealed class PdfDocument : IDisposable
{
    private readonly string _path;

    private PdfDocument(string path)
    {
        _path = path;
        using var reader = DocLib.Instance.GetDocReader(path, new PageDimensions(1.0));
        PageCount = reader.GetPageCount();
    }

    public int PageCount { get; }

    public static PdfDocument Load(string path) => new(path);

    /// <summary>
    /// Renders a page (from 0) to fit within width x height pixels, keeping its proportions.
    /// </summary>
    public Image Render(int page, int width, int height, float dpiX, float dpiY, PdfRenderFlags flags) =>
        Render(page, new PageDimensions(width, height), flags);

    /// <summary>
    /// Renders a page (from 0) at its own size at the given resolution: a point is 1/72 inch.
    /// </summary>
    public Image Render(int page, float dpiX, float dpiY, bool forPrinting) =>
        Render(page, new PageDimensions(dpiX / 72.0), forPrinting ? PdfRenderFlags.ForPrinting : PdfRenderFlags.None);

    private Image Render(int page, PageDimensions dimensions, PdfRenderFlags flags)
    {
        using var reader = DocLib.Instance.GetDocReader(_path, dimensions);
        using var pageReader = reader.GetPageReader(page);
        var renderFlags = RenderFlags.RenderAnnotations | (flags.HasFlag(PdfRenderFlags.ForPrinting) ? RenderFlags.RenderForPrinting : 0);
        byte[] bgra = flags.HasFlag(PdfRenderFlags.Transparent)
            ? pageReader.GetImage(renderFlags)
            : pageReader.GetImage(new NaiveTransparencyRemover(255, 255, 255), renderFlags);

        var bitmap = new Bitmap(pageReader.GetPageWidth(), pageReader.GetPageHeight(), PixelFormat.Format32bppArgb);
        var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
        for (int row = 0; row < bitmap.Height; row++)
        {
            Marshal.Copy(bgra, row * bitmap.Width * 4, data.Scan0 + row * data.Stride, bitmap.Width * 4);
        }
        bitmap.UnlockBits(data);
        return bitmap;
    }

    public void Dispose()
    {
    }
}
