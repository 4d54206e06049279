/*
 * Gives a control the platform's dark or light window theme, so its scroll bars and, for a list
 * view, its header follow the palette. On Windows this is uxtheme's SetWindowTheme with the
 * Explorer themes, applied when the control has a handle; elsewhere there is no such theme and
 * the palette colors alone do the work.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RallaLin.ObjectListView.Theming
{
    public static class WinFormsDarkModeApplier
    {
        private const int LVM_GETHEADER = 0x101F;

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr hWnd, string subAppName, string subIdList);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        public static void Apply(Control control, bool dark)
        {
            if (control == null || Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return;
            }

            if (!control.IsHandleCreated)
            {
                // Handlers added before the handle exists run in order, so the last scheme wins.
                EventHandler onCreated = null;
                onCreated = (sender, args) =>
                {
                    control.HandleCreated -= onCreated;
                    Apply(control, dark);
                };
                control.HandleCreated += onCreated;
                return;
            }

            string theme = dark ? "DarkMode_Explorer" : "Explorer";
            SetWindowTheme(control.Handle, theme, null);
            if (control is ListView)
            {
                IntPtr header = SendMessage(control.Handle, LVM_GETHEADER, IntPtr.Zero, IntPtr.Zero);
                if (header != IntPtr.Zero) SetWindowTheme(header, dark ? "DarkMode_ItemsView" : "ItemsView", null);
            }
        }
    }
}
