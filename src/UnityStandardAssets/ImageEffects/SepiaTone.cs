/*
 * Sepia camera effect whose strength reacts to game events registered in Awake and removed in
 * OnDestroy. Concentration or pause fades the amount to 1 over about one second of unscaled time.
 * Leaving both fades back to the serialized starting amount, or to 0 after an unpause during
 * combat. Combat start sets the amount to 0 at once, and combat end restores the starting amount
 * at once.
 */
using System.Collections;
using UnityEngine;

namespace UnityStandardAssets.ImageEffects {

    [AddComponentMenu("Image Effects/Color Adjustments/Sepia Tone")]
    public class SepiaTone : ImageEffectBase {

        public float EffectAmount {
            get {
                return effectAmount;
            }
            set {
                effectAmount = value;
            }
        }

        [SerializeField]
        private float effectAmount;

        private int effectAmountId;
        private float originalAmount;

        private bool isConcentrating;
        private bool isPause;
        private bool isInCombat;
        private Coroutine sepiaCoroutine;

        private void Awake() {
            effectAmountId = Shader.PropertyToID("_EffectAmount");
            // The starting amount is captured only here; later changes through EffectAmount do not
            // alter the value that fades return to.
            originalAmount = effectAmount;
            DRADERO.Events.Register("Logic.Concentrate", OnConcentrate);
            DRADERO.Events.Register("Logic.GamePause", OnPause);
            DRADERO.Events.Register("Logic.CombatStarted", OnCombatStarted);
            DRADERO.Events.Register("Logic.CombatEnded", OnCombatEnded);
        }

        private void OnDestroy() {
            DRADERO.Events.UnRegister("Logic.Concentrate", OnConcentrate);
            DRADERO.Events.UnRegister("Logic.GamePause", OnPause);
            DRADERO.Events.UnRegister("Logic.CombatStarted", OnCombatStarted);
            DRADERO.Events.UnRegister("Logic.CombatEnded", OnCombatEnded);
        }

        private void OnRenderImage(RenderTexture source, RenderTexture destination) {
            material.SetFloat(effectAmountId, effectAmount);
            Graphics.Blit(source, destination, material);
        }

        private void OnConcentrate(object[] parameters) {
            // The first event parameter must be a bool. Unlike OnPause, ending concentration fades
            // back to the starting amount even during combat.
            isConcentrating = (bool)parameters[0];
            float start = effectAmount, end;
            if (isPause || isConcentrating) {
                end = 1.0f;
            } else if (!isPause && !isConcentrating) {
                end = originalAmount;
            } else {
                return;
            }
            // Stops any running fade so two coroutines never write effectAmount together. The new
            // fade starts from the current value, which may be partway through an earlier fade.
            if (sepiaCoroutine != null) {
                StopCoroutine(sepiaCoroutine);
            }
            sepiaCoroutine = StartCoroutine(AmountChanger(start, end));
        }

        private void OnPause(object[] parameters) {
            isPause = (bool)parameters[0];
            float start = effectAmount, end;
            if (isPause || isConcentrating) {
                end = 1.0f;
            } else if (!isPause && !isConcentrating) {
                end = isInCombat ? 0f : originalAmount;
            } else {
                return;
            }
            if (sepiaCoroutine != null) {
                StopCoroutine(sepiaCoroutine);
            }
            // Unity cannot start a coroutine on an inactive object, so an inactive effect skips
            // the fade and keeps its current amount.
            if (gameObject.activeInHierarchy) {
                sepiaCoroutine = StartCoroutine(AmountChanger(start, end));
            }
        }

        private void OnCombatStarted(object[] parameters) {
            isInCombat = true;
            effectAmount = 0.0f;
        }

        private void OnCombatEnded(object[] parameters) {
            isInCombat = false;
            effectAmount = originalAmount;
        }

        private IEnumerator AmountChanger(float start, float end) {
            // elapsed advances by unscaled frame time, so the fade lasts about one second whatever
            // the time scale. The assignment after the loop sets the exact end value, because the
            // loop exits as soon as elapsed reaches 1, before assigning the final step.
            for (float elapsed = 0.0f; elapsed < 1.0f; elapsed += Time.unscaledDeltaTime) {
                effectAmount = Mathf.Lerp(start, end, elapsed);
                yield return null;
            }
            effectAmount = end;
        }

    }

}
