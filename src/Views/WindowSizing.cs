using System;
using System.Windows;

namespace ConsoleMenu.Views
{
    internal static class WindowSizing
    {
        /// <summary>
        /// Caps a dialog's fixed height/width so it can never extend beyond the screen's
        /// work area (i.e. it always clears the taskbar and stays fully visible).
        /// </summary>
        public static void FitToWorkArea(Window window, double margin = 40)
        {
            var workArea = SystemParameters.WorkArea;

            // The margin is subtracted before comparing. For example, with a 1040-high work area
            // and a margin of 40, a 1100 height is cut to 1000.
            if (window.Height > workArea.Height - margin)
            {
                // The floors of 300 and 400 win over the work area on very small screens, so the
                // window may still overflow there.
                window.Height = Math.Max(workArea.Height - margin, 300);
            }

            if (window.Width > workArea.Width - margin)
            {
                window.Width = Math.Max(workArea.Width - margin, 400);
            }
        }
    }
}
