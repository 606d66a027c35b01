/*
 * Sizes and centres a WPF window inside the primary screen's work area. The preferred size is
 * shrunk to a fraction of that area, and the minimum size is kept below the space actually
 * available.
 */
using System;
using System.Windows;

namespace SelriZa.UI.Services
{
    public static class DisplayLayoutHelper
    {
        public static void ApplyAdaptiveWindowSize(
            Window window,
            double preferredWidth,
            double preferredHeight,
            double minimumWidth = 760,
            double minimumHeight = 520,
            double screenRatio = 0.96)
        {
            var workArea = SystemParameters.WorkArea;
            // Example: a 1920×1040 work area with ratio 0.96 allows 1843.2×998.4, so a preferred
            // 1400×900 window keeps its size. MinWidth becomes min(760, 1511.4) = 760, and the
            // window sits 260 units from the left edge.
            var availableWidth = Math.Max(640, workArea.Width * screenRatio);
            var availableHeight = Math.Max(480, workArea.Height * screenRatio);

            var width = Math.Min(preferredWidth, availableWidth);
            var height = Math.Min(preferredHeight, availableHeight);

            window.SizeToContent = SizeToContent.Manual;
            window.MaxWidth = Math.Max(640, workArea.Width);
            window.MaxHeight = Math.Max(480, workArea.Height);
            window.MinWidth = Math.Min(minimumWidth, Math.Max(640, availableWidth * 0.82));
            window.MinHeight = Math.Min(minimumHeight, Math.Max(460, availableHeight * 0.82));
            window.Width = width;
            window.Height = height;
            window.Left = workArea.Left + Math.Max(0, (workArea.Width - width) / 2);
            window.Top = workArea.Top + Math.Max(0, (workArea.Height - height) / 2);
        }
    }
}
