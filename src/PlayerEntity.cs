/*
 * The player's entity adds concentration and compass actions with cooldowns, a timed parry run by
 * coroutines through the defense states, a counter-move window against NPC attacks, health-based
 * breathing on damage, and hand scratch sounds when stepping beside walls or large objects. Awake
 * finds the camera and hand audio sources by child name, so anything using them needs Awake to
 * have run. Saving appends the camera glow's enabled flag to the base state array, and loading
 * reads it back from the last slot. Death waits about two seconds, then fires game over.
 */
using UnityEngine;
using System.Collections;
using static DRADERO;

/// <summary>
/// Classe che specifica un giocatore. 
/// </summary>
public sealed class PlayerEntity : Entity {
	#region SERIALIZED FIELDS

	[Tooltip ("Time needed to be in parry position.")]
	[SerializeField]
	private float parryTime;

	[Tooltip ("Time needed to exit from parry position.")]
	[SerializeField]
	private float parryExitTime;

	[Tooltip ("Clip played when the player enters in parry mode.")]
	[SerializeField]
	private AudioClip parryStartSound;

	[Tooltip ("Clip played when the player exits from parry mode.")]
	[SerializeField]
	private AudioClip parryExitSound;

	[Tooltip ("Clip played when the counter move succedes.")]
	[SerializeField]
	private AudioClip counterMoveSound;

	[Tooltip ("Inspiration sound.")]
	[SerializeField]
	private AudioClip inspirationSound;

	[Tooltip ("Expiration sound.")]
	[SerializeField]
	private AudioClip expirationSound;

	[Tooltip ("Concentration cooldown")]
	[SerializeField]
	private float concentrationCoolDown;

	[Tooltip ("Compass cooldown")]
	[SerializeField]
	private float compassCoolDown;
	#endregion

	#region VARIABLES

	/// <summary>
	/// Time of the last compass use; from its start value of zero, the first use only needs
	/// Time.time to exceed the cooldown.
	/// </summary>
	private float lastCompass;
	/// <summary>
	/// Time concentration last ended; zero or less is taken as never, which lets Concentrate skip
	/// the cooldown.
	/// </summary>
	private float lastConcentration;
	#endregion

	#region PROPERTIES

	/// <summary>
	/// These gates are set true in Awake; each action checks its own flag before it runs.
	/// </summary>
	public bool CanParry {
		get;
		set;
	}

	public bool CanCounterAttack {
		get;
		set;
	}

	public bool CanConcentrate {
		get;
		set;
	}

	public bool CanUseCompass {
		get;
		set;
	}

	public LightOnMove LightOnMove {
		get;
		private set;
	}

	public Camera Camera {
		get;
		private set;
	}

	public AudioSource RightHandAudioSrc {
		get;
		private set;
	}

	public AudioSource LeftHandAudioSrc {
		get;
		private set;
	}
	
	public bool IsConcentrating {
		get {
			return this.CurrentState == EntityState.Concentrating;
		}
	}

	public bool IsUsingCompass {
		get {
			return this.CurrentState == EntityState.UsingCompass;
		}
	}

	public float ParryTime {
		get{
			return parryTime;
		}
	}

	public float ParryExitTime {
		get{
			return parryExitTime;
		}
	}

	public override bool IsPlayer {
		get {
			return true;
		}
	}
	#endregion

	/// <summary>
	/// Children named Camera, LeftHand and RightHand must exist, since GetComponent called on a
	/// null Find result throws; LightOnMove is looked up on the camera found here.
	/// </summary>
	protected override void Awake(){
		base.Awake ();
		Transform trs = transform;
		Camera = trs.Find("Camera").GetComponent<Camera>();
		LeftHandAudioSrc = trs.Find("LeftHand").GetComponent<AudioSource>();
		RightHandAudioSrc = trs.Find("RightHand").GetComponent<AudioSource>();
		LightOnMove = Camera.GetComponent<LightOnMove>();
		CanConcentrate = true;
		CanUseCompass = true;
		CanParry = true;
		CanCounterAttack = true;
	}
	/// <summary>
	/// Expects the array built by OnSaveState, with the glow flag in the last slot; that slot is
	/// cast to bool only when the camera has a SwingingColor.
	/// </summary>
	public override void OnLoadState(object oldState){
		base.OnLoadState (oldState);
		object[] state = (object[]) oldState;
		SwingingColor outerGlow = Camera.GetComponent<SwingingColor>();
		if (outerGlow) {
			outerGlow.enabled = (bool)state [state.Length - 1];
		}
	}

	/// <summary>
	/// Grows the base array by one slot: a base of 5 entries becomes 6, with the glow flag at index
	/// 5, or false when no SwingingColor exists.
	/// </summary>
	public override object OnSaveState ()
	{
		object[] baseState = (object[])base.OnSaveState ();
		SwingingColor outerGlow = Camera.GetComponent<SwingingColor>();
		System.Array.Resize (ref baseState, baseState.Length + 1);
		baseState [baseState.Length - 1] = outerGlow ? outerGlow.enabled : false;
		return baseState;
	}
	
	#region METHODS
	
	/// <summary>
	/// Starting needs an idle entity and the cooldown elapsed since the last end, or no end yet;
	/// stopping needs the concentrating state and records the stop time. With cooldown 3 and the
	/// last end at 10, starting works only after Time.time passes 13. CanConcentrate gates both
	/// directions.
	/// </summary>
	public void Concentrate(bool doConcentrate) {
		bool concentrateCond = (Time.time > lastConcentration + concentrationCoolDown || lastConcentration <= Mathf.Epsilon) && IsIdle;
		
		if (CanConcentrate) {
			if (doConcentrate && concentrateCond) {
				this.CurrentState = EntityState.Concentrating;
				CanWalk = false;
				VoiceAudioSrc.clip = inspirationSound;
				VoiceAudioSrc.Play ();
				Events.Fire ("Logic.Concentrate", this.IsConcentrating);
			} else if (!doConcentrate && this.IsConcentrating) {
				this.CurrentState = EntityState.Idle;
				CanWalk = true;
				VoiceAudioSrc.clip = expirationSound;
				lastConcentration = Time.time;
				VoiceAudioSrc.Play ();
				Events.Fire ("Logic.Concentrate", this.IsConcentrating);
			}
		}
	}
	
	/// <summary>
	/// North is world forward, +Z, and the facing's yaw is measured against it: facing +X gives
	/// atan2(1, 0) = 90 degrees, announced as East. Headings outside the three two-degree windows
	/// play the South clip.
	/// </summary>
	public void UseCompass() {
		if (IsIdle && CanUseCompass && lastCompass + compassCoolDown < Time.time) {
			Vector3 north = Quaternion.identity * Vector3.forward;
			Vector3 facing = this.transform.rotation * Vector3.forward;
			
			float northAngle = Mathf.Atan2(north.x, north.z) * Mathf.Rad2Deg;
			float facingAngle = Mathf.Atan2(facing.x, facing.z) * Mathf.Rad2Deg;
			
			float angle = Mathf.DeltaAngle(northAngle, facingAngle);
			
			// Stops the previous announcement so the new clip does not overlap it.
			Audio.StopLocalized("CompassSource");
			
			if (angle > -1.0f && angle < 1.0f) {
				Audio.PlayLocalized2D("Compass_North", false, 0, "CompassSource", Audio.SpeechGroup2D);
			} else if (angle > 89.0f && angle < 91.0f) {
				Audio.PlayLocalized2D("Compass_East", false, 0, "CompassSource", Audio.SpeechGroup2D);
			} else if (angle > -91.0f && angle < -89.0f) {
				Audio.PlayLocalized2D("Compass_West", false, 0, "CompassSource", Audio.SpeechGroup2D);
			} else {
				Audio.PlayLocalized2D("Compass_South", false, 0, "CompassSource", Audio.SpeechGroup2D);
			}
			
			lastCompass = Time.time;
		}
	}
	
	/// <summary>
	/// Base death runs first; Dier then delays the game-over event.
	/// </summary>
	public override void Die (bool dieSilently)
	{
		base.Die (dieSilently);
		StartCoroutine (Dier ());
	}

	/// <summary>
	/// The coroutine is stored so StopParry can cancel the preparation phase.
	/// </summary>
	public void StartParry() {
		if (IsReadyForCombatAction && CanParry) {
			currentLongAction = StartCoroutine (Defender());
		}
	}
	
	/// <summary>
	/// While preparing, Defender is stopped before it can set CombatDefense; once defending, it has
	/// already ended, so only the exit runs. In any other state nothing happens.
	/// </summary>
	public void StopParry() {
		if (this.CurrentState == EntityState.CombatPreparingDefense) {
			StopCoroutine (currentLongAction);
			currentLongAction = StartCoroutine (UnDefender());
		} else if (this.CurrentState == EntityState.CombatDefense) {
			currentLongAction = StartCoroutine (UnDefender());
		}
	}

	/// <summary>
	/// Only full CombatDefense parries; the preparing phase counts as a failure.
	/// </summary>
	protected override ParryResult TryParry (Entity target)
	{
		Debug.Log(Time.time + ": " + name + " tries to parry: " + (CurrentState == EntityState.CombatDefense) +"\n");
		return CurrentState == EntityState.CombatDefense ? ParryResult.Parried : ParryResult.Failed;
	}

	/// <summary>
	/// The window is the last CountermoveTime seconds of the NPC's charge. With AttackStartTime 10,
	/// LastAttackDelay 1, AttackTime 2 and CountermoveTime 0.5, the charge starts at 11 and the
	/// window runs from 12.5 to 13, both ends excluded. On success the NPC's effective parry and
	/// unbalance chances are set from its ParryChance and TargetUnbalanceChance.
	/// </summary>
	protected override bool TryUnbalance (Entity target)
	{
		NPCEntity npc = target as NPCEntity;
		if (CanCounterAttack && npc) {
			float time = Time.time;
			float chargeStartTime = target.AttackStartTime + target.LastAttackDelay;
			float countermoveStart = chargeStartTime + target.AttackTime - npc.CountermoveTime;
			bool unbalanceCondition = target.CurrentState == EntityState.CombatPreparingAttack && 
				(time > countermoveStart && time < chargeStartTime + target.AttackTime);
			if (unbalanceCondition) {
				FrontHandsAudioSrc.clip = counterMoveSound;
				// Pitch goes back to 1 because Defender and UnDefender leave the source rescaled.
				FrontHandsAudioSrc.pitch = 1;
				FrontHandsAudioSrc.Play ();
				npc.EffectiveParryChance = npc.ParryChance;
				npc.EffectiveUnbalanceChance = npc.TargetUnbalanceChance;
			}
			return unbalanceCondition;
		} else {
			return false;
		}
	}

	public override void TakeDamage(int damage) {
		Debug.Log(Time.time + ": " + name + " took damage: "+damage+"\n");
		this.HealthPoints -= damage;
		if (HealthPoints > 0) {
			Say (damagedSound, true);
			// The float cast keeps the ratio fractional; integer division would give 0 for any
			// partial health.
			float healthRatio = (float)HealthPoints / MaxHealthPoints;
			// Arrays of one to three breath clips are handled. With three, a ratio of 0.8 or more
			// uses the first, 0.3 up to 0.8 the second, and lower the third: 45 of 100 HP gives
			// 0.45, the second clip. Other array lengths give a null clip.
			AudioClip clip = combatBreathSounds.Length == 1 ? healthRatio > 0 ? combatBreathSounds[0] : null :
				combatBreathSounds.Length == 2 ? healthRatio >= 0.3f ? combatBreathSounds [0] : healthRatio > 0f ? combatBreathSounds [1] : null :
				combatBreathSounds.Length == 3 ? healthRatio >= 0.8f ? combatBreathSounds [0] : healthRatio >= 0.3f ? combatBreathSounds [1] : healthRatio > 0f ? combatBreathSounds [2] : null : null;
			Say (clip, false);
			OuterGlow.StartDamageGlow ();
		} else {
			Die (false);
		}
	}

	protected override void EntityMover(Vector3 direction, bool teleport) {
		Transform t = this.transform;
		// Neighbour indices map a unit offset of -1..1 to 0..2 in a 3x3 NearTiles grid; facing +Z,
		// right is +X, so the right neighbour is [2,1] and the left is [0,1].
		int leftNeighbourX = Mathf.RoundToInt ((-t.right).x) + 1;
		int leftNeighbourZ = Mathf.RoundToInt ((-t.right).z) + 1;
		int rightNeighbourX = Mathf.RoundToInt (t.right.x) + 1;
		int rightNeighbourZ = Mathf.RoundToInt (t.right.z) + 1;
		int x = Mathf.RoundToInt (direction.x);
		int z = Mathf.RoundToInt (direction.z);
		// A teleport uses direction as absolute grid coordinates; a step uses it as an offset into
		// this tile's neighbours.
		Tile targetGridItem = teleport ? DRADERO.KQGame.GetTile (x, z) : NearTiles [1 + x, 1 + z];
		// Only steps onto walkable tiles scrape; on each side an enabled, non-walkable large
		// object with scratch sounds takes priority over an enabled wall.
		if (!teleport && targetGridItem.IsWalkable) {
			Tile neighbour = targetGridItem.NearTiles[leftNeighbourX, leftNeighbourZ];
			if (neighbour.LargeObject && neighbour.LargeObject.enabled && !neighbour.LargeObject.IsWalkable && neighbour.LargeObject.ScratchSounds.Length > 0) {
					neighbour.LargeObject.PlayPlayerScratchSound (LeftHandAudioSrc, this);
			} else if (neighbour.Wall && neighbour.Wall.enabled) {
				neighbour.Wall.PlayPlayerScratchSound (LeftHandAudioSrc, this);
			}
			neighbour = targetGridItem.NearTiles [rightNeighbourX, rightNeighbourZ];
			if (neighbour.LargeObject && neighbour.LargeObject.enabled && !neighbour.LargeObject.IsWalkable && neighbour.LargeObject.ScratchSounds.Length > 0) {
				neighbour.LargeObject.PlayPlayerScratchSound (RightHandAudioSrc, this);
			} else if (neighbour.Wall && neighbour.Wall.enabled) {
				neighbour.Wall.PlayPlayerScratchSound (RightHandAudioSrc, this);
			}
		}
		base.EntityMover (direction, teleport);
	}

	/// <summary>
	/// Pitch stretches the start clip to last parryTime: a 0.5 s clip with parryTime 0.25 plays at
	/// pitch 2. CombatDefense is set only after the wait loop ends.
	/// </summary>
	private IEnumerator Defender() {
		float t = 0;
		Debug.Log(Time.time + ": " + name + " prepares to defend\n");
		this.CurrentState = EntityState.CombatPreparingDefense;
		FrontHandsAudioSrc.clip = parryStartSound;
		FrontHandsAudioSrc.pitch = parryStartSound.length / parryTime;
		FrontHandsAudioSrc.Play ();
		OuterGlow.StartParryGlow ();
		while (t < ParryTime) {
			t += Time.deltaTime;
			yield return null;
		}
		this.CurrentState = EntityState.CombatDefense;
		Debug.Log(Time.time + ": " + name + " is defending\n");
	}

	/// <summary>
	/// Both states are set in the same frame, so CombatPreparingUndefense never outlasts this call;
	/// parryExitTime only sets the exit clip's pitch.
	/// </summary>
	private IEnumerator UnDefender() {
		Debug.Log(Time.time + ": " + name + " started to undefend\n");
		this.CurrentState = EntityState.CombatPreparingUndefense;
		FrontHandsAudioSrc.clip = parryExitSound;
		FrontHandsAudioSrc.pitch = parryExitSound.length / parryExitTime;
		FrontHandsAudioSrc.Play ();
		OuterGlow.StopParryGlow ();
		this.CurrentState = EntityState.CombatIdle;
		Debug.Log(Time.time + ": " + name + " is now undefended\n");
		yield return null;
	}

	/// <summary>
	/// t grows at half the frame time, so game over fires after about two seconds.
	/// </summary>
	private IEnumerator Dier() {
		float t = 0;
		while (t < 1) {
			t += Time.deltaTime * 0.5f;
			yield return null;
		}
		Events.Fire ("Logic.GameOver");
	}
	#endregion
}
