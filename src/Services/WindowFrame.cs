using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace SpeakerSync.Services;

/// <summary>
/// Keeps the window's title bar matched to the theme. Windows draws that
/// strip itself — a light bar over a dark window until something corrects it
/// — so each theme brings its caption colours with it and the frame follows
/// the switch. Windows 10 2004 or later; on anything else the DWM calls
/// simply change nothing.
/// </summary>
internal static class WindowFrame
{
    private const int UseImmersiveDarkMode = 20; // DWMWA_USE_IMMERSIVE_DARK_MODE
    private const int BorderColor = 34;          // DWMWA_BORDER_COLOR
    private const int CaptionColor = 35;         // DWMWA_CAPTION_COLOR
    private const int TextColor = 36;            // DWMWA_TEXT_COLOR

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    public static void Match(Window window, bool dark)
    {
        nint hwnd = new WindowInteropHelper(window).Handle;
        // There is no handle until the window is shown or its source is created. Call again after
        // that.
        if (hwnd == 0)
            return;

        try
        {
            int on = dark ? 1 : 0;
            // Results are ignored, so an attribute this Windows rejects leaves the frame as it
            // was.
            DwmSetWindowAttribute(hwnd, UseImmersiveDarkMode, ref on, sizeof(int));

            // If the theme lacks this resource, the dark-mode flag alone decides the caption.
            if (window.TryFindResource("CaptionColor") is Color caption)
            {
                int colorref = ColorRef(caption);
                DwmSetWindowAttribute(hwnd, CaptionColor, ref colorref, sizeof(int));
                // The border takes the caption colour so the edge does not stand out.
                DwmSetWindowAttribute(hwnd, BorderColor, ref colorref, sizeof(int));
            }
            if (window.TryFindResource("CaptionTextColor") is Color text)
            {
                int colorref = ColorRef(text);
                DwmSetWindowAttribute(hwnd, TextColor, ref colorref, sizeof(int));
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // A Windows without DWM attribute support keeps the light frame.
        }
    }

    /// <summary>
    /// COLORREF is 0x00BBGGRR with alpha dropped: R=0x20, G=0x30, B=0x40 gives 0x00403020.
    /// </summary>
    private static int ColorRef(Color c) => c.R | (c.G << 8) | (c.B << 16);
}
