/*
 * Plays the Level01 fight against the Brute from start to finish: how it begins, hits, misses,
 * parries, counter-moves, spells, pausing, the glow colours, the foe's death, the player's game
 * over, and the tutorial that unlocks moves lesson by lesson. Most tests start through Fight,
 * which loads the level, sets the tutorial-skip test flag, runs optional setup, seeds Random with
 * 1 so that the combat rolls repeat from run to run, and presses Space to interact. Fight then
 * returns the foe in slot 1 once both sides can act. Hold, Lands and KillTheBrute wrap the common
 * input patterns on top of GameHost.RunUntil.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Random = UnityEngine.Random;

public class CombatTests
{
    private static KQCombatManager Combat => DRADERO.KQCombat;

    /// <summary>Boots the level, interacts with the Brute ahead (with seeded chance, skipping the tutorial unless asked for) and waits until both sides can act.</summary>
    private static NPCEntity Fight(Action beforehand = null, bool tutorial = false)
    {
        GameHost.Level("Level01");
        // The flag is the inverse of tutorial, so an ordinary Fight() skips the tutorial lessons.
        DRADERO.KQTest.Set("forceSkipTutorial", !tutorial);
        // The setup runs after the level loads but before time advances and before the
        // interaction. Components such as the Brute's StartCombat can therefore be changed, and
        // listeners attached, before any combat event fires.
        beforehand?.Invoke();
        Engine.Run(1f);
        // Seeding just before the interaction means the same random sequence feeds every roll in
        // the fight. Outcomes such as which attack gets parried depend on it.
        Random.InitState(1);
        GameHost.Press(0f, KeyCode.Space);
        GameHost.RunUntil(() => Combat.IsFighting && Combat.CombatPlayer.IsReadyForCombatAction, 4f, "the fight");
        // The Brute takes the middle of the three enemy slots; slots 0 and 2 stay empty.
        return Combat.EnemySlots[1];
    }

    /// <summary>
    /// Keeps the key down by pressing it again each time the condition is checked. The condition is
    /// tested first, so no press is sent on the check where it is already true.
    /// </summary>
    private static void Hold(KeyCode key, Func<bool> until, float seconds)
    {
        GameHost.RunUntil(() =>
        {
            if (until()) return true;
            Engine.Press(key);
            return false;
        }, seconds, "holding " + key);
    }

    /// <summary>
    /// Time at which an attacker's blow lands. For example, a start of 10, a delay of 0.5 and an
    /// attack time of 1 give 11.5. Tests wait until shortly before this to counter inside the end
    /// of a charge.
    /// </summary>
    private static float Lands(Entity attacker) => attacker.AttackStartTime + attacker.LastAttackDelay + attacker.AttackTime;

    private static void KillTheBrute(NPCEntity brute)
    {
        GameHost.RunUntil(() =>
        {
            // Attacks forward only while the player is ready to act, since the player cannot act
            // in the middle of an action. The wait ends as soon as the Brute dies, with up to 20 s
            // allowed.
            if (Combat.CombatPlayer.IsReadyForCombatAction) Engine.Press(KeyCode.W);
            return !brute.IsAlive;
        }, 20f, "the Brute's death");
    }

    [Fact]
    public void InteractingWithTheBruteStartsAFightInTheCombatArea()
    {
        // Repeats Fight's steps inline so that the events and the frozen explorer can be checked
        // at the moment of interaction.
        PlayerEntity explorer = GameHost.Level("Level01");
        DRADERO.KQTest.Set("forceSkipTutorial", true);
        var fired = GameHost.Listen("Logic.PreparingCombat", "Logic.CombatStarted");
        Engine.Run(1f);
        Random.InitState(1);
        GameHost.Press(0.1f, KeyCode.Space);
        Assert.True(explorer.IsFrozen);
        // 0.1 s after the interaction only Logic.PreparingCombat has fired. Logic.CombatStarted
        // comes later, once the combat area is up.
        Assert.Equal("Logic.PreparingCombat", fired.Single().name);
        Assert.Equal("CombatStartedClip", DRADERO.Audio.GetAudioSource("2DGeneric").clip.name);

        GameHost.RunUntil(() => Combat.IsFighting, 3f, "the fight");
        Engine.Step();
        Assert.Equal(new[] { "Logic.PreparingCombat", "Logic.CombatStarted" }, fired.Select(f => f.name));
        Assert.Null(GameObject.Find("Exploration"));
        Assert.Same(Combat.CombatPlayer, GameHost.Find<PlayerEntity>("Combat/Player/Player"));
        NPCEntity brute = Combat.EnemySlots[1];
        Assert.Equal("Enemy1", brute.name);
        Assert.Equal(new[] { brute }, Combat.Enemies);
        Assert.Null(Combat.EnemySlots[0]);
        Assert.Null(Combat.EnemySlots[2]);
        // The Brute stands on EnemySpawn1, matching its slot index 1.
        Assert.Equal(GameObject.Find("Combat/Scene/Tiles/EnemySpawn1").transform.position, brute.transform.position);
        Assert.True(DRADERO.Audio.GetAudioSource("CombatMusic").isPlaying);
        Assert.False(DRADERO.Audio.GetAudioSource("BackgroundMusic").isPlaying);

        GameHost.RunUntil(() => brute.CurrentState == EntityState.CombatPreparingAttack, 4f, "the Brute's attack");
        // The Brute's first attack is aimed at slot 0.
        Assert.Equal(0, brute.LastAttackedSlot);
    }

    [Fact]
    public void AnAttackHitsIsParriedOrMissesAnEmptySlot()
    {
        NPCEntity brute = Fight();
        PlayerEntity player = Combat.CombatPlayer;
        GameHost.Press(0f, KeyCode.W);
        Assert.Equal(EntityState.CombatPreparingAttack, player.CurrentState);
        Assert.Equal("Charge", player.FrontHandsAudioSrc.clip.name);
        GameHost.RunUntil(() => player.IsReadyForCombatAction, 1f, "the attack");
        // A forward attack hits the Brute in the middle slot, taking its health from 3 to 2.
        Assert.Equal(2, brute.HealthPoints);
        Assert.Equal("Hit", player.FrontHandsAudioSrc.clip.name);

        GameHost.Press(0f, KeyCode.A);
        // A moves the attack to the empty left slot. That plays Miss, and the player stays busy
        // until the miss sound finishes, with no damage done.
        GameHost.RunUntil(() => player.FrontHandsAudioSrc.clip.name == "Miss", 1f, "the miss");
        Assert.False(player.IsReadyForCombatAction);
        GameHost.RunUntil(() => player.IsReadyForCombatAction, 1f, "the miss sound");
        Assert.Equal(2, brute.HealthPoints);
        Assert.Equal(0.5f, brute.EffectiveParryChance, 3);

        GameHost.Press(0f, KeyCode.W);
        GameHost.RunUntil(() => player.IsReadyForCombatAction, 1f, "the attack");
        // With the seed from Fight, this second forward attack is parried, since the Brute's parry
        // chance stands at 0.5.
        Assert.Equal(2, brute.HealthPoints);
        Assert.Equal("Parry", brute.FrontHandsAudioSrc.clip.name);
    }

    [Fact]
    public void HoldingSParriesACounterMoveUnbalancesAndAnOpenAttackHurts()
    {
        NPCEntity brute = Fight();
        PlayerEntity player = Combat.CombatPlayer;
        GameHost.RunUntil(() => brute.CurrentState == EntityState.CombatPreparingAttack, 3f, "an attack");
        // S is kept down from the start of the Brute's charge until the Brute can act again, so
        // the blow meets the player's defence: no damage and a Parry sound.
        Hold(KeyCode.S, () => brute.IsReadyForCombatAction, 4f);
        Assert.Equal(EntityState.CombatDefense, player.CurrentState);
        Assert.Equal(3, player.HealthPoints);
        Assert.Equal("Parry", player.FrontHandsAudioSrc.clip.name);
        Engine.Step();
        Assert.True(player.IsReadyForCombatAction);

        GameHost.RunUntil(() => brute.CurrentState == EntityState.CombatPreparingAttack, 3f, "an attack");
        float lands = Lands(brute);
        GameHost.RunUntil(() => Time.time > lands - 0.1f, 4f, "the end of the charge");
        // W pressed 0.1 s before the blow lands counters the attack. It leaves the Brute
        // unbalanced instead of starting a normal attack.
        GameHost.Press(0f, KeyCode.W);
        Assert.Equal(EntityState.CombatUnbalanced, brute.CurrentState);
        Assert.Equal("CounterMove", player.FrontHandsAudioSrc.clip.name);

        GameHost.RunUntil(() => player.HealthPoints < 3, 6f, "an open attack");
        // A later blow lands while the player is not defending and costs one point of health.
        Assert.Equal(2, player.HealthPoints);
        Assert.Equal("Damaged", player.VoiceAudioSrc.clip.name);
    }

    [Fact]
    public void KillingTheFoeEndsTheFightBackInExploration()
    {
        NPCEntity brute = Fight();
        PlayerEntity explorer = DRADERO.KQGame.Player;
        var fired = GameHost.Listen("Logic.CombatEnded");
        KillTheBrute(brute);
        GameHost.RunUntil(() => fired.Count > 0, 12f, "the end of the fight");
        // The extra half second lets the return to exploration complete before the scene is
        // inspected.
        Engine.Run(0.5f);

        Assert.False(Combat.IsFighting);
        Assert.NotNull(GameObject.Find("Exploration/Player"));
        Assert.Null(GameObject.Find("Combat"));
        Assert.Null(GameObject.Find("Exploration/Brute"));
        // TutorialCompleted is set after the win even though this fight skipped the tutorial.
        Assert.True(explorer.Inventory["TutorialCompleted"]);
        Assert.False(explorer.IsFrozen);
        Assert.Equal(EntityState.Idle, explorer.CurrentState);
        Assert.False(DRADERO.Audio.GetAudioSource("CombatMusic").isPlaying);
        Assert.True(DRADERO.Audio.GetAudioSource("BackgroundMusic").isPlaying);
    }

    [Fact]
    public void ThePlayersDeathInAFightEndsInGameOver()
    {
        Fight();
        // With no input at all, the Brute's attacks kill the player within 20 s. One more frame
        // passes before the GameOver panel is checked.
        GameHost.RunUntil(() => DRADERO.KQGame.IsGameOver, 20f, "game over");
        Engine.Step();
        Assert.False(Combat.CombatPlayer.IsAlive);
        Assert.True(GameHost.Framework("CBF_ForegroundGui/GameOver").activeSelf);
    }

    [Fact]
    public void SpellsDamageOrUnbalanceTheFoeAndAreReadyAgainAfterTheirCooldown()
    {
        NPCEntity brute = Fight();
        PlayerEntity player = Combat.CombatPlayer;
        void Cast(KeyCode key)
        {
            GameHost.Press(0f, key);
            GameHost.RunUntil(() => player.IsReadyForCombatAction, 1f, "the cast");
        }

        Cast(KeyCode.Alpha3);
        // Spell 3 unbalances the Brute, spell 1 deals one damage, and a recast of spell 1 during
        // its cooldown plays CastNotReady and does no harm.
        Assert.Equal(EntityState.CombatUnbalanced, brute.CurrentState);
        Cast(KeyCode.Alpha1);
        Assert.Equal(2, brute.HealthPoints);
        float cast = Time.time;
        Cast(KeyCode.Alpha1);
        Assert.Equal("CastNotReady", player.FrontHandsAudioSrc.clip.name);
        Assert.Equal(2, brute.HealthPoints);

        // SpellInstances[0] tests true while spell 1 is cooling down. It must test false before
        // the spell can land again, no sooner than 2.9 s after the first cast.
        GameHost.RunUntil(() => !player.SpellInstances[0], 4f, "the cooldown");
        Assert.True(Time.time - cast >= 2.9f);
        Cast(KeyCode.Alpha1);
        Assert.Equal(1, brute.HealthPoints);
        Cast(KeyCode.Alpha2);
        // Spell 2 finishes the Brute at 1 health.
        Assert.False(brute.IsAlive);
    }

    [Fact]
    public void APauseHoldsTheFightUntilResumeAndEveryPauseShowsItsMenu()
    {
        Fight();
        PlayerEntity player = Combat.CombatPlayer;
        var menu = GameHost.Framework("CBF_ForegroundGui/PauseMenu").GetComponent<CanvasGroup>();
        // Runs twice, at health 3 and then 2, so the player still has 1 health at the end. On each
        // pass the pause menu is fully shown, 8 s of pause cost no health, and Return lets the
        // next blow land within 8 s.
        for (int health = 3; health > 1; health--)
        {
            GameHost.Press(0.5f, KeyCode.Escape);
            Assert.Equal(1f, menu.alpha);
            Engine.Run(8f);
            Assert.Equal(health, player.HealthPoints);
            GameHost.Press(0f, KeyCode.Return);
            GameHost.RunUntil(() => player.HealthPoints < health, 8f, "a blow after the resume");
        }
    }

    [Fact]
    public void TheSpellsStayLockedThroughTheTutorialsLessons()
    {
        NPCEntity brute = Fight(tutorial: true);
        PlayerEntity player = Combat.CombatPlayer;
        // Waits until the player is ready before each cast, so a rejected cast is due to the
        // lesson and not to a busy player. Afterwards no spell is active and the Brute is still at
        // full health.
        void CastAll()
        {
            foreach (KeyCode key in new[] { KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3 })
            {
                GameHost.RunUntil(() => player.IsReadyForCombatAction, 4f, "the player");
                GameHost.Press(0.1f, key);
            }
            Assert.True(player.SpellInstances.All(spell => !spell));
            Assert.Equal(3, brute.HealthPoints);
        }

        CastAll();
        GameHost.RunUntil(() => player.CanParry, 20f, "the parry lesson");
        CastAll();
        // Holding S through the parry lesson ends it, after which CanParry turns false.
        Hold(KeyCode.S, () => !player.CanParry, 10f);
        GameHost.RunUntil(() => player.CanAttackForward, 10f, "the attack lesson");
        CastAll();
    }

    [Fact]
    public void AttacksKeptUpAfterTheAttackLessonsHitLeaveTheBruteAliveForTheNextLesson()
    {
        NPCEntity brute = Fight(tutorial: true);
        PlayerEntity player = Combat.CombatPlayer;
        GameHost.RunUntil(() => player.CanParry, 20f, "the parry lesson");
        Hold(KeyCode.S, () => !player.CanParry, 10f);
        GameHost.RunUntil(() => player.CanAttackForward, 10f, "the attack lesson");
        // Keeps attacking after the attack lesson until the Brute moves into slot 0 for the next
        // lesson. The Brute must still be alive when it gets there.
        GameHost.RunUntil(() =>
        {
            if (player.IsReadyForCombatAction) Engine.Press(KeyCode.W);
            return Combat.EnemySlots[0] == brute;
        }, 15f, "the Brute's move in the next lesson");
        Assert.True(brute.IsAlive);
    }

    private static void AssertGlow(Color32 expected, Entity entity)
    {
        // The Color32 is converted to a 0–1 Color, so each channel must lie within 0.1 of its byte
        // value divided by 255. For example, 200 gives about 0.784.
        Color actual = entity.OuterGlow.GetComponent<SpriteRenderer>().color, wanted = expected;
        Assert.True(Mathf.Abs(actual.r - wanted.r) < 0.1f && Mathf.Abs(actual.g - wanted.g) < 0.1f && Mathf.Abs(actual.b - wanted.b) < 0.1f
            && Mathf.Abs(actual.a - wanted.a) < 0.1f, $"{entity.name}'s glow is {actual.r} {actual.g} {actual.b} {actual.a}");
    }

    [Fact]
    public void TheOuterGlowShowsChargeParryUnbalanceDamageAndDeath()
    {
        NPCEntity brute = Fight();
        PlayerEntity player = Combat.CombatPlayer;
        float held = Time.time + 0.6f;
        Hold(KeyCode.S, () => Time.time > held, 1f);
        // Green while the player holds S in defence.
        AssertGlow(new Color32(0, 255, 0, 255), player);

        GameHost.RunUntil(() => brute.CurrentState == EntityState.CombatPreparingAttack, 3f, "an attack");
        float lands = Lands(brute);
        GameHost.RunUntil(() => Time.time > lands - 0.05f, 4f, "the end of the charge");
        // Orange-yellow on the Brute 0.05 s before its blow lands, then blue once W has unbalanced
        // it.
        AssertGlow(new Color32(255, 200, 0, 255), brute);
        GameHost.Press(0f, KeyCode.W);
        Engine.Run(1f);
        AssertGlow(new Color32(0, 0, 255, 255), brute);

        GameHost.RunUntil(() => player.HealthPoints < 3, 6f, "an open attack");
        Engine.Run(0.5f);
        // Red on the player after a hit, and black on the Brute after its death.
        AssertGlow(new Color32(255, 0, 0, 255), player);

        KillTheBrute(brute);
        Engine.Run(0.2f);
        AssertGlow(new Color32(0, 0, 0, 255), brute);
    }

    [Fact]
    public void WithTheSkipFlagATutorialFightIsANormalOneAndASurvivingFoeStays()
    {
        var fired = new System.Collections.Generic.List<(string name, object[] args)>();
        NPCEntity brute = Fight(() =>
        {
            // With enemySurvivesAfter set, the Brute stays in exploration after losing. The
            // listener is attached here so that it exists before the interaction.
            GameObject.Find("Exploration/Brute").GetComponent<StartCombat>().Set("enemySurvivesAfter", true);
            fired = GameHost.Listen("Logic.DialogPoppedIn", "Logic.CombatEnded");
        });
        PlayerEntity player = Combat.CombatPlayer;
        Assert.True(player.CanParry && player.CanAttackLeft && player.CanCounterAttack);
        // When the skip flag is set, every move is unlocked from the start and the Brute deals 1
        // damage. After the kill, Logic.CombatEnded is the only event heard, so no dialogue pops
        // in.
        Assert.Equal(1, brute.DamagePoints);

        KillTheBrute(brute);
        GameHost.RunUntil(() => fired.Count > 0, 12f, "the end of the fight");
        Assert.Equal("Logic.CombatEnded", fired.Single().name);
        Engine.Step();
        Assert.NotNull(GameObject.Find("Exploration/Brute"));
    }

    [Fact]
    public void TheTutorialFightUnlocksTheMovesStepByStepBetweenItsDialogues()
    {
        var dialogues = new System.Collections.Generic.List<(string name, object[] args)>();
        NPCEntity brute = Fight(() => dialogues = GameHost.Listen("Logic.DialogStarted"), true);
        PlayerEntity player = Combat.CombatPlayer;
        // In the tutorial no moves are unlocked at first and the Brute deals no damage. Three
        // dialogues play before the parry lesson.
        Assert.False(player.CanParry || player.CanAttackForward || player.CanCounterAttack);
        Assert.Equal(0, brute.DamagePoints);

        GameHost.RunUntil(() => player.CanParry, 20f, "the parry lesson");
        Assert.Equal(3, dialogues.Count);
        Hold(KeyCode.S, () => !player.CanParry, 10f);
        Assert.Equal(3, player.HealthPoints);

        GameHost.RunUntil(() => player.CanAttackForward, 10f, "the attack lesson");
        GameHost.Press(0f, KeyCode.W);
        GameHost.RunUntil(() => brute.HealthPoints < 3, 1f, "a hit");

        GameHost.RunUntil(() => player.CanAttackLeft && Combat.EnemySlots[0] == brute, 10f, "the parry demonstration");
        GameHost.Press(0f, KeyCode.A);
        // Once the Brute moves to slot 0, a left attack is parried and its health stays at 2. A
        // second left attack during the counter-move demonstration leaves the player unbalanced.
        GameHost.RunUntil(() => !player.CanAttackLeft, 2f, "a parried attack");
        Assert.Equal(2, brute.HealthPoints);

        GameHost.RunUntil(() => player.CanAttackLeft, 10f, "the counter-move demonstration");
        GameHost.Press(0f, KeyCode.A);
        GameHost.RunUntil(() => player.CurrentState == EntityState.CombatUnbalanced, 1f, "the player unbalanced");

        GameHost.RunUntil(() => player.CanCounterAttack && brute.CurrentState == EntityState.CombatPreparingAttack, 20f, "the counter-move lesson");
        float lands = Lands(brute);
        GameHost.RunUntil(() => Time.time > lands - 0.1f, 4f, "the end of the charge");
        // Here A is the counter-move, pressed 0.1 s before the Brute's blow lands. It leaves the
        // Brute unbalanced.
        GameHost.Press(0f, KeyCode.A);
        Assert.Equal(EntityState.CombatUnbalanced, brute.CurrentState);

        GameHost.RunUntil(() => player.CanParry, 10f, "the end of the tutorial");
        // Ten dialogues play in order, TutorialCombat_0_PC to TutorialCombat_9_PC. Afterwards the
        // Brute deals 1 damage and spell 1 can be cast.
        Assert.Equal(Enumerable.Range(0, 10).Select(i => "TutorialCombat_" + i + "_PC"), dialogues.Select(d => (string)d.args[0]));
        Assert.Equal(1, brute.DamagePoints);
        GameHost.RunUntil(() => player.IsReadyForCombatAction, 4f, "the player");
        GameHost.Press(0f, KeyCode.Alpha1);
        Assert.True(player.SpellInstances[0]);
    }
}
