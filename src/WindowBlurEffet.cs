using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace WiDIWPF
{
    /// <summary>
    /// Accent state options for window composition
    /// </summary>
    internal enum AccentState
    {
        ACCENT_DISABLED = 1,
        ACCENT_ENABLE_GRADIENT = 0,
        ACCENT_ENABLE_TRANSPARENTGRADIENT = 2,
        ACCENT_ENABLE_BLURBEHIND = 3,
        ACCENT_INVALID_STATE = 4
    }

    /// <summary>
    /// Accent policy structure for window composition
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct AccentPolicy
    {
        /// <summary>
        /// Field order and int sizes must stay as declared. Sequential layout is copied into
        /// unmanaged memory and read there by user32.
        /// </summary>
        public AccentState AccentState;
        public int AccentFlags;
        public int GradientColor;
        public int AnimationId;
    }

    /// <summary>
    /// Window composition attribute types
    /// </summary>
    internal enum WindowCompositionAttribute
    {
        WCA_ACCENT_POLICY = 19
    }

    /// <summary>
    /// Data structure for window composition attributes
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct WindowCompositionAttributeData
    {
        /// <summary>
        /// Same layout rule as AccentPolicy. SizeOfData must be the byte size of the structure Data
        /// points to.
        /// </summary>
        public WindowCompositionAttribute Attribute;
        public IntPtr Data;
        public int SizeOfData;
    }

    /// <summary>
    /// Helper class for enabling blur effect on Windows 10/11 windows
    /// </summary>
    public class WindowBlurEffet
    {
        /// <summary>
        /// Sets window composition attribute via Win32 API
        /// </summary>
        /// <param name="hwnd">Window handle</param>
        /// <param name="data">Ref to composition attribute data</param>
        /// <returns>Non-zero on success</returns>
        [DllImport("user32.dll")]
        internal static extern int SetWindowCompositionAttribute(IntPtr hwnd, ref WindowCompositionAttributeData data);

        /// <summary>
        /// Enables blur behind effect for a WPF window
        /// </summary>
        /// <param name="window">Window to apply blur to</param>
        public static void EnableBlur(Window window)
        {
            // Called from Loaded handlers, by which point the window handle exists; before that,
            // Handle would be zero.
            WindowInteropHelper wndHelper = new WindowInteropHelper(window);
            var accent = new AccentPolicy();
            accent.AccentState = AccentState.ACCENT_ENABLE_BLURBEHIND;
            // The buffer size comes from the struct itself, so SizeOfData matches what is copied.
            int accentStructSize = Marshal.SizeOf(accent);
            IntPtr accentPtr = Marshal.AllocHGlobal(accentStructSize);
            // false because the buffer is freshly allocated and holds no earlier structure to
            // free.
            Marshal.StructureToPtr(accent, accentPtr, false);
            var data = new WindowCompositionAttributeData();
            data.Attribute = WindowCompositionAttribute.WCA_ACCENT_POLICY;
            data.SizeOfData = accentStructSize;
            data.Data = accentPtr;
            // The return value is ignored; if the call fails, the window is shown without blur.
            SetWindowCompositionAttribute(wndHelper.Handle, ref data);
            Marshal.FreeHGlobal(accentPtr);
        }
    }
}
