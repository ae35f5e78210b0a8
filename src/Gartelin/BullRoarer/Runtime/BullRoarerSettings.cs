/*
 * Holds the plugin's project-wide settings as a ScriptableObject asset that is loaded once from
 * Resources and reached through the static Instance property. Private fields edited in the
 * inspector are exposed mostly through read-only properties, and a few have setters. The audio
 * buffer size and sample rate come from Unity's AudioSettings rather than from the asset. The
 * class also carries the version constants, an about text built from them, and fixed listener
 * probing preset tables.
 */
using UnityEngine;

namespace Gartelin.BullRoarer.Runtime
{
    public sealed class BullRoarerSettings : ScriptableObject
    {
        public const int MAJOR_VERSION = 0;
        public const int MINOR_VERSION = 1;
        public const string HELP_PAGE = "http://forum.unity3d.com";
		public static readonly string ABOUT_STRING =
			string.Concat(
				"BullRoarer Plugin for Unity\n\n",
				"Version ", MAJOR_VERSION, ".", MINOR_VERSION, "\n",
				"Copyright © 2016-", System.DateTime.Now.Year, " Gartelin s.r.l.\n",
				"All rights reserved.\n\n",
				"For technical support send an email at:\n",
				"support@vendor.example"
				);

		/// <summary>
		/// Five presets with 5, 5, 7, 9 and 11 points. In each preset the first component steps
		/// down evenly from 90 to -90, in steps of 45 in the first two and 18 in the last. The
		/// second component is mirrored around the middle entry and is 360 at both ends.
		/// </summary>
		internal static readonly Vector2[][] LISTENER_PROBING_PRESETS = {
			new[]{ new Vector2(90.0f, 360f), new Vector2(45.0f, 18.0f), new Vector2(0.0f, 12.0f), new Vector2(-45.0f, 18.0f), new Vector2(-90.0f, 360f) },
			new[]{ new Vector2(90.0f, 360f), new Vector2(45.0f, 10.0f), new Vector2(0.0f, 8.0f), new Vector2(-45.0f, 10.0f), new Vector2(-90.0f, 360f) },
			new[]{ new Vector2(90.0f, 360f), new Vector2(60.0f, 30f), new Vector2(30.0f, 8.0f), new Vector2(0.0f, 6.0f), new Vector2(-30.0f, 8.0f), new Vector2(-60.0f, 30f), new Vector2(-90.0f, 360f) },
			new[]{ new Vector2(90.0f, 360f), new Vector2(67.5f, 30f), new Vector2(45.0f, 12.0f), new Vector2(22.5f, 8.0f), new Vector2(0f, 4.0f), new Vector2(-22.5f, 8.0f), new Vector2(-45.0f, 12.0f), new Vector2(-67.5f, 30f), new Vector2(-90.0f, 360f)},
			new[]{ new Vector2(90.0f, 360f), new Vector2(72f, 30f), new Vector2(54f, 18.0f), new Vector2(36.0f, 10.0f), new Vector2(18.0f, 7.2f), new Vector2(0f, 3f), new Vector2(-18.0f, 7.2f), new Vector2(-36.0f, 10.0f), new Vector2(-54f, 18.0f), new Vector2(-72f, 30f), new Vector2(-90.0f, 360f) }
		};

	    /// <summary>
	    /// Cached asset, filled lazily by Instance and shared by all callers.
	    /// </summary>
	    private static BullRoarerSettings instance;
		public static BullRoarerSettings Instance
		{
			get
			{
				// Uses Unity's object truth test, so a destroyed asset triggers a reload just as
				// one that was never loaded does.
				if (!instance)
				{
					// Loads by this exact asset name from any Resources folder, so renaming the
					// asset breaks the lookup.
					instance = Resources.Load<BullRoarerSettings>("BullRoarer Settings");

					int dspBufferSize, dspBufferCount;
					AudioSettings.GetDSPBufferSize(out dspBufferSize, out dspBufferCount);
					// Stored as twice the DSP buffer length: a 1024-sample buffer gives 2048. It
					// is computed only when the asset is loaded, so a later DSP buffer change is
					// not seen until the next reload.
					instance.AudioBufferSize = dspBufferSize * 2;
				}
				return instance;
			}
		}

	    public int AudioBufferSize { get; private set; }
	    /// <summary>
	    /// Read live from AudioSettings on every access rather than stored in the asset.
	    /// </summary>
	    public int AudioSampleRate { get { return AudioSettings.outputSampleRate; } }

		[SerializeField]
        private RealtimeListenerProbingResolution realtimeListenerProbeResolution;
        public RealtimeListenerProbingResolution RealtimeListenerProbeResolution { get { return realtimeListenerProbeResolution; } }
        public RealtimeSourcesProbingResolution RealtimeSourcesProbeResolution { get { return realtimeSourcesProbeResolution; } }
        
        /// <summary>
        /// Range attributes bound only the inspector slider, so values assigned in any other way
        /// are not clamped.
        /// </summary>
        [Range(1, 10), SerializeField]
		private int framesToCompleteListenerRaycasts;
		
		[Range(1, 2), SerializeField]
		private int realtimeListenerMaxRaycastBounces;

		[Range(0f, 1f), SerializeField]
		private float listenerUpdateInterval;
		public float ListenerUpdateInterval { get { return listenerUpdateInterval; } }
		public float SourcesUpdateInterval { get { return sourcesUpdateInterval; } }

		[SerializeField]
		private RealtimeSourcesProbingResolution realtimeSourcesProbeResolution;
        [Range(1, 10), SerializeField]
        private int framesToCompleteSourcesRaycasts;
        [Range(0f, 1f), SerializeField]
		private float sourcesUpdateInterval;

        [SerializeField]
		private LayerMask probingMask;
		public LayerMask ProbingMask { get { return probingMask; } }

		[SerializeField]
		private bool showVerboseLogs;
        public bool ShowVerboseLogs { get { return showVerboseLogs; } }

        [SerializeField]
		private bool showRaycastsInEditor;
        public bool ShowRaycastsInEditor { get { return showRaycastsInEditor; } }

		[SerializeField]
		private bool showProbeVolumes;
		public bool ShowProbeVolumes { get { return showProbeVolumes; } }

        [Range(1, 2), SerializeField]
        private int realtimeSourcesMaxRaycastBounces;
        public int RealtimeSourcesMaxRaycastBounces { get { return realtimeSourcesMaxRaycastBounces; } }

        public int RealtimeListenerMaxRaycastBounces { get { return realtimeListenerMaxRaycastBounces; } }
        public int FramesToCompleteListenerRaycasts { get { return framesToCompleteListenerRaycasts; } }

        [SerializeField]
        private float defaultSpeedOfSound;
        /// <summary>
        /// Writable from code, unlike most settings here. The setter changes the shared loaded
        /// asset, so every caller of Instance sees the new value.
        /// </summary>
        public float DefaultSpeedOfSound
        {
            get { return defaultSpeedOfSound; }
            set { defaultSpeedOfSound = value; }
        }

        public int FramesToCompleteSourcesRaycasts { get { return framesToCompleteSourcesRaycasts; } }
        [Range(1, 2), SerializeField]
        private float occlusionTestAngle;
        public float OcclusionTestAngle { get { return occlusionTestAngle; } }
        [SerializeField]
        private AudioReverbPreset defaultReverbPreset;
        public AudioReverbPreset DefaultReverbPreset
        {
            get { return defaultReverbPreset; }
            set { defaultReverbPreset = value; }
        }
        [SerializeField]
        private LayerMask defaultProbeLayer;
        public LayerMask DefaultProbeLayer
        {
            get { return defaultProbeLayer; }
            set { defaultProbeLayer = value; }
        }
        [Range(0, 100), SerializeField]
        private float filterSmoothness;
        public float FilterSmoothness
        {
            get { return filterSmoothness; }
            set { filterSmoothness = value; }
        }
    }
}
