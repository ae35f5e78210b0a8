/*
 * Fades the attached Image from black to white over about one second, then holds it white and
 * quits the application on the first key press.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;


public class EndDemoLerper : MonoBehaviour {
    private Image img;
    IEnumerator Start() {
        img = GetComponent<Image>();
        img.color = Color.black;
        for (float t = 0; t < 1; t += Time.deltaTime) {
            img.color = Color.Lerp(Color.black, Color.white, t);
            yield return null;
        }
        img.color = Color.white;
        while (true) {
            if (Input.anyKeyDown) {
                Application.Quit();
            }
            yield return null;
        }
    }
}
