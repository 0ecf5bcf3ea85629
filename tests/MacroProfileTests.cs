/*
 * Builds MacroProfile instances and checks that constructor arguments are kept and every other
 * setting starts at a fixed default.
 */
using InputEnhancer;
using Xunit;

public class MacroProfileTests
{
    [Fact]
    public void KeepsCallersValuesAndStartsTheRestAtDefaults()
    {
        MacroProfile p = new MacroProfile("Combo", "Q,W,E", 0x70, "F1", 55, false);
        Assert.Equal(new object[] { "Combo", "Q,W,E", 0x70, "F1", 55, false },
            new object[] { p.Name, p.Sequence, p.HotkeyVk, p.HotkeyName, p.DelayMs, p.DynamicPingComp });
        Assert.Equal(new object[] { 0, 0, false, 140, 140, 140, 0, 0, 130, false, 160 },
            new object[] { p.ActivationMode, p.EngineMode, p.UseStepDelays, p.Step1Delay, p.Step2Delay, p.Step3Delay,
                p.SpeedPreset, p.JitterMs, p.HoldMs, p.AutoRMB, p.ComboResetDelay });
        // Leaving out the sixth argument makes DynamicPingComp true.
        Assert.True(new MacroProfile("Combo", "Q", 0x70, "F1", 55).DynamicPingComp);
    }
}
