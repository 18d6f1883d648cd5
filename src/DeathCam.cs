using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace LannoDor
{
    /// <summary>
    /// The camera after a death. The vanilla flow is backwards: KillPlayer sets
    /// isPlayerDead this frame and SetSpectateCameraToGameOverMode runs the same
    /// frame (it sits in SpawnDeadBody after DeadBodyInfo.Awake), so the whole
    /// body leg of the clip is torn down before it records.
    ///
    /// Hold the body camera first. When it starts, lock vanilla game-over camera,
    /// interface, and input down while the clip can play. Normal mode replays the
    /// original player corpse camera. First-person mode follows the detached head
    /// or the nearest rigged bodyPart, a spawned head gib, or a self-simulated
    /// thrown head when neither exists. Local only: spectators keep following
    /// whoever's alive.
    /// </summary>
    [HarmonyPatch]
    internal static class DeathCam
    {
        private const float PosSmooth = 16f;
        private const float RotSmooth = 6.5f;
        private const float MaxRollDeg = 55f;
        internal const float BodyHoldSeconds = 1.8f;
        internal const float MaxDuration = 2.4f;

        private static bool _fpActive; // we own the camera this frame
        private static bool _holdingBody; // keep normal death camera before defaulting to first-person
        private static bool _deferredGameOver; // vanilla asked for game-over cam; replay after hold
        private static bool _replayingGameOver; // allow vanilla game-over through our guard
        private static bool _useFallback; // no usable head anywhere: sky-chase camera
        /// <summary>
        /// Set once per hold on the first gib-branch frame. End clears it.
        /// </summary>
        private static bool _gibPhysicsInit;
        private static float _startedAt;
        private static float _until; // unscaled time the last suppression line was set
        private static float _gibShake; // decays after impacts
        private static float _lastSimAt;
        private static CauseOfDeath _cause;
        private static DeadBodyInfo _body;
        private static Transform _head; // follow target while it still exists
        // Last spawned head gib (has a Rigidbody).
        private static Transform _gibHead;
        private const float HeadRadius = 0.14f;
        private const float Gravity = 14.5f;
        private static Vector3 _localPos; // follow offset, head-local
        private static Quaternion _localRot = Quaternion.identity;
        private static float _fov = 66f;
        private static Vector3 _curPos; // smoothed output
        private static Quaternion _curRot = Quaternion.identity;
        private static Vector3 _fallbackOrigin; // where we were killed (eye height)
        private static readonly List<(Renderer r, ShadowCastingMode mode)> Hidden = new List<(Renderer, ShadowCastingMode)>();

        // KillPlayer's own velocity parameter (same spot the vanilla SpectateCameraTarget
        // factory reads it), not the rigidbody: in vanilla the rigidbody is usually
        // still a standing kinematic controller by the time we postfix.
        private static Vector3 _deathVelocity;

        // Self-simulated gib head, used when no spawned head gib is found.
        private static Vector3 _gibPos;
        private static Quaternion _gibRot = Quaternion.identity;
        private static Vector3 _gibVel;
        private static Vector3 _gibAngVel;
        private static bool _gibGrounded;

        /// <summary>
        /// Ends at MaxDuration no matter what. Before _until it holds outright, and between the two
        /// it holds only while a death tail plays. Example: start 10.0, _until 11.8, hard stop at
        /// 12.4.
        /// </summary>
        private static bool StillHolding(PlayerControllerB local)
        {
            if (!_holdingBody || local == null) return false;

            float now = Time.unscaledTime;
            if (now - _startedAt >= MaxDuration) return false;
            if (now < _until) return true;

            // Past the initial line but a tail is still playing the body.
            if (Clips.HasDeathTail) return true;
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerControllerB), "KillPlayer")]
        private static void BeforeDeath(PlayerControllerB __instance, out PreState __state)
        {
            // Watch stays false on every early return, so the postfix does nothing.
            __state = default;

            if (Settings.DeathCamera.Value == DeathCamMode.Vanilla) return;
            // Skips a repeated KillPlayer on a player who is already dead.
            if (__instance == null || !__instance.IsOwner || __instance.isPlayerDead) return;
            if (__instance != Store.LocalPlayer) return; // spectating: nothing for us to hold

            Camera cam = __instance.gameplayCamera;
            if (cam == null) return;

            // Read before KillPlayer moves the camera.
            __state = new PreState { Watch = true, Pos = cam.transform.position, Rot = cam.transform.rotation, Fov = cam.fieldOfView };

            _startedAt = Time.unscaledTime;
            // Starting the hold in the prefix is what makes BeforeGameOverCam defer the game-over
            // call that KillPlayer makes before our postfix runs.
            _until = _startedAt + BodyHoldSeconds; // hard ceiling while death tails are still playing
            _holdingBody = true;
            _deferredGameOver = false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlayerControllerB), "KillPlayer")]
        private static void AfterDeath(PlayerControllerB __instance, Vector3 bodyVelocity, CauseOfDeath causeOfDeath, PreState __state)
        {
            if (!__state.Watch) return;
            // KillPlayer may return without killing. End drops the hold the prefix started.
            if (__instance == null || !__instance.isPlayerDead) { End(); return; }

            DeadBodyInfo body = __instance.deadBody;
            bool bodyOk = IsBodyUsable(body);

            // Position the vanilla corpse camera wherever the death just happened.
            // KillPlayer and SetSpectateCameraToGameOverMode both ran this same
            // frame (the game-over call is inside SpawnDeadBody), so without this
            // SpectateCamera.Update keeps following a target that was moved to
            // y=1000 in the same frame: the later writer wins.
            //
            // Do not fire the game-over camera here. It replaces spectateCamera,
            // re-enables the camera/UI/input, and clears shipLeaveAnimationEmission.
            // Keep it deferred until our normal or first-person body-hold camera
            // releases; otherwise both cameras can end up live and the game would
            // see the player as alive after all.
            StartOfRound sor = StartOfRound.Instance;
            // Read the flag before End clears it. The game-over call inside KillPlayer already hit
            // BeforeGameOverCam, because the prefix had set _holdingBody, so this flag may already
            // say vanilla asked for game-over.
            bool deferredNow = _deferredGameOver;
            if (sor != null && sor.overrideSpectateCamera)
            {
                deferredNow = true;
                // The flag lets this call through our own prefix whatever its argument.
                _replayingGameOver = true;
                try { sor.SetSpectateCameraToGameOverMode(false, __instance); }
                finally { _replayingGameOver = false; }
            }

            // Clears any earlier hold and restores its hidden renderers before the new values are
            // set.
            End();
            _body = bodyOk ? body : null;
            _cause = causeOfDeath;
            _deathVelocity = bodyVelocity;
            _startedAt = Time.unscaledTime;
            _lastSimAt = _startedAt;
            _until = _startedAt + BodyHoldSeconds; // hard ceiling while death tails are still playing
            _holdingBody = true;
            _deferredGameOver = deferredNow;
            // A field of view of 10 or less is not used, and 66 is used instead.
            _fov = __state.Fov > 10f ? __state.Fov : 66f;
            _curPos = __state.Pos;
            _curRot = __state.Rot;
            _fallbackOrigin = __state.Pos;

            // Nothing else may leave the game-over cutscene early: the camera rig
            // treats 0 as over (SpectateCamera.LateUpdate switches target back to
            // the pivot), and FirstPersonItemGrab only opens item-drop UI in that
            // state. The clip player releases the raised value.
            if (__instance.isInGameOverAnimation < BodyHoldSeconds) __instance.isInGameOverAnimation = BodyHoldSeconds;

            bool fp = Settings.DeathCamera.Value == DeathCamMode.FirstPerson;
            Plugin.Log.LogInfo($"DeathCam: holding {Settings.DeathCamera.Value} for {BodyHoldSeconds:0.0}s (body={bodyOk}, cause={causeOfDeath}, deferredGameOver={_deferredGameOver})");

            if (!fp)
            {
                // With no body, the pivot is moved back to the death spot.
                if (!bodyOk && __instance.spectateCameraPivot != null)
                    __instance.spectateCameraPivot.position = __state.Pos;
                return;
            }

            Transform head = bodyOk ? FindHead(body, __state.Pos) : null;
            _head = head;
            _useFallback = head == null;

            if (head != null)
            {
                // Converts the pre-death eye point into head space so the camera moves with the
                // head.
                Vector3 off = head.InverseTransformPoint(__state.Pos);
                // Anchor at the neck, not wherever the viewer's eyes sat when it
                // died. Gravity tilts the head over back there otherwise.
                if (off.magnitude > 0.3f) off = off.normalized * 0.3f;
                _localPos = off;
                // Keeps the pre-death look direction relative to the head.
                _localRot = Quaternion.Inverse(head.rotation) * __state.Rot;

                // The corpse's own geometry fills the frame from inside the head.
                // Hide it for the duration. End restores the shadow modes.
                foreach (Renderer r in body.GetComponentsInChildren<Renderer>(true))
                {
                    // Particle renderers are left alone.
                    if (r == null || r is ParticleSystemRenderer) continue;
                    Hidden.Add((r, r.shadowCastingMode));
                    // ShadowsOnly hides the mesh but keeps its shadow. The old mode is saved for
                    // End.
                    r.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
                }
            }

            _fpActive = true;
            ApplyCamera(instant: true);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(StartOfRound), "SetSpectateCameraToGameOverMode")]
        private static bool BeforeGameOverCam(bool enableGameOver)
        {
            // Calls that disable game-over always pass. The guard only blocks enabling while our
            // hold lasts.
            if (_replayingGameOver || !enableGameOver) return true;
            if (!StillHolding(Store.LocalPlayer)) return true; // nothing of ours holding, pass through

            _deferredGameOver = true;
            // Skips vanilla. The game-over call is replayed when the hold ends.
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)] // our camera must win over SpectateCamera.LateUpdate's follow
        [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
        private static void AfterLateUpdate(PlayerControllerB __instance)
        {
            // Only the local player's LateUpdate drives the hold.
            if (!_holdingBody || __instance != Store.LocalPlayer) return;

            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || !__instance.isPlayerDead || !StillHolding(__instance))
            {
                // Deferred camera becomes real when our hold lets go of it.
                bool replayGameOver = _deferredGameOver && sor != null && sor.allPlayersDead
                    && __instance != null && __instance.isPlayerDead;
                // End runs first so _holdingBody is false and the hidden renderers get their
                // shadow modes back before vanilla takes the camera.
                End();
                if (replayGameOver)
                {
                    _replayingGameOver = true;
                    try { sor.SetSpectateCameraToGameOverMode(true, null); }
                    finally { _replayingGameOver = false; }
                }

                return;
            }

            // Something in PlayerControllerB.LateUpdate (vanilla starts the
            // game-over UI/cam at ~0.44s, and anything that calls
            // SetSpectateCameraToGameOverMode(true) itself) zeroes
            // isInGameOverAnimation, which enables the 30s "Press space to
            // force quit" text, lets FirstPersonItemGrab open item-drop UI,
            // and clears shipLeaveAnimationEmission. Re-assert it after vanilla
            // so the game stays in death state until our own timer releases it.
            if (__instance.isInGameOverAnimation < 0.25f) __instance.isInGameOverAnimation = 0.25f;

            // If the game-over camera rig got switched back on anyway (same
            // zero-write does it, via SpectateCamera.LateUpdate), defer again.
            if (sor.overrideSpectateCamera)
            {
                _deferredGameOver = true;
                _replayingGameOver = true;
                try { sor.SetSpectateCameraToGameOverMode(false, __instance); }
                finally { _replayingGameOver = false; }
            }

            if (_fpActive)
            {
                ApplyCamera(instant: false);
                return;
            }

            // Normal mode without a usable body: look down at the death spot
            // from behind and above.
            if (!IsBodyUsable(_body) && sor.spectateCamera != null)
            {
                // In normal mode _curRot is still the pre-death view rotation. The camera sits 1.6
                // m back along it and 0.5 m up, and looks 0.35 m below the eye point.
                sor.spectateCamera.transform.position = _fallbackOrigin - (_curRot * Vector3.forward) * 1.6f + Vector3.up * 0.5f;
                sor.spectateCamera.transform.LookAt(_fallbackOrigin - Vector3.up * 0.35f);
            }
        }

        // Drive the camera right away, in the same frame a gib is applied,
        // instead of waiting for the next LateUpdate.
        internal static void SyncNow()
        {
            // Does nothing unless a first-person hold is running.
            if (_fpActive && _holdingBody) ApplyCamera(instant: false);
        }

        private static bool IsBodyUsable(DeadBodyInfo body)
        {
            if (body == null || !body.gameObject.activeInHierarchy) return false;
            // A corpse shrunk to zero is not a camera subject.
            return body.transform.localScale.sqrMagnitude > 0.01f;
        }

        private static void ApplyCamera(bool instant)
        {
            StartOfRound sor = StartOfRound.Instance;
            Camera cam = sor != null ? sor.spectateCamera : null;
            if (cam == null) return;

            float now = Time.unscaledTime;
            // Capped at 0.08 s so a frame hitch can't jump the smoothing or the simulation. An
            // instant call gives 0, which makes StepGibHead a no-op.
            float dt = instant ? 0f : Mathf.Clamp(now - _lastSimAt, 0f, 0.08f);
            _lastSimAt = now;

            Vector3 targetPos;
            Quaternion targetRot;
            if (!_useFallback
                && IsBodyUsable(_body)
                && _head != null && _head.gameObject.activeInHierarchy)
            {
                // Only while the original head is still alive and visible;
                // otherwise the gib-follow branch below owns the camera.
                // Eye sits a hair above head origin.
                Vector3 follow = _head.TransformPoint(_localPos) + Vector3.up * 0.06f;
                Quaternion liveRot = _head.rotation * _localRot;

                // The plane of the face is a better horizon than the head's own +Y.
                Vector3 faceFwd = liveRot * Vector3.forward;
                // Pulls the head's up 45% of the way toward world up.
                Vector3 upTarget = Vector3.Slerp(liveRot * Vector3.up, Vector3.up, 0.45f).normalized;
                Quaternion faceRot = faceFwd.sqrMagnitude > 0.001f
                    ? Quaternion.LookRotation(faceFwd, upTarget.sqrMagnitude > 0.001f ? upTarget : Vector3.up)
                    : liveRot;

                // But not past the roll limit: clamp the roll so the frame doesn't spin.
                Vector3 ea = faceRot.eulerAngles;
                // eulerAngles gives 0..360. Mapped to -180..180, so 300 becomes -60, which is then
                // clamped to -55.
                float roll = ea.z > 180f ? ea.z - 360f : ea.z;
                if (Mathf.Abs(roll) > MaxRollDeg)
                    faceRot = Quaternion.Euler(ea.x, ea.y, Mathf.Clamp(roll, -MaxRollDeg, MaxRollDeg));

                if (instant)
                {
                    _curPos = follow;
                    _curRot = faceRot;
                }
                else
                {
                    // Exponential smoothing that doesn't depend on frame rate. At 60 fps with
                    // PosSmooth 16, each frame covers 1 - exp(-0.267), about 23% of the gap.
                    _curPos = Vector3.Lerp(_curPos, follow, 1f - Mathf.Exp(-PosSmooth * dt));
                    _curRot = Quaternion.Slerp(_curRot, faceRot, 1f - Mathf.Exp(-RotSmooth * dt));
                }
            }
            else
            {
                // Deer or other gib body (or a dead body whose head was destroyed):
                // the detached head carries a Rigidbody.

                if (!_gibPhysicsInit) InitGibHead();

                // Only searched again in the first 0.28 s of the hold.
                if (_gibHead == null && now - _startedAt < 0.28f)
                {
                    // Deer/gib deaths can spawn a little after our hold begins.
                    _gibHead = FindSpawnedHeadGib(_fallbackOrigin);
                    if (_gibHead != null) HideGibMesh(_gibHead);
                }

                if (_gibHead != null && _gibHead.gameObject.activeInHierarchy)
                {
                    // Follow the spawned head gib's transform, smoothed.
                    targetPos = _gibHead.position + Vector3.up * 0.05f;
                    targetRot = _gibHead.rotation;

                    // The floor of 0.016 keeps a zero-dt call moving. At that dt the position
                    // covers 1 - exp(-0.352), about 30% of the gap.
                    _curPos = Vector3.Lerp(_curPos, targetPos, 1f - Mathf.Exp(-22f * Mathf.Max(dt, 0.016f)));
                    _curRot = Quaternion.Slerp(_curRot, targetRot, 1f - Mathf.Exp(-12f * Mathf.Max(dt, 0.016f)));
                }
                else
                {
                    StepGibHead(dt);
                    _curPos = _gibPos;
                    _curRot = _gibRot;
                }
            }

            Vector3 outPos = _curPos;
            Quaternion outRot = _curRot;
            if (_gibShake > 0.005f)
            {
                // Falls 3.4 per second, so a full shake of 1 is gone in about 0.29 s. Squaring it
                // makes the tail fade faster.
                _gibShake = Mathf.Max(0f, _gibShake - dt * 3.4f);
                float s = _gibShake * _gibShake;
                outPos += UnityEngine.Random.insideUnitSphere * (0.07f * s);
                outRot *= Quaternion.Euler(
                    UnityEngine.Random.Range(-10f, 10f) * s,
                    UnityEngine.Random.Range(-10f, 10f) * s,
                    UnityEngine.Random.Range(-14f, 14f) * s);
            }

            cam.transform.position = outPos;
            cam.transform.rotation = outRot;
            cam.fieldOfView = _fov;
        }

        private static void InitGibHead()
        {
            _gibPhysicsInit = true;
            _gibGrounded = false;
            // The simulated head starts from the current camera pose.
            _gibPos = _curPos;
            _gibRot = _curRot;
            _gibShake = 1f;

            _gibHead = FindSpawnedHeadGib(_curPos);
            if (_gibHead != null)
            {
                HideGibMesh(_gibHead);
                return;
            }

            Vector3 flat = new Vector3(_deathVelocity.x, 0f, _deathVelocity.z);
            Vector3 throwDir;
            // A horizontal speed under about 1.22 m/s gives a random heading at 3.6 to 6 m/s.
            if (flat.sqrMagnitude < 1.5f)
            {
                float a = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
                throwDir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * UnityEngine.Random.Range(3.6f, 6f);
            }
            else
            {
                // Example: a horizontal speed of 12 becomes 10.2, is clamped to 8.5, then gets up
                // to 1.4 of jitter on each axis.
                throwDir = Vector3.ClampMagnitude(flat * 0.85f, 8.5f)
                    + new Vector3(UnityEngine.Random.Range(-1.4f, 1.4f), 0f, UnityEngine.Random.Range(-1.4f, 1.4f));
            }

            bool explosive = _cause == CauseOfDeath.Blast || _cause == CauseOfDeath.Fan
                || _cause == CauseOfDeath.Crushing || _deathVelocity.magnitude > 4f;
            float up = explosive ? UnityEngine.Random.Range(3.4f, 5.4f) : UnityEngine.Random.Range(2.2f, 3.8f);
            // Example: a death y velocity of -10 with up 3 gives -1.5, which is clamped up to 2.
            _gibVel = throwDir + Vector3.up * Mathf.Clamp(_deathVelocity.y * 0.45f + up, 2f, 6.2f);

            float spinY = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            float spinX = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            float spinZ = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            _gibAngVel = new Vector3(
                spinX * UnityEngine.Random.Range(125f, 230f),
                spinY * UnityEngine.Random.Range(160f, 310f),
                spinZ * UnityEngine.Random.Range(140f, 260f));
        }

        private static void StepGibHead(float dt)
        {
            // A zero or tiny dt leaves the state unchanged.
            if (dt <= 0.0001f) return;

            StartOfRound sor = StartOfRound.Instance;
            // When there is no StartOfRound, the cast hits every layer.
            int mask = sor != null ? sor.collidersAndRoomMaskAndDefault : ~0;
            // Substeps of at most 0.02 s, four at most. A dt of 0.08 gives 4 steps of 0.02, and
            // 0.05 gives 3 of about 0.0167.
            int steps = Mathf.Clamp(Mathf.CeilToInt(dt / 0.02f), 1, 4);
            float sub = dt / steps;

            for (int step = 0; step < steps; step++)
            {
                _gibVel.y -= Gravity * sub;

                Vector3 motion = _gibVel * sub;
                float dist = motion.magnitude;
                if (dist > 0.0005f)
                {
                    if (Physics.SphereCast(_gibPos, HeadRadius, motion / dist, out RaycastHit hit,
                            dist + 0.01f, mask, QueryTriggerInteraction.Ignore))
                    {
                        // Sits 6 mm off the surface so the next cast doesn't start inside it.
                        _gibPos = hit.point + hit.normal * (HeadRadius + 0.006f);

                        float impact = Vector3.Dot(_gibVel, hit.normal);
                        Vector3 normalVel = hit.normal * impact;
                        Vector3 tangentVel = _gibVel - normalVel;

                        // A normal with y above 0.65 is a surface tilted less than about 49
                        // degrees, and it counts as floor.
                        bool floor = hit.normal.y > 0.65f;
                        float bounce = floor ? 0.36f : 0.45f;
                        float slide = floor ? 0.58f : 0.8f;

                        if (Mathf.Abs(impact) > 1.2f)
                        {
                            // Example: an impact of 7 or more gives the 0.55 shake cap.
                            _gibShake = Mathf.Max(_gibShake, Mathf.Clamp01(Mathf.Abs(impact) / 7f) * 0.55f);
                            _gibAngVel += new Vector3(
                                UnityEngine.Random.Range(-110f, 110f),
                                UnityEngine.Random.Range(-130f, 130f),
                                UnityEngine.Random.Range(-120f, 120f)) * Mathf.Clamp01(Mathf.Abs(impact) / 6f);
                        }

                        // Normal speed at or under 0.75 is cancelled with no bounce, so the head
                        // comes to rest.
                        _gibVel = tangentVel * slide - normalVel * (Mathf.Abs(impact) > 0.75f ? bounce : 0f);
                        if (floor && Mathf.Abs(_gibVel.y) < 0.35f) _gibGrounded = true;
                    }
                    else
                    {
                        _gibPos += motion;
                        // Only a clear upward speed lifts it off the ground.
                        if (_gibVel.y > 0.5f) _gibGrounded = false;
                    }
                }

                _gibRot *= Quaternion.Euler(_gibAngVel * sub);

                float damp = _gibGrounded ? 5.2f : 0.9f;
                _gibAngVel *= Mathf.Exp(-damp * sub);

                // Once slow on the ground, the rotation eases toward z within ±75 and x within
                // -40..35.
                if (_gibGrounded && _gibVel.sqrMagnitude < 0.8f)
                {
                    Vector3 e = _gibRot.eulerAngles;
                    float pitch = e.z > 180f ? e.z - 360f : e.z;
                    float roll = e.x > 180f ? e.x - 360f : e.x;
                    float clampedPitch = Mathf.Clamp(pitch, -75f, 75f);
                    float clampedRoll = Mathf.Clamp(roll, -40f, 35f);
                    _gibRot = Quaternion.Slerp(_gibRot, Quaternion.Euler(clampedRoll, e.y, clampedPitch),
                        1f - Mathf.Exp(-4f * sub));
                }
            }
        }

        // First-person snaps around while a gib head stays visible; bury its mesh the entire time it is
        // the follow target. Shadow mode restore happens on End().
        private static void HideGibMesh(Transform gib)
        {
            foreach (Renderer r in gib.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                Hidden.Add((r, r.shadowCastingMode));
                r.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            }
        }

        private static Transform FindSpawnedHeadGib(Vector3 origin)
        {
            try
            {
                // Searches every layer within 3.2 m and includes triggers.
                Collider[] cols = Physics.OverlapSphere(origin, 3.2f, ~0, QueryTriggerInteraction.Collide);
                Transform best = null;
                float bestDist = float.MaxValue;
                foreach (Collider col in cols)
                {
                    if (col == null || col.attachedRigidbody == null) continue;
                    // Parts of the corpse are not head gibs.
                    if (_body != null && col.transform.IsChildOf(_body.transform)) continue;

                    string cn = col.gameObject.name.ToLowerInvariant();
                    string rn = col.attachedRigidbody.gameObject.name.ToLowerInvariant();
                    bool headish = cn.Contains("head") || cn.Contains("helmet") || cn.Contains("skull")
                        || rn.Contains("head") || rn.Contains("helmet") || rn.Contains("skull");
                    if (!headish) continue;

                    float d = (col.attachedRigidbody.position - origin).sqrMagnitude;
                    if (d < bestDist)
                    {
                        bestDist = d;
                        // Returns the rigidbody's transform, not the collider's.
                        best = col.attachedRigidbody.transform;
                    }
                }

                return best;
            }
            catch (Exception)
            {
                // Any failure counts as no gib, so the caller falls back to the simulated head.
                return null;
            }
        }

        // Prefer the detached head, then the rigged body part nearest the eyes.
        private static Transform FindHead(DeadBodyInfo body, Vector3 eyePos)
        {
            // The detached head wins over any body part.
            if (body.detachedHead && body.detachedHeadObject != null) return body.detachedHeadObject;
            // With no parts, the body root is the head.
            if (body.bodyParts == null || body.bodyParts.Length == 0) return body.transform;

            Transform best = null; float bestDist = float.MaxValue;
            foreach (Rigidbody rb in body.bodyParts)
            {
                if (rb == null) continue;
                float d = (rb.transform.position - eyePos).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = rb.transform; }
            }
            // Used when every part is null.
            return best ?? body.bodyParts[0]?.transform ?? body.transform;
        }

        internal static void End()
        {
            _fpActive = false;
            _holdingBody = false;
            _deferredGameOver = false;
            _useFallback = false;
            _gibPhysicsInit = false;
            _gibGrounded = false;
            _gibShake = 0f;
            _body = null;
            _head = null;
            _gibHead = null;
            foreach ((Renderer r, ShadowCastingMode mode) in Hidden)
            {
                if (r != null)
                {
                    // Destroyed renderers are skipped. Errors while restoring are ignored so the
                    // rest still get restored.
                    try { r.shadowCastingMode = mode; } catch (Exception) { }
                }
            }
            // Cleared so a later hold can't restore stale modes.
            Hidden.Clear();
        }

        private struct PreState
        {
            internal bool Watch;
            internal Vector3 Pos;
            internal Quaternion Rot;
            internal float Fov;
        }
    }
}
