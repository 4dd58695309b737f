// Stand-in for Unity: Screen, Display, Resolution and QualitySettings. There is one 1920x1080 display
// at 60 Hz; the window keeps whatever size and mode the scripts set, and nothing is shown.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, Windowed = 3 }

    public struct RefreshRate
    {
        public uint numerator, denominator;
    }

    public struct Resolution
    {
        public int width, height;
        public RefreshRate refreshRateRatio;
    }

    public struct DisplayInfo
    {
        public int width, height;
        public string name;
    }

    public static class Screen
    {
        internal const int DisplayWidth = 1920, DisplayHeight = 1080;
        static int s_Width = DisplayWidth, s_Height = DisplayHeight;
        static readonly RefreshRate s_Hz = new RefreshRate { numerator = 60, denominator = 1 };

        public static int width => s_Width;
        public static int height => s_Height;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;

        /// <summary>The display's own mode, not the window's.</summary>
        public static Resolution currentResolution => new Resolution { width = DisplayWidth, height = DisplayHeight, refreshRateRatio = s_Hz };

        public static Resolution[] resolutions
        {
            get
            {
                int[,] sizes = { { 1280, 720 }, { 1600, 900 }, { 1920, 1080 } };
                var list = new Resolution[sizes.GetLength(0)];
                for (int i = 0; i < list.Length; i++) list[i] = new Resolution { width = sizes[i, 0], height = sizes[i, 1], refreshRateRatio = s_Hz };
                return list;
            }
        }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            // The size takes effect at once here, whereas Unity applies a resolution change only
            // after the current frame ends.
            s_Width = Math.Max(1, width);
            s_Height = Math.Max(1, height);
            fullScreenMode = fullscreenMode;
        }

        public static void GetDisplayLayout(List<DisplayInfo> displayLayout)
        {
            displayLayout.Clear();
            displayLayout.Add(MainDisplay());
        }

        /// <summary>
        /// Nothing moves here and both arguments are ignored, whereas Unity moves the main window
        /// to the given display and position.
        /// </summary>
        public static AsyncOperation MoveMainWindowTo(ref DisplayInfo display, Vector2Int position) => new AsyncOperation();

        static DisplayInfo MainDisplay() => new DisplayInfo
        {
            width = DisplayWidth, height = DisplayHeight, name = "Stand-in Display",
        };

        internal static void ResetState()
        {
            s_Width = DisplayWidth; s_Height = DisplayHeight;
            fullScreenMode = FullScreenMode.FullScreenWindow;
        }
    }

    public class Display
    {
        public static Display[] displays { get; } = { new Display() };
        public void Activate() { }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }
}
