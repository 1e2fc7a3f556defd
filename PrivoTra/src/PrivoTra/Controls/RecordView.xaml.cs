/*
 * Describes one entry in the recording-source list. The entry is either one application's audio
 * source or, when no source is given, a system-wide option with a fixed name and a drawn speaker
 * icon. Group, enabled state and icon are worked out from the source each time they are read. The
 * grayscale disabled icon is the exception: it is built once per entry and then cached. RecordView
 * exposes its named XAML elements by type.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PrivoTra.Controls;

internal sealed class RecordingSourceOption
{
    /// <summary>
    /// Shared by every system entry and frozen, so one instance can be used from any thread.
    /// </summary>
    private static readonly ImageSource SystemIcon = CreateSystemIcon();
    private ImageSource? _disabledIcon;

    internal RecordingSourceOption(ApplicationAudioSource? source, string systemName, string systemDetails = "")
    {
        Source = source;
        DisplayName = source?.DisplayName ?? systemName;
        Details = source?.Details ?? systemDetails;
    }

    public ApplicationAudioSource? Source { get; }
    public string DisplayName { get; }
    public string Group => Source == null
        ? "System"
        : ApplicationSourceOrdering.GetCategory(Source) switch
        {
            0 => "Music",
            1 => "Browsers",
            _ => "Other"
        };
    public bool IsEnabled => Source == null || ProcessLoopbackBackend.IsSupported;
    /// <summary>
    /// A source whose own icon is null also falls back to the speaker icon.
    /// </summary>
    public ImageSource? Icon => Source?.Icon ?? SystemIcon;
    public ImageSource? DisabledIcon => _disabledIcon ??= CreateDisabledIcon(Icon);
    public string WindowTitle => Source?.WindowTitle ?? "";
    public string Details { get; }

    private static ImageSource? CreateDisabledIcon(ImageSource? icon)
    {
        // Only bitmaps are turned gray; a vector image such as the speaker icon is returned
        // unchanged.
        if (icon is not BitmapSource bitmap)
            return icon;

        var converted = new FormatConvertedBitmap(
            bitmap, PixelFormats.Bgra32, null, 0);
        var stride = converted.PixelWidth * 4;
        var pixels = new byte[stride * converted.PixelHeight];
        converted.CopyPixels(pixels, stride, 0);
        for (var i = 0; i < pixels.Length; i += 4)
        {
            // Bytes come in B, G, R, A order and alpha is left as it is; a pure red pixel
            // (0,0,255) becomes gray 255*299/1000 = 76.
            var gray = (byte)((pixels[i] * 114
                + pixels[i + 1] * 587
                + pixels[i + 2] * 299) / 1000);
            pixels[i] = pixels[i + 1] = pixels[i + 2] = gray;
        }
        BitmapSource grayscale = BitmapSource.Create(
            converted.PixelWidth,
            converted.PixelHeight,
            96,
            96,
            PixelFormats.Bgra32,
            null,
            pixels,
            stride);
        grayscale.Freeze();
        return grayscale;
    }

    private static ImageSource CreateSystemIcon()
    {
        var drawing = new GeometryDrawing(
            null,
            new Pen(new SolidColorBrush(Color.FromRgb(190, 195, 202)), 1.5),
            Geometry.Parse("M2,8 L6,8 L11,4 L11,20 L6,16 L2,16 Z " +
                "M15,8 Q19,12 15,16 M18,4 Q25,12 18,20"));
        var image = new DrawingImage(drawing);
        image.Freeze();
        return image;
    }
}

public partial class RecordView : UserControl
{
    public RecordView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Returns null when no element has that name or when the element is not a T.
    /// </summary>
    public T? GetNamedControl<T>(string name) where T : class => FindName(name) as T;
}
