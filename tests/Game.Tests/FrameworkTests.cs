/*
 * Checks the framework services reached through DRADERO: the event queue with its priorities and
 * immediate delivery, handler cleanup after destroys and scene loads, the object pool, timeouts
 * and intervals, ordered raycasts, touch queries, and the GUI's canvas lookup, lerpers and fader.
 * Each test boots a fresh engine through GameHost.Boot or GameHost.Level. The assembly attribute
 * turns off xUnit's parallel runs, because every test resets and drives the same static Engine.
 * Several checks step a frame before asserting, since destroys, queued events and scene loads take
 * effect only on the next update.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class FrameworkTests
{
    /// <summary>A level script's component: counts the events it hears.</summary>
    private class Probe : MonoBehaviour
    {
        /// <summary>
        /// Counts calls to Hear, so a test can tell whether the handler ran and how often.
        /// </summary>
        public int heard;
        public void Hear(object[] args) { heard++; }
    }

    [Fact]
    public void FiredEventsArriveOnTheNextUpdateInPriorityOrderAndImmediateAtOnce()
    {
        GameHost.Boot();
        EventsManager events = DRADERO.Events;
        var seen = new List<string>();
        // Kept in a variable so the same delegate can be unregistered later.
        EventsManager.DRADEROEvent late = args => seen.Add("late");
        events.Register("A", args => seen.Add("A" + args[0]));
        events.Register("A", late);
        // The true flag puts this handler ahead of the two registered before it.
        events.Register("A", args => seen.Add("first"), true);
        events.Register("B", args => seen.Add("B"));

        events.Fire("A", DRADEROEventPriority.High, 1);
        events.Fire("B", DRADEROEventPriority.LOW);
        events.Fire("A", 2);
        events.Fire("A", DRADEROEventPriority.IMMEDIATE, 3);
        // Only the IMMEDIATE firing has run so far, through all three handlers in order; the other
        // three firings are queued.
        Assert.Equal(new[] { "first", "A3", "late" }, seen);

        seen.Clear();
        Engine.Step();
        // On the next update the queue A(High,1), B(LOW), A(2) is delivered as A2, then B, then
        // A1, each A through all its handlers.
        Assert.Equal(new[] { "first", "A2", "late", "B", "first", "A1", "late" }, seen);

        seen.Clear();
        events.UnRegister("A", late);
        events.UnRegisterAll("B");
        events.Fire("A", DRADEROEventPriority.IMMEDIATE, 4);
        events.Fire("B", DRADEROEventPriority.IMMEDIATE);
        // Unregistering one delegate leaves the others on A, and UnRegisterAll leaves B with no
        // handler, so firing B does nothing.
        Assert.Equal(new[] { "first", "A4" }, seen);
    }

    [Fact]
    public void HandlersOfDestroyedObjectsAreSkippedAndDroppedOnASceneLoad()
    {
        GameHost.Level();
        var gone = new GameObject("Gone").AddComponent<Probe>();
        var kept = new GameObject("Kept").AddComponent<Probe>();
        // Kept survives the scene load below; gone is destroyed before anything fires.
        Object.DontDestroyOnLoad(kept.gameObject);
        DRADERO.Events.Register("Probe", gone.Hear);
        DRADERO.Events.Register("Probe", kept.Hear);
        DRADERO.Events.Register("Gone", gone.Hear);
        Object.Destroy(gone.gameObject);
        // Unity destroys objects at the end of the frame, so one step is needed before the
        // handlers are fired.
        Engine.Step();

        DRADERO.Events.Fire("Probe");
        Engine.Step();
        // Gone's Probe handler is skipped, so only kept's one call is counted.
        Assert.Equal(1, kept.heard);
        SceneManager.LoadScene("MainMenu");
        Engine.Step();
        // Gone's only handler belonged to a destroyed object; this firing runs nothing.
        DRADERO.Events.Fire("Gone");
        Engine.Step();
        DRADERO.Events.Register("Gone", kept.Hear, true);
        DRADERO.Events.Fire("Gone");
        DRADERO.Events.Fire("Probe", DRADEROEventPriority.Normal);
        Engine.Step();
        // 1 from before the load, plus the new Gone handler, plus kept's Probe handler, which
        // survived the scene load: 3.
        Assert.Equal(3, kept.heard);
        Assert.Equal(0, gone.heard);
    }

    [Fact]
    public void ATopPriorityHandlerRunsFirstAndOnceAndKeepsItsPlaceThroughASceneLoad()
    {
        GameHost.Boot();
        var seen = new List<string>();
        EventsManager.DRADEROEvent first = args => seen.Add("first");
        DRADERO.Events.Register("A", args => seen.Add("second"));
        DRADERO.Events.Register("A", first);
        // Registering the same delegate again with the flag moves it to the front rather than
        // adding a second call.
        DRADERO.Events.Register("A", first, true);
        DRADERO.Events.Fire("A", DRADEROEventPriority.IMMEDIATE);
        Assert.Equal(new[] { "first", "second" }, seen);

        seen.Clear();
        SceneManager.LoadScene("MainMenu");
        Engine.Step();
        DRADERO.Events.Fire("A", DRADEROEventPriority.IMMEDIATE);
        // The order is the same after the scene load.
        Assert.Equal(new[] { "first", "second" }, seen);
    }

    [Fact]
    public void ThePoolHandsOutAndTakesBackItsObjects()
    {
        GameHost.Level();
        ResourcesManager pool = DRADERO.Resources;
        GameObject spark = new GameObject("Spark", typeof(Probe));
        // Two copies on top of the original: three Probes in all.
        pool.AddToPool(2, spark);
        Assert.Equal(3, pool.GetAllComponentsOfType<Probe>().Length);

        GameObject a = pool.Spawn(spark, new Vector3(1f, 2f, 3f), Quaternion.Euler(0f, 90f, 0f));
        Assert.True(a.activeSelf);
        // The spawned copy keeps the prefab's name, with no "(Clone)" suffix.
        Assert.Equal("Spark", a.name);
        Assert.Equal(new Vector3(1f, 2f, 3f), a.transform.position);
        Assert.Equal(90f, a.transform.eulerAngles.y, 3);
        // Despawn waits 0.5 s: still active after 0.3 s, inactive after 0.6 s.
        pool.Despawn(a, 0.5f);
        Engine.Run(0.3f);
        Assert.True(a.activeSelf);
        Engine.Run(0.3f);
        Assert.False(a.activeSelf);
        // Spawning again hands back the same despawned object rather than making a new one.
        Assert.Same(a, pool.Spawn(spark, Vector3.zero));

        pool.ResizePool(spark, 4);
        // The name filter counts only objects named Spark, six after growing the pool to four.
        Assert.Equal(6, pool.GetAllComponentsOfType<Probe>().Count(p => p.name == "Spark"));
        pool.ResizePool(spark, 1);
        // One step lets the shrink's destroys take effect before the count.
        Engine.Step();
        Assert.Equal(3, pool.GetAllComponentsOfType<Probe>().Length);
    }

    [Fact]
    public void APoolThatBelongsToTheLevelFindsEachComponentOnce()
    {
        GameHost.Level();
        // A second pool component, on an object of the level itself.
        ResourcesManager pool = new GameObject("LevelPool").AddComponent<ResourcesManager>();
        new GameObject("Spark", typeof(Probe));
        // The one Spark is found once, not once per pool.
        Assert.Single(pool.GetAllComponentsOfType<Probe>());
    }

    [Fact]
    public void PooledObjectsCanOutliveTheSceneAndBeRemoved()
    {
        GameHost.Level();
        ResourcesManager pool = DRADERO.Resources;
        GameObject spark = new GameObject("Spark", typeof(Probe)), smoke = new GameObject("Smoke", typeof(Probe));
        pool.AddToPool(2, spark, smoke);
        // Smoke's copies leave the pool, but its original object stays in the scene.
        pool.RemoveFromPool(smoke);
        pool.DontDestroyOnLoad(spark);
        Engine.Step();
        // Smoke's original plus Spark's original and two copies.
        Assert.Equal(new[] { "Smoke", "Spark", "Spark", "Spark" }, pool.GetAllComponentsOfType<Probe>().Select(p => p.name).OrderBy(n => n));

        SceneManager.LoadScene("MainMenu");
        Engine.Step();
        // Two of the four Probes are left after the load.
        Assert.Equal(2, pool.GetAllComponentsOfType<Probe>().Length);
        pool.RemoveAllFromPool();
        // One step lets the destroys take effect before the count.
        Engine.Step();
        Assert.Empty(pool.GetAllComponentsOfType<Probe>());
    }

    [Fact]
    public void ATimeoutRunsOnceAndAnIntervalUntilStopped()
    {
        GameHost.Boot();
        int timeouts = 0, ticks = 0;
        DRADERO.Utility.SetTimeout(0.5f, () => timeouts++);
        Coroutine interval = DRADERO.Utility.SetInterval(0.25f, () => ticks++);
        Engine.Run(0.4f);
        Assert.Equal(0, timeouts);
        Engine.Run(0.7f);
        Assert.Equal(1, timeouts);
        // At 1.1 s of total run, the timeout has fired once and the 0.25 s interval has ticked
        // five times.
        Assert.Equal(5, ticks);

        DRADERO.Utility.StopCoroutine(interval);
        Engine.Run(1f);
        // Once the coroutine is stopped, a further second adds no ticks.
        Assert.Equal(5, ticks);
    }

    private static GameObject Box(string name, float z, int layer = 0)
    {
        // A unit box collider on the z axis, so a ray from the origin along +z hits it; the layer
        // lets the raycast masks include or exclude it.
        var box = new GameObject(name, typeof(BoxCollider));
        box.transform.position = new Vector3(0f, 0f, z);
        box.layer = layer;
        return box;
    }

    [Fact]
    public void OrderedRaycastsReturnTheHitsNearestFirst()
    {
        GameHost.Boot();
        Box("Far", 9f);
        Box("Near", 3f);
        Box("Hidden", 5f, 8);
        Box("Middle", 6f);
        var ray = new Ray(Vector3.zero, Vector3.forward);
        PhysicsManager physics = DRADERO.Physics;
        // One step after making the boxes, before any cast.
        Engine.Step();

        Assert.Equal(new[] { "Near", "Hidden", "Middle", "Far" }, physics.OrderedRaycastAll(ray).Select(h => h.collider.name));
        // The mask drops layer 8, so Hidden is gone; the last argument leaves the two nearest of
        // the rest.
        Assert.Equal(new[] { "Near", "Middle" }, physics.OrderedRaycastAll(Vector3.zero, Vector3.forward, 20f, ~(1 << 8), 2).Select(h => h.collider.name));
        // A length of 7 stops short of Far, whose box starts at z = 8.5.
        Assert.Equal(new[] { "Near", "Middle" }, physics.OrderedRaycastAll(ray, 7f, ~(1 << 8)).Select(h => h.collider.name));

        var results = new RaycastHit[3];
        // The three-slot buffer takes the three nearest hits, in order, so Far is left out and
        // Middle is last.
        Assert.Equal(3, physics.OrderedRaycastAllNonAlloc(ray, results));
        Assert.Equal("Middle", results[2].collider.name);
        // A mask of layer 8 alone leaves only Hidden, in slot 0.
        Assert.Equal(1, physics.OrderedRaycastAllNonAlloc(Vector3.zero, Vector3.forward, results, 20f, 1 << 8));
        Assert.Equal("Hidden", results[0].collider.name);
    }

    private static Touch Finger(int id, TouchPhase phase, float x, float y, float dx = 0f, float dy = 0f)
    {
        // deltaTime of one frame makes the speed queries below work out to pixels per frame times
        // 60.
        return new Touch { fingerId = id, phase = phase, position = new Vector2(x, y), deltaPosition = new Vector2(dx, dy), deltaTime = Engine.FrameStep };
    }

    [Fact]
    public void TouchQueriesFollowEachFingerFromDownToUp()
    {
        PlayerEntity player = GameHost.Level();
        InputManager input = DRADERO.Input;
        Transform eye = player.Camera.transform;
        // A collider 5 units straight ahead of the camera, under the first finger at 960,540.
        new GameObject("Target", typeof(BoxCollider)).transform.position = eye.position + eye.forward * 5f;
        Engine.Touch(Finger(0, TouchPhase.Began, 960f, 540f), Finger(1, TouchPhase.Began, 100f, 500f), Finger(2, TouchPhase.Began, 50f, 50f));
        Engine.Step();
        Assert.True(input.AnyTouch && input.IsTouchDown(0) && input.IsTouching(1));
        // The third finger, at 50,50, is not reported as touching.
        Assert.False(input.IsTouching(2));
        Assert.Equal("Target", input.GetTouchHit(0).collider.name);
        Assert.Equal(Vector2.zero, input.GetTouchDirection(0));

        Engine.Touch(Finger(0, TouchPhase.Moved, 960f, 636f, 0f, 96f), Finger(1, TouchPhase.Moved, 100f, 404f, 0f, -96f));
        Engine.Step();
        Assert.False(input.IsTouchDown(0));
        Assert.True(input.IsTouchMoving(0) && input.IsTouchMoving(0, TouchDirection.Up) && input.IsTouchMoving(1, TouchDirection.Down));
        Assert.False(input.IsTouchMoving(0, TouchDirection.Down) || input.IsTouchMoving(1, TouchDirection.UpHalf));
        // A 96-pixel move up gives a distance of 2.54.
        Assert.Equal(2.54f, input.GetTouchDistance(0), 3);
        Assert.True(input.IsTouching(0, -45f, 45f, 1f) && input.IsTouching(1, 135f, -135f, 1f));
        // The 2.54 distance passes the minimum of 1 and fails the minimum of 3; up falls in
        // -45..45 and not in 45..135.
        Assert.False(input.IsTouching(0, -45f, 45f, 3f) || input.IsTouching(0, 45f, 135f, 1f));
        Assert.Equal(new Vector2(0f, 1f), input.GetTouchDirection(0));
        Assert.Equal(new Vector2(0f, -1f), input.GetImmediateTouchDirection(1));
        Assert.Equal(180f, Mathf.Abs(input.GetTouchAngle(1)), 3);
        Assert.Equal(0f, input.GetImmediateTouchAngle(0), 3);
        // 96 pixels over a 1080-pixel height in one 1/60 s frame gives 96 / 1080 × 60 ≈ 5.33.
        Assert.Equal(96f / 1080f * 60f, input.GetImmediateTouchSpeed(0), 3);
        Assert.Equal(96f / 1080f * 60f, input.GetTouchSpeed(1), 3);

        Engine.Touch(Finger(0, TouchPhase.Ended, 960f, 636f), Finger(1, TouchPhase.Ended, 100f, 404f));
        Engine.Step();
        // Finger 0's release shows on the frame it ends and is gone one frame later; finger 1's
        // release is still reported one frame after that.
        Assert.True(input.IsTouchUp(0));
        Assert.False(input.IsTouching(0));
        Engine.Step();
        Assert.False(input.AnyTouch || input.IsTouchUp(0));
        Assert.True(input.IsTouchUp(1));
        Engine.Step();
        Assert.False(input.IsTouchUp(1));

        input.MaxTouches = 20;
        // Asking for 20 touches is capped at 10.
        Assert.Equal(10, input.MaxTouches);
    }

    [Fact]
    public void TheGuiFindsItsCanvasesAndLerpsAndFadesThem()
    {
        GameHost.Boot();
        GuiManager gui = DRADERO.Gui;
        // The splash canvas exists right after boot and is gone once the level is loaded.
        Assert.NotNull(gui["Splash"]);
        GameHost.Level();
        gui = DRADERO.Gui;
        Assert.Null(gui["Splash"]);
        Assert.Same(GameHost.Framework("CBF_ForegroundGui"), gui.MainUiRoot.Canvas);
        Assert.Same(gui.MainUiRoot, gui["CBF_ForegroundGui"]);
        // Looks up a component by the name of a child object under the root canvas; an unknown
        // name gives null.
        var menu = gui.MainUiRoot.GetComponent<CanvasGroup>("PauseMenu");
        Assert.Same(GameHost.Framework("CBF_ForegroundGui/PauseMenu"), menu.gameObject);
        Assert.Null(gui.MainUiRoot.GetComponent<CanvasGroup>("Nowhere"));

        var rt = (RectTransform)menu.transform;
        gui.StartCoroutine(gui.PositionLerper(rt, 0.5f, new Vector3(100f, 0f, 0f)));
        gui.StartCoroutine(gui.GroupAlphaLerper(menu, 0.5f, 1f, 0f));
        Engine.Run(0.25f);
        // Halfway through the 0.5 s lerps, the position and the alpha lie near their middle
        // values; 0.3 s later both are exactly at their ends.
        Assert.InRange(rt.anchoredPosition3D.x, 40f, 60f);
        Assert.InRange(menu.alpha, 0.4f, 0.6f);
        Engine.Run(0.3f);
        Assert.Equal(new Vector3(100f, 0f, 0f), rt.anchoredPosition3D);
        Assert.Equal(0f, menu.alpha);

        GameObject plane = GameHost.Framework("Cinematics");
        Assert.Same(plane.GetComponent<CanvasGroup>(), gui.FadingPlane);
        // The fader turns the plane on, fades it to 1, and turns it off again after fading back to
        // 0.
        gui.StartCoroutine(gui.ScreenFader(0.5f, 1f));
        Engine.Step();
        Assert.True(plane.activeSelf);
        Engine.Run(0.6f);
        Assert.Equal(1f, gui.FadingPlane.alpha);
        gui.StartCoroutine(gui.ScreenFader(0.5f, 0f));
        Engine.Run(0.6f);
        Assert.False(plane.activeSelf);
    }
}
