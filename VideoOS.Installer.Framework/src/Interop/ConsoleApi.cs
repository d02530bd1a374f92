using System.Runtime.InteropServices;

namespace VideoOS.Installer.Framework.Interop;

/// <summary>
/// Console of a windowed program: a new one, the parent's, or none. Only Windows has these calls;
/// elsewhere the process keeps the console it was started with.
/// </summary>
public static class ConsoleApi
{
    [DllImport("kernel32.dll", EntryPoint = "AllocConsole", SetLastError = true)]
    private static extern bool NativeAllocConsole();

    [DllImport("kernel32.dll", EntryPoint = "AttachConsole", SetLastError = true)]
    private static extern bool NativeAttachConsole(int processId);

    [DllImport("kernel32.dll", EntryPoint = "FreeConsole", SetLastError = true)]
    private static extern bool NativeFreeConsole();

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte virtualKey, byte scanCode, uint flags, UIntPtr extraInfo);

    private const byte VK_RETURN = 0x0D;
    private const uint KEYEVENTF_KEYUP = 0x0002;

    public static bool AllocConsole() => OperatingSystem.IsWindows() && NativeAllocConsole();

    /// <summary>
    /// Attaches to the console of the given process, -1 for the parent process.
    /// </summary>
    public static bool AttachConsole(int processId) => OperatingSystem.IsWindows() && NativeAttachConsole(processId);

    public static bool FreeConsole() => OperatingSystem.IsWindows() && NativeFreeConsole();

    public static void SendEnterKey()
    {
        if (!OperatingSystem.IsWindows())
            return;
        keybd_event(VK_RETURN, 0, 0, UIntPtr.Zero);
        keybd_event(VK_RETURN, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
    }
}
