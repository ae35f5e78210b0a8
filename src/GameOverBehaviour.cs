/*
 * Shows a game-over screen that fades in a black background, then the game-over image, in unscaled
 * time so it works while the game is paused. Logic.GameOver starts the fade from fully
 * transparent, and Logic.EndGameOver stops it and hides the screen.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class GameOverBehaviour : MonoBehaviour {
    /// <summary>
    /// Kept so a repeated GameOver or an EndGameOver can stop the running fade.
    /// </summary>
    private Coroutine fadeInCoroutine;

    [SerializeField]
    private Image bgImg, gameOverImg;

    [SerializeField]
    private float fadeInTime = .5f;
    [SerializeField]
    [Tooltip("Time the image takes to fade in, after the background.")]
    private float imageFadeInTime = 1;
    
    /// <summary>
    /// Registers CBF events in gui scene.
    /// </summary>
    private void Awake() {
        DRADERO.Events.Register("Logic.GameOver", OnGameOver);
        DRADERO.Events.Register("Logic.EndGameOver", OnEndGameOver);
        // Disables the UI at the beginning.
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Fades in the "Game Over" image.
    /// </summary>
    private void OnGameOver(params object[] parameters) {
        gameObject.SetActive(true);

        // Stops any earlier fade first, so two Faders never write the colors at once.
        if (fadeInCoroutine != null)
            StopCoroutine(fadeInCoroutine);

        bgImg.color = new Color(0, 0, 0, 0);
        gameOverImg.color = new Color(1, 1, 1, 0);
        fadeInCoroutine = StartCoroutine(Fader(1, fadeInTime, imageFadeInTime));
    }

    private void OnEndGameOver(params object[] parameters) {
        if (fadeInCoroutine != null)
            StopCoroutine(fadeInCoroutine);
        gameObject.SetActive(false);
    }

    /// <summary>
    /// The alpha argument is unused.
    /// </summary>
    private IEnumerator Fader(float alpha, float bgTime, float imageTime) {
        // The image also lerps from this transparent black, so its color brightens toward white as
        // it fades in.
        Color initialColor = new Color(0, 0, 0, 0);
        // Performs background fade in.
        for (float progress = 0; progress < 1; progress += Time.unscaledDeltaTime / bgTime) {
            bgImg.color = Color.Lerp(initialColor, Color.black, progress);
            yield return null;
        }
        bgImg.color = Color.black;

        // Performs image fade in.
        for (float progress = 0; progress < 1; progress += Time.unscaledDeltaTime / imageTime) {
            gameOverImg.color = Color.Lerp(initialColor, Color.white, progress);
            yield return null;
        }
        gameOverImg.color = Color.white;
    }

}
