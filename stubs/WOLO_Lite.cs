// Stand-in for the program that the installer carries (embedded as WOLOLiteExe), which is not part of
// this project: it only says so.
using System.Windows.Forms;

internal static class WoloLite
{
    private static void Main()
    {
        MessageBox.Show("Stand-in for the installed program.", "WOLO Lite");
    }
}
