/*
 * Lays out the active RectTransform children of the first active child, the pivot, evenly round a
 * wheel, and turns the pivot to bring one item to the front. Each item is faded, scaled and
 * oriented by its angle from the list's forward. ArrangeItems rebuilds the item lists after any
 * add, remove or show/hide and turns the wheel back to the starting index. MoveForward and
 * MoveBackward start a one-step turn, Select reports the front item, and MoveIn and MoveOut slide
 * and fade the pivot sideways. Update drives both animations, and every move is refused while
 * either one is running.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public sealed class CircularList : MonoBehaviour
{
    /// <summary>
    /// UnityEvent that passes the list, the GameObject of the item at the new or current slot, and
    /// that slot's index, so handlers can be wired in the Inspector.
    /// </summary>
    [Serializable]
    public sealed class CircularListCallback : UnityEngine.Events.UnityEvent<CircularList, GameObject, int> { }

    [Serializable]
    public enum RotationAxis
    {
        X,
        Y,
        Z
    }

    [SerializeField, Tooltip("The rotation axis of the circular list. NOT IMPLEMENTED.")]
    private RotationAxis rotationAxis = RotationAxis.Y;
    /// <summary>
    /// Wrapped by the item count in SetListPosition, so with 4 items a value of 5 selects slot 1.
    /// Every ArrangeItems call, and so every add or remove, turns the list back to this slot.
    /// </summary>
    [SerializeField, Tooltip("The selected list item at start.")]
    private int startingIndex = 0;
    /// <summary>
    /// Measured in unscaled seconds, so a turn still runs while Time.timeScale is 0.
    /// </summary>
    [SerializeField, Tooltip("The time in seconds to move the circular list from an item to the next one.")]
    private float rotationTime = 1.0f;
    /// <summary>
    /// Also unscaled. MoveIn and MoveOut divide their delay by it, so a delay of 0.5 with a time of
    /// 1 starts the lerp at -0.5.
    /// </summary>
    [SerializeField, Tooltip("The time in seconds the circular list needs to enter / exit.")]
    private float inOutExitTime = 1.0f;
    [SerializeField, Range(0.0f, 1.0f), Tooltip("The fading amount applied to unselected items. If equals to 1.0 all items are invisible.")]
    private float fadingFactor = 0.5f;
    [SerializeField, Range(0.0f, 1.0f), Tooltip("The scaling amount applied to unselected items. If equals to 1.0 all items are scaled to 0.")]
    private float scalingFactor = 0.5f;
    [SerializeField, Tooltip("If enabled every item will look to a specific \"Billboard Look At\" transform. If disabled every item will look in the direction of the line from the list pivot to itself.")]
    private bool lookAtPosition = false;
    [SerializeField, Tooltip("The transform every item will look at. If null every item will look directly at the screen.")]
    private UnityEngine.Transform billboardLookAt = null;
    [SerializeField, Tooltip("This game object will be used as a template if a new item is added to the list.")]
    private GameObject itemTemplate = null;
    [SerializeField, Tooltip("Specifies if the list can be rotated or interacted.")]
    private bool isInteractable = true;
    [SerializeField, Tooltip("The overlay color used when the list is interactable.")]
    private Color interactableColor = new Color(1.0f, 1.0f, 1.0f, 1.0f);
    [SerializeField, Tooltip("The overlay color used when the list is not interactable.")]
    private Color notInteractableColor = new Color(0.5f, 0.5f, 0.5f, 1.0f);
    [SerializeField, Tooltip("Callbacks invoked upon selection of an item.")]
    private CircularListCallback onSelect = null;
    [SerializeField, Tooltip("Callbacks invoked each time the list is moved forward.")]
    private CircularListCallback onMoveForward = null;
    [SerializeField, Tooltip("Callbacks invoked each time the list is moved backward.")]
    private CircularListCallback onMoveBackward = null;

    /// <summary>
    /// The first active child found in Awake. Every list item is a child of it: rotating it turns
    /// the whole wheel, and moving it slides the list in or out.
    /// </summary>
    private Transform itemsPivot = null;
    /// <summary>
    /// Holds only the items that have a CanvasGroup, so its indices need not match those of items.
    /// Fading and the enter/exit alpha go through this list alone.
    /// </summary>
    private List<UnityEngine.CanvasGroup> canvasGroups = null;
    /// <summary>
    /// The active RectTransform children of the pivot in sibling order. It is rebuilt by
    /// ArrangeItems, and slot numbers index into it.
    /// </summary>
    private List<RectTransform> items = new List<RectTransform>();
    private RectTransform containerRectTrans = null;
    /// <summary>
    /// Endpoints of the turn that Update lerps between while rotLerpValue is below 1.
    /// </summary>
    private Quaternion startRot;
    private Quaternion endRot;
    /// <summary>
    /// Pivot pose after the first arrangement in Awake, restored by ResetToInitialState.
    /// </summary>
    private Quaternion originalRot;
    /// <summary>
    /// Endpoints of the slide, written to the pivot's localPosition by the lerp in Update.
    /// </summary>
    private Vector3 startPos;
    private Vector3 endPos;
    private Vector3 rotAxis;
    private Vector3 displacementAxis;
    private Vector3 originalPos;
    /// <summary>
    /// Progress of the current turn from 0 to 1, where 1 or more means no turn is running. It can
    /// overshoot 1 on the last frame, which the clamped Quaternion.Lerp absorbs.
    /// </summary>
    private float rotLerpValue = 1.0f;
    /// <summary>
    /// Progress of the slide. It starts negative to hold a delay, during which the clamped lerps
    /// keep the pivot at startPos and the alpha at startAlpha.
    /// </summary>
    private float inOutLerpVal = 1.0f;
    /// <summary>
    /// Index into items of the item at the front.
    /// </summary>
    private int selectedSlot = 0;
    private float startAlpha = 0.0f;
    private float endAlpha = 0.0f;
    /// <summary>
    /// Set by MoveOut. Once the slide is over, Update deactivates the GameObject and then clears
    /// this flag.
    /// </summary>
    private bool disableOnEnd = false;

    /// <summary>
    /// Finds the pivot, builds the lists and lays out the items, then applies the overlay color and
    /// records the resulting pivot pose. ArrangeItems already turns to startingIndex, so the later
    /// SetListPosition call finds selectedSlot equal to the index and makes a full turn of n steps,
    /// ending where it began.
    /// </summary>
    private void Awake()
    {
        //Get objects reference
        Transform thatTrans = transform;
        for (int iChild = 0, nChildren = thatTrans.childCount; iChild < nChildren; ++iChild)
        {
            UnityEngine.Transform child = thatTrans.GetChild(iChild);
            // Only the first active child becomes the pivot, and any later children are ignored.
            if (child.gameObject.activeSelf)
            {
                itemsPivot = child;
                break;
            }
        }


        containerRectTrans = GetComponent<RectTransform>();
        items = new List<RectTransform>(4);
        canvasGroups = new List<CanvasGroup>(4);

        //Initialize
        ArrangeItems();
        SetListPosition(startingIndex);
        // Runs the setter rather than just the field, so each item's Graphic gets the matching
        // overlay color.
        IsInteractable = isInteractable;
        // Captured after the layout and the turn to startingIndex, so a reset returns to that
        // pose.
        originalPos = itemsPivot.localPosition;
        originalRot = itemsPivot.localRotation;
    }

    /// <summary>
    /// The turn takes priority over the slide. No move method starts one while the other runs, so
    /// at most one is active.
    /// </summary>
    private void Update()
    {
        if (rotLerpValue < 1.0f)
        {
            // unscaledDeltaTime keeps the animation going when the game is paused through
            // Time.timeScale.
            rotLerpValue += Time.unscaledDeltaTime / rotationTime;
            itemsPivot.localRotation = Quaternion.Lerp(startRot, endRot, rotLerpValue);
            // Scale, alpha and facing depend on each item's angle, so they are recomputed on every
            // frame of the turn.
            CalculateScale();
            CalculateAlpha();
            CalculateLookAt();
        }
        else if (inOutLerpVal < 1.0f)
        {
            inOutLerpVal += Time.unscaledDeltaTime / inOutExitTime;
            itemsPivot.localPosition = Vector3.Lerp(startPos, endPos, inOutLerpVal);
            CalculateLookAt();
            // During the slide only the shared alpha and the facing change; scale stays as the
            // last turn left it.
            CalculateEnterExit();
        }
        else
        {
            // Runs on every idle frame. SetActive(true) on an active object does nothing, so this
            // only acts after MoveOut asked for deactivation, and Update stops once the object is
            // inactive.
            gameObject.SetActive(!disableOnEnd);
            disableOnEnd = false;
        }
    }

    public bool IsInteractable
    {
        get { return isInteractable; }
        // Colors only the Graphic on each item's root, and only for items currently in the list.
        // Items arranged later keep their own color until this is set again.
        set
        {
            Color overlayColor = value ? interactableColor : notInteractableColor;
            for (int iItem = 0, nItems = items.Count; iItem < nItems; ++iItem)
            {
                UnityEngine.UI.Graphic picture = items[iItem].GetComponent<UnityEngine.UI.Graphic>();
                if (picture)
                {
                    picture.color = overlayColor;
                }
            }

            isInteractable = value;
        }
    }

    public int ItemsCount
    {
        // Counts every child of the pivot, including inactive ones and ones without a
        // RectTransform, so it can differ from the number of items shown.
        get { return itemsPivot.childCount; }
    }

    public bool IsMoving
    {
        // Also true during a MoveIn or MoveOut delay, while inOutLerpVal is still negative.
        get { return inOutLerpVal < 1.0f || rotLerpValue < 1.0f; }
    }

    public int SelectedSlot
    {
        get { return selectedSlot; }
    }

    /// <summary>
    /// Cancels any running animation and puts the pivot back to the pose recorded in Awake, without
    /// rebuilding the item lists. Does nothing if no pivot was found.
    /// </summary>
    public void ResetToInitialState()
    {
        if (itemsPivot != null)
        {
            rotLerpValue = 1.0f;
            inOutLerpVal = 1.0f;
            disableOnEnd = false;
            // Wrapped as SetListPosition wraps it, so a starting index of n or more stays in the list.
            selectedSlot = items.Count > 0 ? startingIndex % items.Count : startingIndex;

            itemsPivot.localPosition = originalPos;
            itemsPivot.localRotation = originalRot;
            CalculateScale();
            CalculateAlpha();
            CalculateLookAt();
        }
    }

    /// <summary>
    /// Makes the list rotate forward, going to the previous item.
    /// </summary>
    public void MoveForward()
    {
        // The list must be enabled, active, interactable, non-empty and idle; otherwise the call
        // is ignored and no callback runs.
        if (enabled && gameObject.activeInHierarchy && isInteractable && items.Count > 0 && rotLerpValue >= 1.0f && inOutLerpVal >= 1.0f)
        {
            rotLerpValue = 0.0f;
            startRot = itemsPivot.localRotation;
            // Turns one step of 360/n degrees about the pivot's local X axis, the same way as a
            // SetListPosition step, which brings the previous item to the front. With 4 items,
            // slot 0 becomes (4 + 0 - 1) % 4 = 3; adding the count first keeps the result
            // non-negative.
            endRot = startRot * Quaternion.Inverse(Quaternion.Euler(360.0f / items.Count, 0.0f, 0.0f));
            selectedSlot = (items.Count + selectedSlot - 1) % items.Count;
            // The callback receives the item that is coming to the front, before the turn has run.
            onMoveForward.Invoke(this, items[selectedSlot].gameObject, selectedSlot);
        }
    }

    /// <summary>
    /// Makes the list rotate backward, going to the next item.
    /// </summary>
    public void MoveBackward()
    {
        if (enabled && gameObject.activeInHierarchy && isInteractable && items.Count > 0 && rotLerpValue >= 1.0f && inOutLerpVal >= 1.0f && inOutLerpVal >= 1.0f)
        {
            rotLerpValue = 0.0f;
            startRot = itemsPivot.localRotation;
            // The opposite step: with 4 items, slot 3 becomes (3 + 1) % 4 = 0.
            endRot = startRot * Quaternion.Euler(360.0f / items.Count, 0.0f, 0.0f);
            selectedSlot = (selectedSlot + 1) % items.Count;
            onMoveBackward.Invoke(this, items[selectedSlot].gameObject, selectedSlot);
        }
    }

    /// <summary>
    /// Select current item
    /// </summary>
    public void Select()
    {
        if (enabled && gameObject.activeInHierarchy && isInteractable && items.Count > 0 && rotLerpValue >= 1.0f && inOutLerpVal >= 1.0f)
        {
            // Reports the item at the front without moving anything.
            onSelect.Invoke(this, items[selectedSlot].gameObject, selectedSlot);
        }
    }

    /// <summary>
    /// Activates the object even when the guard below rejects the slide, so a call during a turn
    /// shows the list without animating it.
    /// </summary>
    public void MoveIn(bool isFromDx, float delay = 0.0f)
    {
        gameObject.SetActive(true);

        if (items.Count > 0 && rotLerpValue >= 1.0f && inOutLerpVal >= 1.0f)
        {
            startAlpha = 0.0f;
            endAlpha = 1.0f;
            // A delay makes the value negative, and Update adds unscaled time until it passes 0
            // before anything moves.
            inOutLerpVal = (-delay / inOutExitTime);
            // rect.x is the left edge relative to the pivot. For a width of 400 with a centered
            // pivot it is -200, so isFromDx true starts 100 units along the container's right and
            // false starts 100 units to the left.
            startPos = containerRectTrans.right * containerRectTrans.rect.x * (isFromDx ? -0.5f : 0.5f);
            endPos = Vector3.zero;
            itemsPivot.localPosition = startPos;
            // Applies the start alpha at once, so items do not show at full alpha during the first
            // frame or the delay.
            CalculateEnterExit();
        }
    }

    /// <summary>
    /// Like MoveIn, this does not check enabled or isInteractable, and it does not activate the
    /// object.
    /// </summary>
    public void MoveOut(bool isFromDx = false, bool disableOnEnd = true, float delay = 0.0f)
    {
        if (items.Count > 0 && rotLerpValue >= 1.0f && inOutLerpVal >= 1.0f)
        {
            startAlpha = 1.0f;
            endAlpha = 0.0f;
            inOutLerpVal = (-delay / inOutExitTime);
            startPos = Vector3.zero;
            // With isFromDx false and a centered 400-wide container, the pivot ends 100 units to
            // the left.
            endPos = startPos + containerRectTrans.right * containerRectTrans.rect.x * (isFromDx ? -0.5f : 0.5f);
            // The parameter shadows the field, hence the this qualifier.
            this.disableOnEnd = disableOnEnd;
            itemsPivot.localPosition = startPos;
            CalculateEnterExit();
        }
    }

    /// <summary>
    /// Turns the pivot step by step to bring the item at index to the front, with no animation and
    /// no callback.
    /// </summary>
    public void SetListPosition(int index)
    {
        if (items.Count == 0)
        {
            return;
        }

        // Wraps indices past the end, so with 4 items an index of 6 becomes 2.
        index %= items.Count;

        Vector3 itemsPivotPos = itemsPivot.position;
        Vector3 rotAxis = -itemsPivot.right;
        // Each step turns the pivot the way the items were laid out, which brings the previous item
        // to the front, so it goes the long way round. With 4 items, moving from 3 to 1 takes 6
        // steps, from 0 to 1 takes 3, and staying on 2 takes a full turn of 4 steps.
        int iterations = items.Count - index + selectedSlot;
        float angle = 360.0f / items.Count;
        for (int i = 0; i < iterations; ++i)
        {
            // Rotating about the pivot's own position only changes its rotation, so the items stay
            // on the same circle.
            itemsPivot.RotateAround(itemsPivotPos, rotAxis, angle);
        }

        CalculateScale();
        CalculateAlpha();
        CalculateLookAt();
        // Set last because the step count above is computed from the previous slot.
        selectedSlot = index;
    }

    /// <summary>
    /// Adds a copy of itemTemplate as the first child.
    /// </summary>
    public GameObject AddItem()
    {
        return AddItem(0);
    }

    public void AddItem(GameObject menuItem)
    {
        AddItem(menuItem, 0);
    }

    public GameObject AddItem(int index)
    {
        // The copy starts at the pivot's position, and ArrangeItems moves it onto the circle.
        GameObject newItem = Instantiate(itemTemplate, itemsPivot.position, Quaternion.identity, itemsPivot);
        // index is a sibling index among all the pivot's children, inactive ones included, not an
        // index into items.
        newItem.transform.SetSiblingIndex(index);
        // Counts items before rearranging, so in a list of 3 the new one is named Item4.
        newItem.name = "Item" + (items.Count + 1);
        // Activated because ArrangeItems skips inactive children, and the template may be
        // inactive.
        newItem.SetActive(true);
        // Rebuilds the layout and turns the list back to startingIndex, so the selection does not
        // follow the new item.
        ArrangeItems();
        return newItem;
    }

    public void AddItem(GameObject menuItem, int index)
    {
        // Reparents the object under the pivot and resets its scale, rotation and position, so the
        // layout alone decides where it goes.
        Transform trans = menuItem.transform;
        trans.SetParent(itemsPivot);
        trans.localScale = Vector3.one;
        trans.rotation = Quaternion.identity;
        trans.position = itemsPivot.position;
        trans.SetSiblingIndex(index);

        menuItem.SetActive(true);

        ArrangeItems();
    }

    public void RemoveItem(int index)
    {
        if (items.Count > 0)
        {
            // index is a child index of the pivot, inactive children included.
            GameObject removeItem = itemsPivot.GetChild(index).gameObject;
            // Destroy takes effect only at the end of the frame, so the item is deactivated first
            // to keep ArrangeItems from counting it.
            removeItem.SetActive(false);
            Destroy(removeItem);
            ArrangeItems();
        }
    }

    public void Clear()
    {
        // Uses the same deactivate-then-destroy order as RemoveItem. Afterwards ArrangeItems finds
        // no active child, so both lists stay empty and the pivot's rotation is left as it was.
        for (int i = 0, count = itemsPivot.childCount; i < count; ++i)
        {
            GameObject currentItem = itemsPivot.GetChild(i).gameObject;
            currentItem.SetActive(false);
            Destroy(currentItem);
        }

        ArrangeItems();
    }

    public void SetItemActive(int index, bool isEnabled)
    {
        // Hidden items drop out of the wheel, the remaining ones are spread evenly again, and the
        // list returns to startingIndex.
        itemsPivot.GetChild(index).gameObject.SetActive(isEnabled);
        ArrangeItems();
    }

    /// <summary>
    /// Puts items on a circle whose diameter equals the container's height. Any running turn is
    /// cancelled because its endpoints no longer match the new layout.
    /// </summary>
    private void ArrangeItems()
    {
        Vector3 originalRot = itemsPivot.localRotation.eulerAngles;
        Vector3 pivotPos = itemsPivot.position;
        Vector3 rotAxis = -itemsPivot.right;
        float radius = containerRectTrans.rect.height * 0.5f;

        rotLerpValue = 1.0f;
        items.Clear();
        canvasGroups.Clear();

        for (int i = 0, count = itemsPivot.childCount; i < count; ++i)
        {
            // Children that are inactive or not RectTransforms are left out. An item without a
            // CanvasGroup is still placed and scaled but never faded.
            RectTransform child = itemsPivot.GetChild(i) as RectTransform;
            if (child && child.gameObject.activeSelf)
            {
                items.Add(child);
                CanvasGroup childCanvasGroup = child.GetComponent<CanvasGroup>();
                if (childCanvasGroup)
                {
                    canvasGroups.Add(childCanvasGroup);
                }
            }
        }

        //Rearrange items
        if (items.Count > 0)
        {
            float angle = 360.0f / items.Count;

            for (int i = 0; i < items.Count; ++i)
            {
                RectTransform currentItem = items[i];
                // Each item starts at -radius on the pivot's local Z and is swung round the
                // pivot's X axis by i steps; with 4 items that is 0, 90, 180 and 270 degrees.
                currentItem.localPosition = Vector3.forward * -radius;
                currentItem.RotateAround(pivotPos, rotAxis, angle * i);
            }

            // Clears the X rotation so the items just arranged line up with slot 0, which is then
            // the selected one; the Y and Z rotations are kept.
            itemsPivot.localRotation = Quaternion.Euler(0.0f, originalRot.y, originalRot.z);
            // With slot 0 in front, SetListPosition takes n - startingIndex steps, so 4 items and
            // a starting index of 1 give three steps.
            selectedSlot = 0;
            CalculateScale();
            CalculateAlpha();
            CalculateLookAt();
            SetListPosition(startingIndex);
        }
    }

    /// <summary>
    /// Alpha falls linearly with the angle between the list's forward and the direction from the
    /// item to the pivot, reaching 0 at 180 * (1 - fadingFactor) degrees. With the default 0.5 the
    /// threshold is 90: the front item at 0 degrees gets 1, an item 60 degrees away gets about
    /// 0.33, and anything at 90 or more gets 0, since InverseLerp clamps.
    /// </summary>
    private void CalculateAlpha()
    {
        if (fadingFactor > 0.0f)
        {
            Vector3 forward = containerRectTrans.forward;
            Vector3 displacement;
            float thresholdAngle = 180.0f - (180.0f * fadingFactor);
            for (int iItem = 0, nItems = canvasGroups.Count; iItem < nItems; ++iItem)
            {
                displacement = (itemsPivot.position - canvasGroups[iItem].transform.position).normalized;
                canvasGroups[iItem].alpha = Mathf.InverseLerp(thresholdAngle, 0.0f, Vector3.Angle(forward, displacement));
            }
        }
        else
        {
            // At a factor of 0, every item with a CanvasGroup is fully opaque.
            for (int iItem = 0, nItems = canvasGroups.Count; iItem < nItems; ++iItem)
            {
                canvasGroups[iItem].alpha = 1.0f;
            }
        }
    }

    /// <summary>
    /// Uses the same angle rule as CalculateAlpha, with scalingFactor setting the threshold. The
    /// result is a uniform scale on every item, with or without a CanvasGroup, and items past the
    /// threshold are scaled to 0.
    /// </summary>
    private void CalculateScale()
    {
        if (scalingFactor > 0.0f)
        {
            Vector3 listForward = containerRectTrans.forward;
            Vector3 displacement;
            float thresholdAngle = 180.0f - (180.0f * scalingFactor);
            for (int iItem = 0, nItems = items.Count; iItem < nItems; ++iItem)
            {
                displacement = (itemsPivot.position - items[iItem].position).normalized;
                items[iItem].localScale = Vector3.one * Mathf.InverseLerp(thresholdAngle, 0.0f, Vector3.Angle(listForward, displacement));
            }
        }
        else
        {
            for (int iItem = 0, nItems = items.Count; iItem < nItems; ++iItem)
            {
                items[iItem].localScale = Vector3.one;
            }
        }
    }

    /// <summary>
    /// Overwrites each item's world rotation every time it runs, so the pivot's turn moves items
    /// round the circle without their facing following the pivot's rotation.
    /// </summary>
    private void CalculateLookAt()
    {
        for (int iItem = 0; iItem < items.Count; ++iItem)
        {
            Transform curItemTrans = items[iItem].transform;
            if (lookAtPosition)
            {
                if (billboardLookAt != null)
                {
                    curItemTrans.LookAt(billboardLookAt);
                }
                else
                {
                    // Without a target, each item takes the identity world rotation.
                    curItemTrans.rotation = Quaternion.identity;
                }
            }
            else
            {
                // Points each item's forward axis at the pivot, so items face inward along the
                // circle's radius.
                curItemTrans.rotation = Quaternion.LookRotation(itemsPivot.position - curItemTrans.position);
            }
        }
    }

    private void CalculateEnterExit()
    {
        // Overrides the angle-based alpha for the whole slide-in or slide-out; every item gets the
        // same alpha. Once a slide-in ends, the angle-based alpha is back.
        float alpha = Mathf.Lerp(startAlpha, endAlpha, inOutLerpVal);
        for (int iItem = 0, nItems = canvasGroups.Count; iItem < nItems; ++iItem)
        {
            canvasGroups[iItem].alpha = alpha;
        }

        if (inOutLerpVal >= 1.0f && endAlpha > 0.0f)
        {
            CalculateAlpha();
        }
    }
}
