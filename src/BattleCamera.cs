/*
 * Drives a camera that orbits a focus point, with yaw, pitch and distance held in one vector.
 * Pointer input from Poll, or from direct Press, Move, Release and Zoom calls, edits the target
 * vector. Tick then eases both the pose and the focus point toward their targets each frame, and
 * Apply places the camera from them. An entrance blend and an impact shake are layered on only
 * inside Apply. A single click is held back until the double-click window closes, and Tick reports
 * it afterwards.
 */
namespace Valrerex;

using UnityEngine;

internal sealed class BattleCamera
{
    const float homeDistance = 19.7f, doubleClick = .32f;
    readonly Camera view;
    /// <summary>
    /// The x, y and z components of pose and target are yaw in degrees, pitch in degrees, and
    /// distance from the focus point.
    /// </summary>
    Vector3 pose = new(0, BattleCamera.homePitch, homeDistance), target;
    Vector2 press, last, clickPoint;
    int held = -1, lastButton = -1;
    float lastClick, impactAt = -10, entranceAt = -1;
    bool dragged;
    Vector3 gaze = BattleCamera.pivot, look = BattleCamera.pivot;

    internal const float homePitch = 39;
    internal static readonly Vector3 pivot = new(0, .2f, -.57f);
    internal int Reviewing { get; private set; } = -1;

    /// <summary>
    /// Returns a vertical field of view, never below 31.5 degrees, that keeps an offset arena point
    /// inside the screen width left after the HUD margin. The point's sideways offset is divided by
    /// its depth along the home view axis.
    /// </summary>
    internal static float FramingAngle(float aspect)
    {
        float margin = 148 * BattleHud.HudScale(aspect, 1);
        float visibleHalf = aspect * .5f - margin;
        Vector3 axis = Quaternion.Euler(BattleCamera.homePitch, 0, 0) * Vector3.forward;
        Vector3 point = Arena.Point(13) + new Vector3(.58f, 0, -.58f);
        float depth = BattleCamera.homeDistance + Vector3.Dot(point - BattleCamera.pivot, axis);
        return Mathf.Max(31.5f, 2 * Mathf.Atan(point.x / (2 * visibleHalf * depth)) * Mathf.Rad2Deg);
    }

    /// <summary>
    /// Repeated calls within the 0.1 second shake are ignored, so the shake is not restarted
    /// mid-cycle.
    /// </summary>
    internal void DeadeyeImpact()
    {
        if (Time.unscaledTime - impactAt >= .1f)
            impactAt = Time.unscaledTime;
    }

    internal Vector3 ImpactOffset { get; private set; }

    public BattleCamera(Camera camera)
    {
        view = camera;
        target = pose;
        Apply();
    }

    /// <summary>
    /// Rises from 0 to 1 over 2.19 real seconds, and reads 1 when no entrance is running.
    /// </summary>
    internal float Entrance =>
        entranceAt < 0 ? 1 : Mathf.Clamp01((Time.realtimeSinceStartup - entranceAt) / 2.19f);

    internal void BeginEntrance()
    {
        entranceAt = Time.realtimeSinceStartup;
        Apply();
    }

    internal void FinishEntrance()
    {
        if (entranceAt < 0)
            return;
        entranceAt = -1;
        Apply();
    }

    /// <summary>
    /// Drops the held button and any pending click, so the click that selected a unit can't count
    /// toward a double click.
    /// </summary>
    internal void ConsumeInspectionClick()
    {
        held = lastButton = -1;
        dragged = false;
    }

    internal void FramePiece(int id, Vector3 anchor, float height, int facing)
    {
        bool changed = Reviewing != id;
        Reviewing = id;
        look = anchor + Vector3.up * (height * .46f);
        if (changed) {
            // Distance makes height plus 0.24 span the view; with a 60 degree field of view and
            // height 1.76, this gives 2 / (0.95 × 0.577) ≈ 3.65.
            float side = (height + .24f) / (.95f * Mathf.Tan(.5f * view.fieldOfView * Mathf.Deg2Rad));
            float distance = Mathf.Clamp(side, 3.2f, 6.15f);
            target = new(facing > 0 ? -52 : 52, 20, distance);
            ConsumeInspectionClick();
        }
    }

    internal void ResetView(bool snap = false)
    {
        held = lastButton = -1;
        dragged = false;
        Reviewing = -1;
        look = BattleCamera.pivot;
        target = new(0, BattleCamera.homePitch, homeDistance);
        if (snap) {
            gaze = BattleCamera.pivot;
            pose = target;
            Apply();
        }
    }

    internal void Press(int button, Vector2 point)
    {
        if (held >= 0)
            return;
        held = button;
        press = last = point;
        dragged = false;
    }

    internal void Move(Vector2 point)
    {
        if (held < 0)
            return;
        // Movement under 5 pixels (25 squared) from the press point stays a click, not a drag.
        if (!dragged && (point - press).sqrMagnitude < 25f)
            return;
        dragged = true;
        lastButton = -1;
        if (held == 1) {
            // Scales pixel motion to a 720-pixel-high screen, so orbit speed does not depend on
            // resolution; only the right button orbits.
            Vector2 delta = (point - last) * (720f / Mathf.Max(1, Screen.height));
            float pan = target.x + delta.x * .23f;
            target.x = Reviewing >= 0 ? pan : Mathf.Clamp(pan, -40, 40);
            target.y = Mathf.Clamp(target.y - delta.y * .19f, Reviewing >= 0 ? 12 : 28, 68);
        }

        last = point;
    }

    internal void Release(int button, Vector2 point, float now)
    {
        if (held != button)
            return;
        // Applies the final pointer position first, so a fast release can still count as a drag.
        Move(point);
        held = -1;
        if (dragged)
            return;
        // A second click of the same button within 0.32 seconds and 8 pixels resets the view.
        if (button == lastButton && now - lastClick <= doubleClick && (point - clickPoint).sqrMagnitude <= 64f) {
            ResetView();
            return;
        }

        lastButton = button;
        lastClick = now;
        clickPoint = point;
    }

    internal void Zoom(float wheel)
    {
        // Zoom is multiplicative: one wheel step from 19.7 gives about 17.9.
        float distance = target.z * Mathf.Exp(-wheel * .095f);
        target.z = Reviewing >= 0 ? Mathf.Clamp(distance, 2.3f, 10) : Mathf.Clamp(distance, 13.4f, 26);
    }

    internal bool Tick(float now, float delta)
    {
        bool focusChange = look != gaze;
        // Frame-rate independent smoothing; it runs at half speed while the focus point is still
        // moving.
        float t = 1 - Mathf.Exp(-(focusChange ? 7 : 14) * delta);
        gaze = Vector3.Lerp(gaze, look, t);
        if ((gaze - look).sqrMagnitude < 1e-6f)
            gaze = look;
        pose = Vector3.Lerp(pose, target, t);
        if ((pose - target).sqrMagnitude < 1e-5f)
            pose = target;
        Apply();
        // Only after the double-click window closes is a pending single click consumed; true means
        // it was a right click.
        if (lastButton < 0 || now - lastClick <= doubleClick)
            return false;
        bool right = lastButton == 1;
        lastButton = -1;
        return right;
    }

    static readonly int[] buttons = { 1, 2 };

    public bool Dragging => held == 1 && dragged;

    public bool Poll(bool blocked, bool overHud)
    {
        Vector2 point = Input.mousePosition;

        if (entranceAt >= 0
         && (Entrance >= 1 || Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2)
          || Input.mouseScrollDelta.y != 0 || Input.GetKeyDown(KeyCode.Escape)))
            FinishEntrance();

        if (blocked || !Application.isFocused) {
            held = -1;
            lastButton = -1;
        } else {
            foreach (int button in BattleCamera.buttons) {
                if (!overHud && Input.GetMouseButtonDown(button))
                    Press(button, point);
                // Releases are handled even over the HUD, so a drag that ends there still lets go.
                if (Input.GetMouseButtonUp(button))
                    Release(button, point, Time.unscaledTime);
            }
            Move(point);
            if (!overHud && Input.mouseScrollDelta.y != 0)
                Zoom(Input.mouseScrollDelta.y);
        }

        return Tick(Time.unscaledTime, Time.unscaledDeltaTime);
    }

    void Apply()
    {
        Vector3 angles = pose;
        if (entranceAt >= 0) {
            float x = Entrance, inverse = 1 - x;
            // Ease-out curve from 0 to 1 that never exceeds 1; at x = 0.5 it gives 1 − 0.25 × 1.34
            // = 0.665.
            float eased = 1 - inverse * inverse * (1 + .68f * x);
            angles = Vector3.LerpUnclamped(new Vector3(-23, 24, 12.85f), pose, eased);
        }

        Quaternion rotation = Quaternion.Euler(angles.y, angles.x, 0);
        float t = Mathf.Clamp01((Time.unscaledTime - impactAt) / .1f);
        // One sine cycle along the camera's up axis, fading to zero over 0.1 seconds; impactAt
        // starts at −10, so there is no offset at first.
        ImpactOffset = rotation * Vector3.up * (.018f * Mathf.Sin(t * Mathf.PI * 2) * (1 - t));
        view.transform.SetPositionAndRotation(gaze - rotation * Vector3.forward * angles.z + ImpactOffset, rotation);
    }
}
