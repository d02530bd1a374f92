/*
 * Enables desktop window manager rendering of a window's non-client area and extends the frame one
 * pixel into the client area on each side, which lets the system draw a shadow around a borderless
 * window. Without a handle yet, the same steps run again when SourceInitialized fires.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace VideoOS.Installer.Framework.UI;

/// <summary>
/// Gives a borderless window the desktop window manager's drop shadow.
/// </summary>
internal static class DwmDropShadow
{
    private const int DWMWA_NCRENDERING_POLICY = 2;
    private const int DWMNCRP_ENABLED = 2;

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

    [DllImport("dwmapi.dll")]
    private static extern int DwmExtendFrameIntoClientArea(IntPtr hWnd, ref Margins pMarInset);

    /// <summary>
    /// Applies the shadow once the window has its handle.
    /// </summary>
    public static void DropShadowToWindow(Window window)
    {
        // False also results from a failing DWM call or a missing dwmapi.dll, and in those cases
        // the handler is added as well.
        if (!DropShadow(window))
        {
            window.SourceInitialized += (sender, _) => DropShadow((Window)sender!);
        }
    }

    private static bool DropShadow(Window window)
    {
        try
        {
            var helper = new WindowInteropHelper(window);
            if (helper.Handle == IntPtr.Zero)
                return false;

            int policy = DWMNCRP_ENABLED;
            // A nonzero result is a failure HRESULT, and the frame is then left unextended.
            if (DwmSetWindowAttribute(helper.Handle, DWMWA_NCRENDERING_POLICY, ref policy, sizeof(int)) != 0)
                return false;

            var margins = new Margins { Bottom = 1, Left = 1, Right = 1, Top = 1 };
            return DwmExtendFrameIntoClientArea(helper.Handle, ref margins) == 0;
        }
        catch (DllNotFoundException)
        {
            return false;
        }
    }
}
