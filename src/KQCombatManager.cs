/*
 * Runs a fight between the player and one to three foes in a separate combat area, then hands
 * control back to exploration. Each scene load finds the combat containers, the arena sprite and
 * the spawn tile positions. StartCombat clones the exploration player and foe (plus its
 * companions) into positional slots, works out a shared attack-pause range and staggered start
 * delays, then runs either the tutorial coroutine or the normal combat loop. The loop repeatedly
 * picks a random living foe, may shift it to a free slot, and has it attack. After each wait it
 * prunes dead foes through UpdateNewAlives, which starts a shrink-and-fade removal for each one.
 * When one side is gone, the loop fades the audio and calls EndCombat, which destroys the clones
 * and spells and restores exploration.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public sealed class KQCombatManager : MonoBehaviour
{
	#region Fields

	[SerializeField]
	private string combatZoneName;
	[SerializeField]
	private string playerSpawnTileName;
	/// <summary>
	/// The number of names sets the number of slots and positions. StartCombat writes slots 0 to 2,
	/// so at least three names are needed.
	/// </summary>
	[SerializeField]
	private string[] enemySpawnTileNames;

	[SerializeField]
	private AudioClip tutorialPredonLaugh;
	[SerializeField]
	private AudioClip tutorialPredonBreath;

	/// <summary>
	/// Parallel to EnemySlots: entry i is the world position of the tile named
	/// enemySpawnTileNames[i].
	/// </summary>
	private Vector3[] enemyPositions;
	private Vector3 playerPosition;
	/// <summary>
	/// Read by EndCombat to decide whether the exploration foe stays active after the fight.
	/// </summary>
	private bool enemySurvivesAfter;

	private SpriteRenderer arenaContainer;
	/// <summary>
	/// Captured on every scene load, so a fight started without an alternative arena puts this
	/// sprite back.
	/// </summary>
	private Sprite defaultArena;

	private GameObject bullroarerRoom;
	/// <summary>
	/// Remembered so the next StartCombat can switch this room off again.
	/// </summary>
	private GameObject alternativeRoom;

	/// <summary>
	/// Both handles are kept so that OnSceneLoaded can stop a running fight or tutorial dialog.
	/// </summary>
	private Coroutine combatCoroutine;
	private Coroutine tutorialCoroutine;

	#endregion

	#region Properties

	public bool IsFighting { get; private set; }

	public PlayerEntity ExplorationPlayer { get; private set; }
	public NPCEntity ExplorationEnemy { get; private set; }

	public PlayerEntity CombatPlayer { get; private set; }
	/// <summary>
	/// Enemies lists only living foes, with no regard to position. EnemySlots is indexed by spawn
	/// tile and holds null for an empty tile.
	/// </summary>
	public List<NPCEntity> Enemies { get; private set; }
	public NPCEntity[] EnemySlots { get; private set; }

	/// <summary>
	/// A single slot. The tutorial passes this array as the target list for the foe's attacks.
	/// </summary>
	public PlayerEntity[] PlayerSlots { get; private set; }

	public Camera CombatCamera { get; private set; }
	public Light CombatLight { get; private set; }
	public SpriteRenderer Wallpaper { get; private set; }

	public Transform PlayerContainer { get; private set; }
	public Transform EnemiesContainer { get; private set; }
	public Transform SpellsContainer { get; private set; }

	/// <summary>
	/// Counts the exploration foe plus its companion prefabs, so it is only meaningful once
	/// StartCombat has set ExplorationEnemy.
	/// </summary>
	public int TotalEnemies => ExplorationEnemy.CompanionsPrefabs.Length + 1;
	/// <summary>
	/// Dead foes leave Enemies only when UpdateNewAlives runs, so between calls this may still
	/// count a foe that has just died.
	/// </summary>
	public int TotalAliveEnemies => Enemies.Count;

	#endregion

	#region Methods

	#region Initialization

	void Awake()
	{
		// Array sizes come from the serialized tile names. They are set once here and reused for
		// every fight.
		PlayerSlots = new PlayerEntity[1];
		EnemySlots = new NPCEntity[enemySpawnTileNames.Length];
		enemyPositions = new Vector3[enemySpawnTileNames.Length];
		Enemies = new List<NPCEntity>(EnemySlots.Length);

		SceneManager.sceneLoaded += OnSceneLoaded;
	}

	private void OnDestroy()
	{
		SceneManager.sceneLoaded -= OnSceneLoaded;
	}

	/// <summary>
	/// Stops any running fight or tutorial first, so those coroutines don't keep acting after the
	/// load.
	/// </summary>
	private void OnSceneLoaded(Scene scene, LoadSceneMode loadSceneMode)
	{
		if (combatCoroutine != null)
			StopCoroutine(combatCoroutine);
		if (tutorialCoroutine != null)
			StopCoroutine(tutorialCoroutine);

		// Only scenes with a combat container are set up. Other scenes keep the references from
		// the previous setup.
		if (DRADERO.KQGame.CombatContainer)
		{
			IsFighting = false;

			ExplorationPlayer = DRADERO.KQGame.Player;

			#region Setup targets

			// These lookups are relative to the combat container. A missing child under "Scene"
			// makes the .gameObject or GetComponent call throw.
			PlayerContainer = DRADERO.KQGame.CombatContainer.transform.Find("Player");
			EnemiesContainer = DRADERO.KQGame.CombatContainer.transform.Find("Enemies");
			SpellsContainer = DRADERO.KQGame.CombatContainer.transform.Find("Spells");
			bullroarerRoom = DRADERO.KQGame.CombatContainer.transform.Find("Scene/Bullroarer").gameObject;
			arenaContainer = DRADERO.KQGame.CombatContainer.transform.Find("Scene/Scenario").GetComponent<SpriteRenderer>();

			#region Save default elements

			defaultArena = arenaContainer.sprite;

			#endregion

			#endregion

			#region Tile positions

			// Tiles are found by an absolute hierarchy path, not under CombatContainer.
			playerPosition = GameObject.Find($"Combat/Scene/Tiles/{playerSpawnTileName}").transform.position;
			for (int i = 0; i < enemyPositions.Length; i++)
			{
				enemyPositions[i] = GameObject.Find($"Combat/Scene/Tiles/{enemySpawnTileNames[i]}").transform.position;
			}

			#endregion

			DRADERO.KQGame.SetExplorationActive();
		}
	}

	/// <summary>
	/// Returns the running coroutine, so a caller can yield on it and wait for the whole fight,
	/// including EndCombat.
	/// </summary>
	public Coroutine StartCombat(NPCEntity explorationEnemy, bool enemySurvivesAfter, Sprite alternativeArena, GameObject alternativeBullroarerRoom, bool isTutorialFight)
	{
		float breathDelay = 0;
		float combatDelay = 0;

		Enemies.Clear();

		this.enemySurvivesAfter = enemySurvivesAfter;

		// A null alternative sprite falls back to the sprite saved at scene load.
		arenaContainer.sprite = alternativeArena ? alternativeArena : defaultArena;

		// An earlier fight's alternative room is switched off, so only this fight's room is active.
		if (alternativeRoom)
			alternativeRoom.SetActive(false);
		alternativeRoom = alternativeBullroarerRoom;

		// Exactly one room ends up active: the alternative room if one is given, otherwise the
		// default room.
		if (alternativeBullroarerRoom)
		{
			bullroarerRoom.SetActive(false);
			alternativeBullroarerRoom.SetActive(true);
		}
		else
			bullroarerRoom.SetActive(true);

		IsFighting = true;

		NPCEntity[] companionsPrefabs = explorationEnemy.CompanionsPrefabs;

		float effectiveAttackPauseMin = 0f;
		float effectiveAttackPauseMax = 0f;

		ExplorationEnemy = explorationEnemy;

		DRADERO.KQGame.SetCombatActive();

		// The combat player is a clone of the exploration player, placed on the player tile under
		// PlayerContainer.
		CombatPlayer = Instantiate(ExplorationPlayer.gameObject, playerPosition, Quaternion.identity, PlayerContainer).GetComponent<PlayerEntity>();
		CombatPlayer.name = "Player";

		// A 90-degree turn about X points the camera straight down, and the avatar sprite gets the
		// same turn so it faces that camera.
		CombatPlayer.Camera.transform.position += Vector3.forward;
		CombatPlayer.Camera.transform.rotation = Quaternion.Euler(90, 0, 0);

		CombatPlayer.AvatarSprite.transform.rotation = Quaternion.Euler(90, 0, 0);

		// Stays not ready until the entity's own StartCombat below.
		CombatPlayer.CurrentState = EntityState.CombatNotReady;

		CombatPlayer.Camera.GetComponent<SwingingColor>().enabled = false;

		PlayerSlots[0] = CombatPlayer;

		// Slot layout: a lone foe takes the middle slot 1, two foes take the outer slots 0 and 2,
		// and three fill all slots. The exploration foe always goes first and is named "Enemy1".
		switch (TotalEnemies)
		{
			case 1:

				EnemySlots[1] = Instantiate(ExplorationEnemy.gameObject, enemyPositions[1], Quaternion.identity, EnemiesContainer).GetComponent<NPCEntity>();
				EnemySlots[1].name = "Enemy1";
				Enemies.Add(EnemySlots[1]);
				break;

			case 2:

				EnemySlots[0] = Instantiate(ExplorationEnemy.gameObject, enemyPositions[0], Quaternion.identity, EnemiesContainer).GetComponent<NPCEntity>();
				EnemySlots[2] = Instantiate(companionsPrefabs[0].gameObject, enemyPositions[2], Quaternion.identity, EnemiesContainer).GetComponent<NPCEntity>();
				EnemySlots[0].name = "Enemy1";
				EnemySlots[2].name = "Enemy2";
				Enemies.Add(EnemySlots[0]);
				Enemies.Add(EnemySlots[2]);
				break;

			case 3:

				EnemySlots[0] = Instantiate(ExplorationEnemy.gameObject, enemyPositions[0], Quaternion.identity, EnemiesContainer).GetComponent<NPCEntity>();
				EnemySlots[1] = Instantiate(companionsPrefabs[0].gameObject, enemyPositions[1], Quaternion.identity, EnemiesContainer).GetComponent<NPCEntity>();
				EnemySlots[2] = Instantiate(companionsPrefabs[1].gameObject, enemyPositions[2], Quaternion.identity, EnemiesContainer).GetComponent<NPCEntity>();
				EnemySlots[0].name = "Enemy1";
				EnemySlots[1].name = "Enemy2";
				EnemySlots[2].name = "Enemy3";
				Enemies.Add(EnemySlots[0]);
				Enemies.Add(EnemySlots[1]);
				Enemies.Add(EnemySlots[2]);
				break;
		}

		for (int i = 0; i < Enemies.Count; i++)
		{
			effectiveAttackPauseMin += Enemies[i].MinAttackPauseTime;
			effectiveAttackPauseMax += Enemies[i].MaxAttackPauseTime;
		}

		// The average pause is divided by 1 + 0.5 per extra foe. For example, three foes with min
		// pauses 2, 3 and 4 average 3, and 3 / 2 gives 1.5 s; two foes averaging 3 give 3 / 1.5 =
		// 2 s.
		effectiveAttackPauseMin = (effectiveAttackPauseMin / TotalAliveEnemies) / (1 + ((TotalAliveEnemies - 1) * 0.5f));
		effectiveAttackPauseMax = (effectiveAttackPauseMax / TotalAliveEnemies) / (1 + ((TotalAliveEnemies - 1) * 0.5f));

		for (int i = 0; i < Enemies.Count; i++)
		{
			Enemies[i].CurrentState = EntityState.CombatNotReady;
			// Foes face the player's clone, not the exploration player.
			Enemies[i].LookAt(CombatPlayer.transform);
		}

		DRADERO.Events.Fire("Logic.CombatStarted");

		CombatPlayer.LightOnMove.ChangeSpotSize(0.5f, 0f, 1f);

		for (int i = 0; i < Enemies.Count; i++)
		{
			// (i + 1) * Length is positive exactly when the foe has breath clips, so each foe adds
			// its first clip length + 0.5, or 0.5 without clips. The total combat delay is the same
			// for every foe.
			combatDelay += ((i + 1) * Enemies[i].CombatBreathSounds.Length) > 0 ? (Enemies[i].CombatBreathSounds[0].length + 0.5f) : 0.5f;
		}

		for (int i = 0; i < Enemies.Count; i++)
		{
			// i * Length is zero for the first foe, so it always adds just 0.5, and each later foe
			// breathes after a longer delay. For example, three foes with 1-second clips get breath
			// delays of 0.5, 2.0 and 3.5 against a combat delay of 4.5.
			breathDelay += (i * Enemies[i].CombatBreathSounds.Length) > 0 ? (Enemies[i].CombatBreathSounds[0].length + 0.5f) : 0.5f;

			Enemies[i].StartCombat(combatDelay, breathDelay);
		}

		// The player gets the same combat delay and no breath delay.
		CombatPlayer.StartCombat(combatDelay, 0f);

		// The tutorial runs only for a tutorial fight whose player lacks the "TutorialCompleted"
		// key, and only when the test skip flag is off. EndCombat adds that key when the player
		// survives.
		if (isTutorialFight && !ExplorationPlayer.Inventory.ContainsKey("TutorialCompleted") && !DRADERO.KQTest.ForceSkipTutorial)
		{
			combatCoroutine = StartCoroutine(TutorialCombatProcessor(effectiveAttackPauseMin, effectiveAttackPauseMax));
			return combatCoroutine;
		}
		else
		{
			combatCoroutine = StartCoroutine(CombatProcessor(effectiveAttackPauseMin, effectiveAttackPauseMax));
			return combatCoroutine;
		}
	}

	/// <summary>
	/// Called by CombatProcessor once the fight is over, including a fight that began as the
	/// tutorial.
	/// </summary>
	public void EndCombat()
	{
		if (CombatPlayer.IsAlive)
		{
			// This is set after any fight the player survives, not only the tutorial.
			ExplorationPlayer.Inventory["TutorialCompleted"] = true;
		}

		DRADERO.KQGame.SetExplorationActive();

		if (CombatPlayer)
			Destroy(CombatPlayer.gameObject);
		// Destroyed clones are not removed from EnemySlots. Once destruction completes, Unity's
		// null check treats those entries as empty.
		for (int i = EnemySlots.Length - 1; i >= 0; i--)
		{
			if (EnemySlots[i])
				Destroy(EnemySlots[i].gameObject);
		}
		// Walks backwards because destroyed children are removed from the container.
		for (int i = SpellsContainer.childCount - 1; i >= 0; i--)
		{
			Destroy(SpellsContainer.GetChild(i).gameObject);
		}

		// The exploration foe is hidden unless the fight was started with enemySurvivesAfter,
		// whichever side won.
		if (!enemySurvivesAfter)
		{
			ExplorationEnemy.gameObject.SetActive(false);
		}

		Enemies.Clear();
		ExplorationPlayer.CurrentState = EntityState.Idle;
		IsFighting = false;

		DRADERO.Events.Fire("Logic.CombatEnded");
	}
	#endregion

	#region Combat processing

	IEnumerator CombatProcessor(float effectiveAttackPauseMin, float effectiveAttackPauseMax)
	{
		// The integer Random.Range excludes its maximum, so this picks any index of a living foe.
		NPCEntity attackingEnemy = Enemies[Random.Range(0, TotalAliveEnemies)];
		List<NPCEntity> newAliveEnemies = new List<NPCEntity>(Enemies.Count);
		PlayerEntity[] targets = new PlayerEntity[1] { CombatPlayer };

		while (TotalAliveEnemies > 0 && CombatPlayer.IsAlive)
		{
			// A new delay is drawn each round from the range computed in StartCombat.
			float attackDelay = Random.Range(effectiveAttackPauseMin, effectiveAttackPauseMax);

			// Waits while the attacker talks. Pruning on every frame keeps Enemies and slots
			// current, and the truthiness test covers a foe that EnemyRemover has already
			// destroyed.
			while (attackingEnemy && (attackingEnemy.IsAlive && attackingEnemy.IsTalking))
			{
				yield return null;
				UpdateNewAlives(newAliveEnemies);
			}

			// A move happens only when the attacker is ready, its previous state wasn't a move, a
			// slot is free, its MoveChance roll succeeds and the player isn't unbalanced.
			if (attackingEnemy.IsReadyForCombatAction &&
				attackingEnemy.PrevState != EntityState.CombatMoving && TotalAliveEnemies < EnemySlots.Length
				&& attackingEnemy.MoveChance >= Random.value && CombatPlayer.CurrentState != EntityState.CombatUnbalanced)
			{
				// Random.value rounds to 0 or 1, which gives a direction of -1 or +1.
				int direction = Mathf.RoundToInt(Random.value) * 2 - 1;
				int originIndex = 0;

				// If the attacker is in no slot, the search stops at Length and the modulo turns
				// that into 0.
				while (originIndex < EnemySlots.Length && attackingEnemy != EnemySlots[originIndex])
					originIndex++;

				originIndex %= EnemySlots.Length;
				int targetIndex = originIndex + direction;

				// First tries the adjacent slot in the chosen direction, then the opposite side,
				// then scans forward from a random slot. For example, with slots [A, null, B], A
				// at 0 and direction -1: -1 is out of range, so +1 (free) is used and A moves one
				// step.
				if (targetIndex < 0 || targetIndex >= EnemySlots.Length || EnemySlots[targetIndex])
				{
					targetIndex = originIndex - direction;

					if (targetIndex < 0 || targetIndex >= EnemySlots.Length || EnemySlots[targetIndex])
					{
						targetIndex = Random.Range(0, EnemySlots.Length);

						// This ends because the move condition required fewer living foes than
						// slots, and UpdateNewAlives has already cleared the dead foes' slots.
						while (EnemySlots[targetIndex])
							targetIndex = (targetIndex + 1) % EnemySlots.Length;
					}
				}

				// Slots are updated before the move plays out, and the index distance is passed as
				// the number of steps.
				EnemySlots[originIndex] = null;
				EnemySlots[targetIndex] = attackingEnemy;

				attackingEnemy.StartMove(Mathf.Abs(targetIndex - originIndex), enemyPositions[targetIndex], CombatPlayer.transform);

				while (attackingEnemy && (attackingEnemy.IsAlive && !attackingEnemy.IsReadyForCombatAction))
				{
					yield return null;
					UpdateNewAlives(newAliveEnemies);
				}
			}

			// After the waits above, the attacker may have died, so it attacks only if still
			// alive.
			if (attackingEnemy && attackingEnemy.IsAlive)
				attackingEnemy.StartAttack(targets, 0, attackDelay);

			while (attackingEnemy && (attackingEnemy.IsAlive && !attackingEnemy.IsReadyForCombatAction))
			{
				yield return null;
				UpdateNewAlives(newAliveEnemies);
			}

			UpdateNewAlives(newAliveEnemies);

			// Only living foes can be picked, and the same foe may attack twice in a row.
			if (TotalAliveEnemies > 0)
				attackingEnemy = Enemies[Random.Range(0, TotalAliveEnemies)];
		}

		if (CombatPlayer.IsAlive)
			Debug.Log($"{Time.time} Player won");
		else
			Debug.Log($"{Time.time} Player lost");

		// The fade to silence starts only after the light change finishes.
		yield return CombatPlayer.LightOnMove.WaitForChangeSpotSize(3f, 4f);

		// Sets the three mixer levels from 0 toward -80 over about one second, whatever their
		// earlier values were.
		float timer = 0f;
		while (timer < 1f)
		{
			DRADERO.Audio.Mixer.SetFloat("3DMusicVolume", Mathf.Lerp(0f, -80f, timer));
			DRADERO.Audio.Mixer.SetFloat("2DSfxVolume", Mathf.Lerp(0f, -80f, timer));
			DRADERO.Audio.Mixer.SetFloat("2DMusicVolume", Mathf.Lerp(0f, -80f, timer));

			timer += Time.deltaTime;
			yield return null;
		}

		DRADERO.Audio.Stop("CombatMusic");

		EndCombat();
	}

	/// <summary>
	/// Rebuilds Enemies in place, so code holding this list sees the change. A dead foe is dropped
	/// in the same call that starts its removal, so each foe gets one EnemyRemover.
	/// </summary>
	private void UpdateNewAlives(List<NPCEntity> newAliveEnemies)
	{
		newAliveEnemies.Clear();
		foreach (NPCEntity enemy in Enemies)
		{
			if (enemy)
			{
				if (enemy.IsAlive)
				{
					newAliveEnemies.Add(enemy);
				}
				else
				{
					StartCoroutine(EnemyRemover(enemy));
				}
			}
		}
		// Frees the tiles of dead or destroyed foes so that moving foes can use them.
		for (int i = 0; i < EnemySlots.Length; i++)
		{
			if (!EnemySlots[i] || !EnemySlots[i].IsAlive)
				EnemySlots[i] = null;
		}
		Enemies.Clear();
		Enemies.AddRange(newAliveEnemies);
	}

	IEnumerator TutorialCombatProcessor(float effectiveAttackPauseMin, float effectiveAttackPauseMax)
	{
		PlayerEntity player = CombatPlayer;
		// The tutorial takes the first foe in Enemies as its opponent.
		NPCEntity predon = Enemies[0];

		// These values are restored at the last step, before the normal loop takes over.
		float defaultParryChance = predon.ParryChance;
		float defaultTargetUnbalanceChance = predon.TargetUnbalanceChance;
		float defaultParryIncrement = predon.ParryIncrement;
		float defaultUnbalanceIncrement = predon.UnbalanceIncrement;
		float defaultEffectiveParryChance = predon.EffectiveParryChance;
		float defaultEffectiveUnbalanceChance = predon.EffectiveUnbalanceChance;
		int defaultDamagePoints = predon.DamagePoints;
		int numberOfFeints = 0;

		// Every player action starts disabled, and each step enables only what it teaches.
		player.CanAttackLeft = false;
		player.CanAttackRight = false;
		player.CanAttackForward = false;
		player.CanParry = false;
		player.CanCounterAttack = false;

		// The foe deals no damage until the last step.
		predon.DamagePoints = 0;

		// Step 1
		Debug.Log("Starting Tutorial step 0");
		// The handle is stored so a scene load can stop the dialog, and yielding waits until the
		// dialog is dismissed.
		tutorialCoroutine = StartCoroutine(ShowTutorial("TutorialCombat_0"));
		yield return tutorialCoroutine;

		predon.Say(tutorialPredonBreath);

		float timer = 0f;

		// Waits for the clip length plus one extra second.
		while (timer < tutorialPredonBreath.length + 1f)
		{
			timer += Time.deltaTime;

			yield return null;
		}

		// Step 2
		Debug.Log("Starting Tutorial step 1");
		tutorialCoroutine = StartCoroutine(ShowTutorial("TutorialCombat_1"));
		yield return tutorialCoroutine;

		predon.Say(tutorialPredonLaugh);

		timer = 0f;

		while (timer < tutorialPredonLaugh.length + 1f)
		{
			timer += Time.deltaTime;

			yield return null;
		}

		// Step 3
		Debug.Log("Starting Tutorial step 2");
		tutorialCoroutine = StartCoroutine(ShowTutorial("TutorialCombat_2"));
		yield return tutorialCoroutine;
		player.CanParry = true;

		int counter = 0;

		// The player's state is checked only between attacks. After every four attacks without a
		// defence, the step dialog is shown again, with parrying off while it is up.
		while (player.CurrentState != EntityState.CombatDefense)
		{
			if (counter == 4)
			{
				counter = 0;

				player.CanParry = false;

				tutorialCoroutine = StartCoroutine(ShowTutorial("TutorialCombat_2"));
				yield return tutorialCoroutine;

				player.CanParry = true;
			}

			predon.StartAttack(PlayerSlots, 0, Random.Range(predon.MinAttackPauseTime, predon.MaxAttackPauseTime));

			while (!predon.IsReadyForCombatAction)
			{
				yield return null;
			}

			counter++;
		}

		player.CanParry = false;

		timer = 0f;

		while (timer < 1f)
		{
			timer += Time.deltaTime;

			yield return null;
		}

		// Step 4
		Debug.Log("Starting Tutorial step 3");
		tutorialCoroutine = StartCoroutine(ShowTutorial("TutorialCombat_3"));
		yield return tutorialCoroutine;

		player.CanAttackForward = true;
		player.CanAttackLeft = true;
		player.CanAttackRight = true;

		predon.ForceParryAndCounterMoveChances(0, 0);

		// Waits until the foe has lost any health at all.
		while (predon.HealthPoints == predon.MaxHealthPoints)
		{
			yield return null;
		}

		player.CanAttackForward = false;
		player.CanAttackLeft = false;
		player.CanAttackRight = false;

		timer = 0f;

		while (timer < 1f)
		{
			timer += Time.deltaTime;

			yield return null;
		}

		Debug.Log("Starting Tutorial step 4");
		tutorialCoroutine = StartCoroutine(ShowTutorial("TutorialCombat_4"));
		yield return tutorialCoroutine;

		// Step 5
		// One step moves the foe from slot 1 to slot 0; the slot array is only updated after the
		// move finishes.
		predon.StartMove(1, enemyPositions[0], player.transform);

		while (!predon.IsReadyForCombatAction)
		{
			yield return null;
		}

		// The move above ran from slot 1 to slot 0, so the slot table is brought in line with it.
		EnemySlots[1] = null;
		EnemySlots[0] = predon;

		Debug.Log("Starting Tutorial step 5");
		tutorialCoroutine = StartCoroutine(ShowTutorial("TutorialCombat_5"));
		yield return tutorialCoroutine;

		// Step 6
		player.CanAttackForward = true;
		player.CanAttackLeft = true;
		player.CanAttackRight = true;

		predon.ForceParryAndCounterMoveChances(1, 0);

		// Waits until the player prepares an attack on slot 0, where the foe now stands, and then
		// until that attack is finished.
		while (player.CurrentState != EntityState.CombatPreparingAttack || player.LastAttackedSlot != 0)
		{
			yield return null;
		}

		while (!player.IsReadyForCombatAction)
		{
			yield return null;
		}

		player.CanAttackForward = false;
		player.CanAttackLeft = false;
		player.CanAttackRight = false;

		timer = 0f;

		while (timer < 1f)
		{
			timer += Time.deltaTime;

			yield return null;
		}

		Debug.Log("Starting Tutorial step 6");
		tutorialCoroutine = StartCoroutine(ShowTutorial("TutorialCombat_6"));
		yield return tutorialCoroutine;

		// Step 7
		player.CanAttackForward = true;
		player.CanAttackLeft = true;
		player.CanAttackRight = true;

		predon.ForceParryAndCounterMoveChances(1, 1);

		while (player.CurrentState != EntityState.CombatPreparingAttack || player.LastAttackedSlot != 0)
		{
			yield return null;
		}

		while (!player.IsReadyForCombatAction)
		{
			yield return null;
		}

		player.CanAttackForward = false;
		player.CanAttackLeft = false;
		player.CanAttackRight = false;

		timer = 0f;

		while (timer < 1f)
		{
			timer += Time.deltaTime;

			yield return null;
		}

		Debug.Log("Starting Tutorial step 7");
		tutorialCoroutine = StartCoroutine(ShowTutorial("TutorialCombat_7"));
		yield return tutorialCoroutine;

		// Step 8
		Debug.Log("Starting Tutorial step 8");
		tutorialCoroutine = StartCoroutine(ShowTutorial("TutorialCombat_8"));
		yield return tutorialCoroutine;

		player.CanAttackForward = true;
		player.CanAttackLeft = true;
		player.CanAttackRight = true;
		player.CanCounterAttack = true;

		bool successfulAttack = false;

		// The foe attacks repeatedly. The player succeeds once the foe becomes unbalanced during
		// an attack, and every fourth failed attack shows the dialog again.
		while (!successfulAttack)
		{
			predon.ForceParryAndCounterMoveChances(1, 0);
			predon.StartAttack(PlayerSlots, 0, Random.Range(predon.MinAttackPauseTime, predon.MaxAttackPauseTime));

			while (!predon.IsReadyForCombatAction)
			{
				if (predon.CurrentState == EntityState.CombatUnbalanced)
				{
					successfulAttack = true;
					break;
				}

				yield return null;
			}

			// With successfulAttack set, continue re-tests the loop condition, and that ends the
			// loop.
			if (successfulAttack)
				continue;

			numberOfFeints++;

			if (numberOfFeints % 4 == 0)
			{
				player.CanAttackForward = false;
				player.CanAttackLeft = false;
				player.CanAttackRight = false;

				tutorialCoroutine = StartCoroutine(ShowTutorial("TutorialCombat_8"));
				yield return tutorialCoroutine;

				player.CanAttackForward = true;
				player.CanAttackLeft = true;
				player.CanAttackRight = true;
			}
		}

		player.CanAttackForward = false;
		player.CanAttackLeft = false;
		player.CanAttackRight = false;

		timer = 0f;

		while (timer < 1f)
		{
			timer += Time.deltaTime;

			yield return null;
		}

		Debug.Log("Starting Tutorial step 9");
		tutorialCoroutine = StartCoroutine(ShowTutorial("TutorialCombat_9"));
		yield return tutorialCoroutine;

		// Step 10

		player.CanAttackForward = true;
		// Counter-attacking stays enabled from step 8, and parrying is turned back on for the free
		// fight.
		player.CanAttackLeft = true;
		player.CanAttackRight = true;
		player.CanParry = true;

		predon.ParryChance = defaultParryChance;
		predon.TargetUnbalanceChance = defaultTargetUnbalanceChance;
		predon.ParryIncrement = defaultParryIncrement;
		predon.UnbalanceIncrement = defaultUnbalanceIncrement;
		predon.EffectiveParryChance = defaultEffectiveParryChance;
		predon.EffectiveUnbalanceChance = defaultEffectiveUnbalanceChance;

		predon.DamagePoints = defaultDamagePoints;

		// The normal loop is run inside this coroutine, so the handle returned by StartCombat
		// covers the whole fight, including EndCombat.
		yield return CombatProcessor(effectiveAttackPauseMin, effectiveAttackPauseMax);
	}

	/// <summary>
	/// The fade lasts as long as the foe's death sound. Scale X reaches 0 halfway through and the
	/// colour turns black after a quarter. For example, a 2 s sound flattens the sprite at 1 s,
	/// blackens it at 0.5 s and destroys it at 2 s.
	/// </summary>
	private IEnumerator EnemyRemover(Entity enemy)
	{
		Transform enemyTransform = enemy.transform;
		Vector3 oldScale = enemyTransform.localScale;
		Vector3 newScale = new Vector3(0, 1, 1);
		float deathDuration = enemy.DeathSound.length;
		SpriteRenderer spriteRenderer = enemy.AvatarSprite;
		Color currentColor = spriteRenderer.color;

		float timer = 0f;

		while (timer < 1f)
		{
			enemyTransform.localScale = Vector3.Lerp(oldScale, newScale, timer * 2f);
			spriteRenderer.color = Color.Lerp(currentColor, Color.black, timer * 4f);

			timer += Time.deltaTime / deathDuration;

			yield return null;
		}

		Destroy(enemy.gameObject);
	}

	#region Tutorial

	IEnumerator ShowTutorial(string combatTutorialId)
	{
		Vector3 lookAtPos = CombatPlayer.transform.forward;
		// The suffix selects the mobile or PC version of the dialog text.
		combatTutorialId += Application.isMobilePlatform ? "_Mobile" : "_PC";

		DRADERO.Events.Fire("Logic.DialogPoppedIn");

		float timer = 0f;

		while (timer < 1f)
		{
			timer += Time.deltaTime;
			yield return null;
		}

		// The current levels are saved so they can be lowered by 20 dB over half a second and
		// later restored.
		DRADERO.Audio.Mixer.GetFloat("3DVolume", out float volume3D);
		DRADERO.Audio.Mixer.GetFloat("2DMusicVolume", out float volume2DMusic);
		DRADERO.Audio.Mixer.GetFloat("2DSfxVolume", out float volume2DSfx);

		timer = 0f;
		while (timer < 1f)
		{
			DRADERO.Audio.Mixer.SetFloat("3DVolume", Mathf.Lerp(volume3D, volume3D - 20f, timer));
			DRADERO.Audio.Mixer.SetFloat("2DMusicVolume", Mathf.Lerp(volume2DMusic, volume2DMusic - 20f, timer));
			DRADERO.Audio.Mixer.SetFloat("2DSfxVolume", Mathf.Lerp(volume2DSfx, volume2DSfx - 20f, timer));

			timer += Time.deltaTime * 2f;

			yield return null;
		}

		// The player's forward direction is passed in both look-at arguments.
		DRADERO.Events.Fire("Logic.DialogStarted", combatTutorialId, 0, false, lookAtPos, lookAtPos);

		// Waits until the GUI reports the dialog dismissed.
		yield return new WaitForCBFEvent("Gui.DialogueDismissed");

		timer = 0f;
		while (timer < 1f)
		{
			DRADERO.Audio.Mixer.SetFloat("3DVolume", Mathf.Lerp(volume3D - 20f, volume3D, timer));
			DRADERO.Audio.Mixer.SetFloat("2DMusicVolume", Mathf.Lerp(volume2DMusic - 20f, volume2DMusic, timer));
			DRADERO.Audio.Mixer.SetFloat("2DSfxVolume", Mathf.Lerp(volume2DSfx - 20f, volume2DSfx, timer));

			timer += Time.deltaTime * 2f;

			yield return null;
		}

		// The last step of the ramp stops short of t = 1, so the exact saved levels are set at the
		// end.
		DRADERO.Audio.Mixer.SetFloat("3DVolume", volume3D);
		DRADERO.Audio.Mixer.SetFloat("2DMusicVolume", volume2DMusic);
		DRADERO.Audio.Mixer.SetFloat("2DSfxVolume", volume2DSfx);
	}
	#endregion

	#endregion

	#endregion
}
