/*
 * Drives a sprite's outer glow colour through timed colour fades for combat events, one effect at
 * a time. Every public method except a charge call for a player entity first calls ResetGlow,
 * which stops the coroutine held in lerper and snaps the colour to defaultColor. It then starts a
 * new coroutine and stores it in lerper so the next call can cancel it. Each coroutine steps a
 * 0-to-1 fraction by frame time, so a rate factor of 2 gives a fade of about half a second. Awake
 * must run before any call, because it finds the parent Entity and the SpriteRenderer used
 * throughout.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class CombatEntityGlowBehaviour : MonoBehaviour {
    [SerializeField]
    private Color32 defaultColor;
    [SerializeField]
    private Color32 chargeColor;
    [SerializeField]
    private Color32 damagedColor;
    [SerializeField]
    private Color32 unbalancedColor;
    [SerializeField]
    private Color32 parryColor;
    [SerializeField]
    private Color32 enhancedParryColor;
    [SerializeField]
    private Color32 counterMoveColor;
    [SerializeField]
    private Color32 deathColor;

    private Entity entity;
    private SpriteRenderer outerGlow;
    /// <summary>
    /// Holds the last started glow coroutine so that ResetGlow can stop it before another one
    /// begins.
    /// </summary>
    private Coroutine lerper;

    void Awake() {
        entity = GetComponentInParent<Entity>();
        outerGlow = GetComponent<SpriteRenderer>();
    }

    public void StartChargeGlow() {
        // For a player entity ResetGlow is skipped as well, so any effect already running carries
        // on untouched.
        if (!entity.IsPlayer) {
            ResetGlow();
            lerper = StartCoroutine(Charger());
        }
    }

    public void StartDamageGlow() {
        ResetGlow();
        lerper = StartCoroutine(Damager());
    }

    public void StartUnbalancerGlow() {
        ResetGlow();
        lerper = StartCoroutine(Unbalancer());
    }

    public void StartParryGlow() {
        ResetGlow();
        lerper = StartCoroutine(Parryer());
    }

    public void StopParryGlow() {
        ResetGlow();
        lerper = StartCoroutine(UnParryer());
    }

    public void EnhanceParryGlow(bool isPlayer) {
        ResetGlow();
        lerper = StartCoroutine(ParryEnhancer(isPlayer));
    }

    public void StartCountermoveGlow() {
        ResetGlow();
        lerper = StartCoroutine(CounterMover());
    }

    public void StartDeath() {
        ResetGlow();
        lerper = StartCoroutine(Killer());
    }

    IEnumerator Charger() {
        float runTime = entity.AttackTime;

        // The rise lasts entity.AttackTime seconds: with AttackTime 0.5, t grows by deltaTime/0.5
        // each frame, giving about half a second, and the fade back takes about a third of a
        // second.
        for (float t = 0f; t < 1f; t += Time.deltaTime / runTime) {
            outerGlow.color = Color32.Lerp(defaultColor, chargeColor, t);
            yield return null;
        }

        for (float t = 0; t < 1f; t += Time.deltaTime * 3) {
            outerGlow.color = Color32.Lerp(chargeColor, defaultColor, t);
            yield return null;
        }
    }

    IEnumerator Damager() {
        for (float t = 0f; t < 1f; t += Time.deltaTime * 2) {
            outerGlow.color = Color32.Lerp(defaultColor, damagedColor, t);
            yield return null;
        }

        for (float t = 0f; t < 1f; t += Time.deltaTime) {
            outerGlow.color = Color32.Lerp(damagedColor, defaultColor, t);
            yield return null;
        }
    }

    IEnumerator Unbalancer() {
        // Integer division halves the alpha, so an alpha of 255 gives 127.
        Color32 pulsingColor = new Color32(unbalancedColor.r, unbalancedColor.g, unbalancedColor.b, (byte)(unbalancedColor.a / 2));
        Color32 currentColor = defaultColor;
        float runTime = entity.UnbalancedTime;
        // Pulsing stops 0.333 s before UnbalancedTime ends, which leaves about that long for the
        // final fade at rate 3. Each pulse rises for up to one second and dims for up to one
        // second, with pulseRunStun counting down across both halves.
        float pulseRunStun = runTime - 0.333f;

        while (pulseRunStun > 0) {
            for (float t = 0f; t < 1f; t += Time.deltaTime) {
                outerGlow.color = Color32.Lerp(currentColor, unbalancedColor, t);
                pulseRunStun -= Time.deltaTime;
                if (pulseRunStun <= 0) {
                    // Keeping the colour reached lets the final fade start from it without a jump.
                    currentColor = outerGlow.color;
                    break;
                }
                yield return null;
            }

            // A pulse cut off while rising goes straight to the final fade.
            if (pulseRunStun <= 0) {
                break;
            }

            for (float t = 0; t < 1f; t += Time.deltaTime) {
                outerGlow.color = Color32.Lerp(unbalancedColor, pulsingColor, t);
                pulseRunStun -= Time.deltaTime;
                if (pulseRunStun <= 0) {
                    currentColor = outerGlow.color;
                    break;
                }
                yield return null;
            }

            // The next rise starts from the dimmed colour rather than from defaultColor.
            currentColor = outerGlow.color;
        }

        // If UnbalancedTime is 0.333 or less, the while loop never runs and this fade goes from
        // defaultColor to defaultColor.
        for (float t = 0; t < 1f; t += Time.deltaTime * 3) {
            outerGlow.color = Color32.Lerp(currentColor, defaultColor, t);
            yield return null;
        }
    }

    /// <summary>
    /// The parry colour is left in place afterwards until StopParryGlow fades it back over one
    /// second.
    /// </summary>
    IEnumerator Parryer() {
        for (float t = 0f; t < 1f; t += Time.deltaTime * 2) {
            outerGlow.color = Color32.Lerp(defaultColor, parryColor, t);
            yield return null;
        }
    }

    IEnumerator UnParryer() {
        for (float t = 0f; t < 1f; t += Time.deltaTime) {
            outerGlow.color = Color32.Lerp(parryColor, defaultColor, t);
            yield return null;
        }
    }

    IEnumerator ParryEnhancer(bool isPlayer) {
        // A player flashes from and back to defaultColor, while others return to parryColor.
        Color32 fromColor = isPlayer ? defaultColor : parryColor;
        Color32 enhanceColor = enhancedParryColor;

        for (float t = 0f; t < 1f; t += Time.deltaTime * 4) {
            outerGlow.color = Color32.Lerp(fromColor, enhanceColor, t);
            yield return null;
        }

        for (float t = 0f; t < 1f; t += Time.deltaTime * 2) {
            outerGlow.color = Color32.Lerp(enhanceColor, fromColor, t);
            yield return null;
        }
    }

    IEnumerator CounterMover() {
        for (float t = 0f; t < 1f; t += Time.deltaTime * 4) {
            outerGlow.color = Color32.Lerp(defaultColor, counterMoveColor, t);
            yield return null;
        }

        // The counter colour arrives in a quarter second and fades over two seconds.
        for (float t = 0f; t < 1f; t += Time.deltaTime / 2) {
            outerGlow.color = Color32.Lerp(counterMoveColor, defaultColor, t);
            yield return null;
        }
    }

    IEnumerator Killer() {
        // The death colour is reached in an eighth of a second and is never faded back.
        for (float t = 0f; t < 1f; t += Time.deltaTime * 8) {
            outerGlow.color = Color32.Lerp(defaultColor, deathColor, t);
            yield return null;
        }
    }

    /// <summary>
    /// Stopping the previous coroutine first keeps two coroutines from writing the colour in the
    /// same frame.
    /// </summary>
    void ResetGlow() {
        if (lerper != null) {
            StopCoroutine(lerper);
        }
        outerGlow.color = defaultColor;
    }
}
