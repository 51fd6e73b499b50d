/*
 * Accepts only hotkeys built from a key code plus Shift, Ctrl or Alt. Function keys and digits
 * pass alone, letters need Ctrl or Alt, and Alt+F4 is refused.
 */
using System.Windows.Forms; using Zallalia.JinglePlayer.Models;
namespace Zallalia.JinglePlayer.Services;
/// <summary>Validates cart shortcut keys and finds duplicates.</summary>
internal static class HotkeyRules
{
    public static bool IsSupported(int value)
    {
        var key=(Keys)value;
        if((value&~(int)(Keys.KeyCode|Keys.Shift|Keys.Control|Keys.Alt))!=0) return false;
        var code=key&Keys.KeyCode;
        if(code==Keys.F4&&key.HasFlag(Keys.Alt)) return false;
        if(code is>=Keys.F1 and<=Keys.F12 or>=Keys.D0 and<=Keys.D9 or>=Keys.NumPad0 and<=Keys.NumPad9) return true;
        return (code is>=Keys.A and<=Keys.Z) && (key.HasFlag(Keys.Control)||key.HasFlag(Keys.Alt));
    }
    /// <summary>
    /// Key 0 means no hotkey and never counts as a duplicate.
    /// </summary>
    public static Cart? FindDuplicate(Profile profile,Guid cartId,int key)=>key==0?null:profile.Banks.SelectMany(b=>b.Carts).FirstOrDefault(c=>c.Id!=cartId&&c.Hotkey==key);
}
