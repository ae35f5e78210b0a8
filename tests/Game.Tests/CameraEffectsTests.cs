/*
 * Checks how the image effects on the player's camera respond to play: the sepia amount follows
 * pause, combat and concentration, the light cone follows walking and scripted spot-size changes,
 * and a colour swing starts on a particular tile. Each test boots a level with GameHost.Level and
 * advances time with Engine.Run, Engine.Step and GameHost.Press. It then reads the effect's shader
 * properties through Value.
 */
using System.Collections;
using UnityEngine;
using UnityStandardAssets.ImageEffects;
using Xunit;

public class CameraEffectsTests
{
    /// <summary>
    /// Reads a float property from the material held in the effect's m_Material field, fetched with
    /// the Get helper. T picks which ImageEffectBase component on the player's camera to read.
    /// </summary>
    private static float Value<T>(PlayerEntity player, string property) where T : ImageEffectBase
    {
        return ((Material)player.Camera.GetComponent<T>().Get("m_Material")).GetFloat(property);
    }

    [Fact]
    public void PauseFadesTheSepiaInAndOutAndCombatDropsIt()
    {
        PlayerEntity player = GameHost.Level();
        // A freshly loaded level rests at a sepia amount of 0.3.
        Assert.Equal(0.3f, Value<SepiaTone>(player, "_EffectAmount"));

        GameHost.Press(0.5f, KeyCode.Escape);
        // Half a second after Escape the amount is only part way up: above 0.4 and below 0.9.
        // After 0.6 s more, 1.1 s in all, it has reached 1.
        Assert.InRange(Value<SepiaTone>(player, "_EffectAmount"), 0.4f, 0.9f);
        Engine.Run(0.6f);
        Assert.Equal(1f, Value<SepiaTone>(player, "_EffectAmount"));

        GameHost.Press(1.1f, KeyCode.Escape);
        // A second Escape and 1.1 s bring the amount back down to the 0.3 rest value.
        Assert.Equal(0.3f, Value<SepiaTone>(player, "_EffectAmount"));

        DRADERO.Events.Fire("Logic.CombatStarted");
        Engine.Step();
        // Combat zeroes the sepia within a single frame, and its end restores 0.3 within a single
        // frame, so neither change fades.
        Assert.Equal(0f, Value<SepiaTone>(player, "_EffectAmount"));
        DRADERO.Events.Fire("Logic.CombatEnded");
        Engine.Step();
        Assert.Equal(0.3f, Value<SepiaTone>(player, "_EffectAmount"));
    }

    [Fact]
    public void InCombatUnpausingRestsAtZeroButEndingConcentrationRestoresTheSepia()
    {
        PlayerEntity player = GameHost.Level();
        DRADERO.Events.Fire("Logic.CombatStarted");
        DRADERO.Events.Fire("Logic.GamePause", true);
        Engine.Run(1.1f);
        DRADERO.Events.Fire("Logic.GamePause", false);
        Engine.Run(1.1f);
        // Resuming while combat is still on settles at 0, not at the 0.3 rest value.
        Assert.Equal(0f, Value<SepiaTone>(player, "_EffectAmount"));

        DRADERO.Events.Fire("Logic.Concentrate", true);
        Engine.Run(1.1f);
        Assert.Equal(1f, Value<SepiaTone>(player, "_EffectAmount"));
        DRADERO.Events.Fire("Logic.Concentrate", false);
        Engine.Run(1.1f);
        // Ending concentration returns the amount to 0.3 even though no Logic.CombatEnded has
        // fired.
        Assert.Equal(0.3f, Value<SepiaTone>(player, "_EffectAmount"));
    }

    [Fact]
    public void TheLightConeGrowsWhileWalkingAndShrinksWhenStill()
    {
        PlayerEntity player = GameHost.Level();
        Engine.Run(0.7f);
        Assert.Equal(0.3f, Value<LightCone>(player, "_ConeSize"));

        GameHost.Press(0.2f, KeyCode.W);
        Assert.True(player.IsMoving);
        // After 0.2 s of W the player is moving and the cone has grown from 0.3 but is still below
        // 0.49. Half a second later the player has stopped and the cone is back at 0.3.
        Assert.InRange(Value<LightCone>(player, "_ConeSize"), 0.4f, 0.49f);
        Engine.Run(0.5f);
        Assert.False(player.IsMoving);
        Assert.Equal(0.3f, Value<LightCone>(player, "_ConeSize"));
    }

    [Fact]
    public void ASpotSizeChangeWaitsItsDelayAndAnInstantOneHolds()
    {
        PlayerEntity player = GameHost.Level();
        Engine.Run(0.4f);
        bool done = false;
        IEnumerator Change()
        {
            yield return player.LightOnMove.WaitForChangeSpotSize(0.5f, 0.2f, 0.8f);
            done = true;
        }
        player.StartCoroutine(Change());
        Engine.Run(0.15f);
        // The arguments read as delay 0.5, duration 0.2 and target 0.8. At 0.15 s the delay has
        // not run out, so the size is unchanged. At 0.75 s, past 0.5 + 0.2, the target is reached
        // and the coroutine has finished.
        Assert.Equal(0.3f, Value<LightCone>(player, "_ConeSize"));
        Engine.Run(0.6f);
        Assert.Equal(0.8f, Value<LightCone>(player, "_ConeSize"));
        Assert.True(done);

        player.StartCoroutine(player.LightOnMove.WaitForChangeSpotSize(0f, 0f, 0.1f));
        Engine.Run(0.2f);
        // A zero delay and zero duration reach the target 0.1 within 0.2 s.
        Assert.Equal(0.1f, Value<LightCone>(player, "_ConeSize"));

        // An instant change during a wait ends the wait too.
        done = false;
        player.StartCoroutine(Change());
        Engine.Run(0.3f);
        player.LightOnMove.ChangeSpotSize(0f, 0f, 0f);
        Engine.Run(0.2f);
        Assert.Equal(0f, Value<LightCone>(player, "_ConeSize"));
        Assert.True(done);
    }

    [Fact]
    public void WalkingLeavesACoroutineChangeAlone()
    {
        PlayerEntity player = GameHost.Level();
        Engine.Run(0.7f);
        player.StartCoroutine(player.LightOnMove.WaitForChangeSpotSize(0.6f, 0f, 0.1f));
        GameHost.Press(0.6f, KeyCode.W);
        Assert.False(player.IsMoving);
        // The 0.6 s walk starts at the same moment as a 0.6 s delayed change. The coroutine's 0.1
        // is still in place afterwards, to four decimals, so the walking growth does not overwrite
        // it.
        Assert.Equal(0.1f, Value<LightCone>(player, "_ConeSize"), 4);
    }

    [Fact]
    public void EnteringThePsychedelicTileSwingsTheCameraColours()
    {
        PlayerEntity player = GameHost.Level();
        Assert.False(player.Camera.GetComponent<SwingingColor>().enabled);
        Engine.Run(0.7f);

        GameHost.Press(0.5f, KeyCode.E);
        Assert.Same(DRADERO.KQGame.GetTile(2, 1), player.TileBelow);
        Assert.True(player.Camera.GetComponent<SwingingColor>().enabled);
        // Half a second after E the player stands on tile (2, 1). The swing effect is switched on,
        // with hueSwing still ramping between 0.05 and 0.45.
        Assert.InRange(Value<SwingingColor>(player, "hueSwing"), 0.05f, 0.45f);

        Engine.Run(2f);
        // Two seconds later hueSwing has settled at 0.5, hue at 0.2 and saturation at 2, to two
        // decimals. The time property matches Time.time exactly.
        Assert.Equal(0.5f, Value<SwingingColor>(player, "hueSwing"), 2);
        Assert.Equal(0.2f, Value<SwingingColor>(player, "hue"), 2);
        Assert.Equal(2f, Value<SwingingColor>(player, "saturation"), 2);
        Assert.Equal(Time.time, Value<SwingingColor>(player, "time"));
    }
}
