/*
 * Checks which key codes HotkeyRules accepts, and that FindDuplicate searches every bank of a
 * profile while skipping the cart being edited.
 */
using Zallalia.JinglePlayer.Models;
using Zallalia.JinglePlayer.Services;

namespace Zallalia.JinglePlayer.Tests;

public sealed class HotkeyRulesTests
{
    [Fact]
    public void SupportedKeys()
    {
        Assert.All(new[] { Keys.F1, Keys.F12, Keys.D0, Keys.NumPad9, Keys.Control | Keys.A, Keys.Alt | Keys.Z, Keys.Shift | Keys.F3 },
            key => Assert.True(HotkeyRules.IsSupported((int)key), key.ToString()));
        // Plain letters, Shift with a letter, Alt+F4, Space, Escape, F13 and an F key with the
        // extra bit 0x80000 are all refused.
        Assert.All(new[] { Keys.A, Keys.Shift | Keys.A, Keys.Alt | Keys.F4, Keys.Space, Keys.Escape, Keys.F13, (Keys)0x80000 | Keys.F1 },
            key => Assert.False(HotkeyRules.IsSupported((int)key), key.ToString()));
    }

    [Fact]
    public void DuplicateIsFoundInAnyOtherBank()
    {
        var profile = new Profile();
        var cart = profile.Banks[0].Carts[0];
        var other = profile.Banks[3].Carts[5];
        other.Hotkey = (int)Keys.F2; other.Name = "Sweeper";
        Assert.Same(other, HotkeyRules.FindDuplicate(profile, cart.Id, (int)Keys.F2));
        // A cart is never a duplicate of itself, and a hotkey of 0 matches nothing.
        Assert.Null(HotkeyRules.FindDuplicate(profile, other.Id, (int)Keys.F2));
        Assert.Null(HotkeyRules.FindDuplicate(profile, cart.Id, 0));
    }
}
