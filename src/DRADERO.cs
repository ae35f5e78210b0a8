/*
 * Keeps one instance of this component alive across scene loads and publishes the manager
 * components on its GameObject through static properties. The first Awake claims the instance,
 * marks the root object persistent and looks up each manager with GetComponent. Any later copy
 * destroys its own GameObject, so the statics stay bound to the first one.
 */
using System;

using UnityEngine;
using UnityEngine.SceneManagement;

public sealed class DRADERO : MonoBehaviour
{
    /// <summary>
    /// Unity's overloaded != makes this false again once the kept instance has been destroyed, not
    /// only before the first Awake.
    /// </summary>
    public static bool IsInitialized
    {
        get { return instance != null; }
    }

    private static DRADERO instance;

    /// <summary>
    /// Each of these properties holds whatever GetComponent returned in the first Awake, which is
    /// null when that component is missing from the same GameObject.
    /// </summary>
    public static KQAudioManager KQAudio { get; private set; }
    public static KQCinematicsManager KQCinematics { get; private set; }
    public static KQCombatManager KQCombat { get; private set; }
    public static KQGameManager KQGame { get; private set; }

    public static AudioManager Audio { get; private set; }
    public static EventsManager Events { get; private set; }
    public static GameStateManager GameState { get; private set; }
    public static GuiManager Gui { get; private set; }
    public static InputManager Input { get; private set; }
    public static LocalizationManager Localization { get; private set; }
    public static PhysicsManager Physics { get; private set; }
    public static ResourcesManager Resources { get; private set; }
    public static UtilityManager Utility { get; private set; }
    public static KQTestManager KQTest { get; private set; }


    private void Awake()
    {
        if (instance == null)
        {
            if (transform != transform.root)
            {
                // Only a warning; the code goes on and keeps the whole root hierarchy alive
                // instead.
                Debug.LogWarning("GartelinFramework Game Object should be placed as a root object.");
            }

            instance = this;
            // The root is passed because DontDestroyOnLoad acts on root objects, so any parents of
            // this object survive scene loads too.
            DontDestroyOnLoad(transform.root.gameObject);

            KQAudio = GetComponent<KQAudioManager>();
            KQCinematics = GetComponent<KQCinematicsManager>();
            KQCombat = GetComponent<KQCombatManager>();
            KQGame = GetComponent<KQGameManager>();

            KQTest = GetComponent<KQTestManager>();

            Audio = GetComponent<AudioManager>();
            Events = GetComponent<EventsManager>();
            GameState = GetComponent<GameStateManager>();
            Gui = GetComponent<GuiManager>();
            Input = GetComponent<InputManager>();
            Localization = GetComponent<LocalizationManager>();
            Physics = GetComponent<PhysicsManager>();
            Resources = GetComponent<ResourcesManager>();
            Utility = GetComponent<UtilityManager>();
        }
        else if (this != instance)
        {
            // Only this GameObject is removed, not its root, so parents of a nested copy stay in
            // the scene.
            DestroyImmediate(gameObject);
        }
    }
}
