using System.Collections.Generic;
using System.Windows.Forms;

namespace CynoVik.Client
{
    // The connected displays, numbered from 1 in the order Windows lists them.
    internal static class DisplayCatalog
    {
        public static List<DisplayInfo> GetDisplays()
        {
            List<DisplayInfo> displays = new List<DisplayInfo>();
            Screen[] screens = Screen.AllScreens;
            for (int i = 0; i < screens.Length; i++)
            {
                Screen screen = screens[i];
                displays.Add(new DisplayInfo { Screen = screen, Number = i + 1, Bounds = screen.Bounds, WorkingArea = screen.WorkingArea, Primary = screen.Primary, DeviceName = screen.DeviceName ?? "" });
            }
            return displays;
        }
    }
}
