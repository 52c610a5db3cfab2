/*
 * Drives an enemy that wanders between AI nodes, stops to play voice clips to a nearby visible
 * player or to itself, and, once a static panic flag is raised, runs through the main entrance
 * toward the ship while shouting. Only the server makes these decisions, in DoAIInterval and the
 * methods it calls, and it sends voice clips and teleports out through Net. Every client then runs
 * PlayVoice and ApplyTeleport on its own copy. LateUpdate on each client draws the body as a
 * camera-facing billboard whose sprite comes from the view angle, the walk step and a mouth state
 * driven by audio loudness. Behaviour is gated by absolute Time.time deadlines held in fields.
 */
using System.IO;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace TorreMex
{
    public class SeltetroAI : EnemyAI
    {
        /// <summary>
        /// Horizontal unit direction the body faces; only LateUpdate turns it, and TrySpeakTo uses
        /// it as the facing when there is no listener.
        /// </summary>
        private Vector3 facing = Vector3.forward;
        private Transform board;
        private MeshRenderer rend;
        private AudioSource voice;
        private AudioSource[] allSources;
        /// <summary>
        /// Starts at -1 so the first LateUpdate always assigns a material.
        /// </summary>
        private int shownIndex = -1;
        /// <summary>
        /// Previous frame position; speed is measured from position change, so it also works on
        /// clients whose agent isn't driving the body.
        /// </summary>
        private Vector3 lastPos;
        private float speed;
        /// <summary>
        /// Alternates between 0 and 1 while walking, selecting the two step poses.
        /// </summary>
        private int step;
        private float stepTimer;
        private bool walking;
        private bool mouthOpen;
        private float mouthCloseAt;
        private float talkFaceUntil;
        private float talkYaw;
        /// <summary>
        /// Sample buffer reused across frames and audio sources for loudness measurement.
        /// </summary>
        private readonly float[] rmsBuf = new float[256];
        private float sourcesRefreshAt;
        private float nextTalkAt;
        private float busyUntil;
        private float pauseUntil;
        private bool wandering;
        private float wanderDeadline;
        private float lastMovedAt;
        /// <summary>
        /// Static, so every instance reads the same value; each instance starts its panic once, the
        /// first interval it sees this true.
        /// </summary>
        internal static bool PanicActive;
        private bool panicking;
        private bool arrivedShip;
        private bool shipTargetSet;
        private float panicMoveAt;
        private float nextShoutAt;
        private float doorStartedAt;
        private float nextHurtShoutAt;
        private Vector3 shipTarget;
        private Vector3 insideDoor;
        private Vector3 outsideDoor;
        private float shipStartedAt;
        private float shipLastMovedAt;
        private float nextDebugAt;
        private float nextAloneAt;
        private float cooldownUntil;
        /// <summary>
        /// Sprite height is eye height divided by this, e.g. a 1.6 m eye gives 1.6 / 0.912 ≈ 1.75
        /// m.
        /// </summary>
        private const float EyeFraction = 0.912f;
        /// <summary>
        /// Static, so the smoothed eye height is shared by all instances on this client; 0 means no
        /// sample yet.
        /// </summary>
        private static float playerEyeHeight;
        private static float loggedEye;

        public override void Awake()
        {
            base.Awake();
            // Guarantees currentSearch is non-null after Awake.
            if (currentSearch == null)
                currentSearch = new AISearchRoutine();
        }

        public override void Start()
        {
            base.Start();
            // Missing "Billboard" or "Voice" children leave these null; LateUpdate and PlayVoice
            // return early in that case.
            board = transform.Find("Billboard");
            rend = board != null ? board.GetComponent<MeshRenderer>() : null;
            var voiceTr = transform.Find("Voice");
            voice = voiceTr != null ? voiceTr.GetComponent<AudioSource>() : null;
            if (voice != null)
                voice.maxDistance = Plugin.HearingDistance.Value;
            // Includes inactive children; LateUpdate refreshes this list every 2 s.
            allSources = GetComponentsInChildren<AudioSource>(true);
            lastPos = transform.position;
            facing = Flat(transform.forward, Vector3.forward);
            Net.EnsureRegistered();
            if (agent != null)
                agent.speed = Plugin.WalkSpeed.Value;
            // Health is never below 1, so a zero or negative setting still gives a living enemy.
            enemyHP = Mathf.Max(1, Plugin.Health.Value);
            // Only the server runs the AI, so only it needs the talk and pause timers.
            if (IsServer)
            {
                nextTalkAt = Time.time + Random.Range(6f, 12f);
                pauseUntil = Time.time + Random.Range(0.5f, 2f);
            }
            if (Plugin.DebugLog.Value)
                Plugin.Log.LogInfo($"[Debug] Start: pos={transform.position} server={IsServer} "
                    + $"onNavMesh={agent != null && agent.isOnNavMesh} "
                    + $"outside={isOutside} nodes={allAINodes?.Length ?? 0} "
                    + $"renderer={rend != null} voice={voice != null}");
        }


        private void DebugTick()
        {
            // Logs at most once every 10 s, and only when debug logging is on.
            if (!Plugin.DebugLog.Value || Time.time < nextDebugAt) return;
            nextDebugAt = Time.time + 10f;
            float nearest = float.MaxValue;
            string nearestName = "-";
            foreach (var p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
                float d = Vector3.Distance(p.transform.position, transform.position);
                if (d < nearest) { nearest = d; nearestName = p.playerUsername; }
            }
            Plugin.Log.LogInfo($"[Debug] pos={transform.position} outside={isOutside} "
                + $"hp={enemyHP} panic={panicking} ship={arrivedShip} "
                + $"wandering={wandering} busy={Time.time < busyUntil} "
                + $"onNavMesh={agent.isOnNavMesh} vel={agent.velocity.magnitude:0.0} "
                + $"nearestPlayer={nearestName} {nearest:0.0} m, talkIn={Mathf.Max(0, nextTalkAt - Time.time):0}s "
                + $"material={(rend != null && rend.sharedMaterial != null ? rend.sharedMaterial.name : "NONE")}");
        }
       
        public override void DoAIInterval()
        {
            base.DoAIInterval();
            // Clients and dead enemies do nothing here; all behaviour decisions are server-side.
            if (!IsServer || isEnemyDead || agent == null)
                return;
            DebugTick();
            float now = Time.time;

            // Panic is entered once per life; panicking stays true until death.
            if (PanicActive && !panicking && Plugin.PanicEnabled.Value)
                BeginPanic(now);
            if (panicking)
            {
                PanicTick(now);
                // While panicking, talking and wandering are skipped entirely.
                return;
            }
            if (!agent.enabled || !agent.isOnNavMesh)
                return;

            // Si estaba hablando no se interrumpe, se queda en su sitio mientras
            if (now < busyUntil) return;

            // HelloCheff first...
            if (now >= nextTalkAt)
            {
                var listener = FindListener();
                if (listener != null && TrySpeakTo(listener))
                    return;
                nextTalkAt = now + 2f;   // nobody near: recheck in 2s
            }

            // ...and alone, to yourself if nobody is within hearing distance.
            if (Plugin.AloneMin.Value > 0f)
            {
                // A zero nextAloneAt means no schedule yet, so the first pass only schedules.
                if (nextAloneAt <= 0f)
                    ScheduleAlone(now);
                else if (now >= nextAloneAt && now >= cooldownUntil)
                {
                    // Rescheduled before trying, so even a failed attempt waits a full interval.
                    ScheduleAlone(now);
                    if (TrySpeakTo(null))
                        return;
                }
            }

            if (now < pauseUntil) return;

            if (wandering)
            {
                // Stuck means an invalid path, or horizontal speed below 0.2 m/s (0.04 squared)
                // for more than 3 s.
                bool stuck = !agent.pathPending
                    && agent.pathStatus == NavMeshPathStatus.PathInvalid;
                if (agent.velocity.sqrMagnitude > 0.04f) lastMovedAt = now;
                else if (now - lastMovedAt > 3f) stuck = true;

                bool arrived = !agent.pathPending
                    && agent.remainingDistance <= agent.stoppingDistance + 0.4f;
                // Keeps walking until arrival, stuck or the deadline, whichever comes first.
                if (!arrived && !stuck && now < wanderDeadline) return;
            }
            // Walks and pauses alternate: a finished walk is followed by a 2–7 s pause, and the
            // next interval after the pause picks a new target.
            if (wandering)
            {
                wandering = false;
                StandStill();
                pauseUntil = now + Random.Range(2f, 7f);
            }
            else
                PickWanderTarget();

        }


        // Meltdown
        private void BeginPanic(float now)
        {
            // Clearing busyUntil and wandering means panic overrides any talk or walk in progress.
            panicking = true;
            wandering = false;
            arrivedShip = false;
            shipTargetSet = false;
            busyUntil = 0f;
            // Random 0.3–1.5 s delay before he starts running; the first shout comes at the same
            // moment.
            panicMoveAt = now + Random.Range(0.3f, 1.5f);
            nextShoutAt = panicMoveAt;
            doorStartedAt = now;
            // The first call's result is the walk target inside, the second the teleport
            // destination on the far side.
            insideDoor = RoundManager.FindMainEntrancePosition(true);
            outsideDoor = RoundManager.FindMainEntrancePosition(true, true);
            Plugin.Log.LogInfo($"{Plugin.ScanName.Value} panics (meltdown) at {transform.position}, outside={isOutside}.");
        }

        private void PanicTick(float now)
        {
            if (now < panicMoveAt) return;
            // Panic speed is at least 1 and replaces the walk speed for the rest of his life.
            agent.speed = Mathf.Max(1f, Plugin.PanicSpeed.Value);
            agent.acceleration = 14f;

            // Once at the ship the shout interval is scaled by 3, so he shouts less often.
            if (now >= nextShoutAt)
                Shout(arrivedShip ? 3.0f : 1.0f);

            if (arrivedShip)
                return; 
            bool canMove = agent.enabled && agent.isOnNavMesh;

            // Inside: head for the main entrance.
            if (!isOutside)
            {
                // A zero vector is taken to mean no entrance was found; he then stays put as if he
                // had arrived.
                if (insideDoor == Vector3.zero || outsideDoor == Vector3.zero)
                {
                    arrivedShip = true;
                    StandStill();
                    return;
                }
                bool nearDoor = Vector3.Distance(transform.position, insideDoor) < 1.6f;
                // The timeout is at least 10 s, whatever DoorTimeout says.
                bool gaveUp = now - doorStartedAt > Mathf.Max(10f, Plugin.DoorTimeout.Value);
                if (nearDoor || gaveUp)
                {
                    if (gaveUp && !nearDoor)
                        Plugin.Log.LogInfo("Could not reach the main entrance in time; using it anyway.");
                    // Goes through Net so every side applies the move; ApplyTeleport on the server
                    // also resets the ship target.
                    Net.SendTeleport(NetworkObjectId, outsideDoor, true);
                    doorStartedAt = now;   // give it time to head for the ship from the far side
                    return;
                }
                // Without a usable agent he waits in place, but the door timeout keeps counting
                // and can still teleport him.
                if (!canMove) return;
                SetDestinationToPosition(insideDoor);
                moveTowardsDestination = true;
                return;
            }

            // Outside: run to the ship.
            var sr = StartOfRound.Instance;
            // No ship run while the ship is leaving or in its ship phase.
            if (sr == null || sr.shipIsLeaving || sr.inShipPhase)
            {
                StandStill();
                return;
            }
            // The ship target is chosen once per side; ApplyTeleport clears shipTargetSet so it is
            // picked again after a teleport.
            if (!shipTargetSet)
            {
                shipTargetSet = true;
                shipStartedAt = shipLastMovedAt = now;
                // Random spot inside the ship, else its middle or landing position.
                shipTarget = sr.insideShipPositions != null && sr.insideShipPositions.Length > 0
                    ? sr.insideShipPositions[Random.Range(0, sr.insideShipPositions.Length)].position
                    : sr.middleOfShipNode != null ? sr.middleOfShipNode.position
                    : sr.shipLandingPosition.position;
                // If no path reaches the random spot, the middle node is used instead when it
                // exists.
                if (canMove && !SetDestinationToPosition(shipTarget, true) && sr.middleOfShipNode != null)
                    shipTarget = sr.middleOfShipNode.position;
            }

            if (canMove)
            {
                // Counts as moving above 0.5 m/s; when the agent can't move this is never
                // refreshed, so the 4 s rule below ends the run.
                if (agent.velocity.sqrMagnitude > 0.25f) shipLastMovedAt = now;
            }
            // Gives up after 45 s in total or 4 s without movement.
            if (now - shipStartedAt > 45f || now - shipLastMovedAt > 4f)
            {
                // Give up and stay where he is.
                arrivedShip = true;
                StandStill();
                Plugin.Log.LogInfo($"{Plugin.ScanName.Value} could not reach the ship; "
                    + $"staying at {transform.position}.");
                return;
            }
            if (!canMove) return;
            // Arrived means within 1.6 m of the target, or inside the inner room bounds and within
            // 4 m.
            bool inShip = Vector3.Distance(transform.position, shipTarget) < 1.6f
                || (sr.shipInnerRoomBounds != null
                    && sr.shipInnerRoomBounds.bounds.Contains(transform.position)
                    && Vector3.Distance(transform.position, shipTarget) < 4f);
            if (inShip)
            {
                arrivedShip = true;
                isInsidePlayerShip = true;
                StandStill();
                Plugin.Log.LogInfo(Plugin.ScanName.Value + " reached the ship.");
            }
            else
            {
                SetDestinationToPosition(shipTarget);
                moveTowardsDestination = true;
            }
        }
        
        // random speaking during panic 
        private void Shout(float intervalScale)
        {
            float now = Time.time;
            var clip = VoiceLibrary.Pick(Plugin.PanicCategories.Value);
            // With no clip available he retries in 5 s.
            if (clip == null)
            {
                nextShoutAt = now + 5f;
                return;
            }
            // Next shout follows the clip plus a random gap times the scale; a 2 s clip with a 6 s
            // gap gives 8 s, or 2 + 18 = 20 s at the ship. A max below min collapses to min.
            nextShoutAt = now + clip.Seconds
                           + Random.Range(Plugin.PanicShoutMin.Value,
                                          Mathf.Max(Plugin.PanicShoutMin.Value, Plugin.PanicShoutMax.Value))
                             * intervalScale;
            Plugin.Log.LogInfo($"Panic: {Path.GetFileName(clip.File)} ({clip.Seconds:0.0} s)");
            // NaN yaw tells PlayVoice not to change his facing.
            StartCoroutine(Net.SendVoice(NetworkObjectId, float.NaN, clip));
            // Outside only, a noise with radius 25 and loudness 0.9 is raised at his position.
            if (isOutside && RoundManager.Instance != null)
                RoundManager.Instance.PlayAudibleNoise(transform.position, 25f, 0.9f, 0,
                    isInsidePlayerShip && StartOfRound.Instance.hangarDoorsClosed, 7531);
            
        }

        // Applied the same way on every side, so the drawn body follows
        // where the body really is.
        internal void ApplyTeleport(Vector3 pos, bool outside)
        {
            if (isEnemyDead) return;
            // Snaps to the nearest navmesh point within 5 m, or uses the raw position when
            // RoundManager.Instance is null.
            Vector3 snapped = RoundManager.Instance != null
                ? RoundManager.Instance.GetNavMeshPosition(pos, default(NavMeshHit), 5f)
                : pos;
            // The owner turns the agent off around the move so the agent does not hold the old
            // position, then warps it if it is still off the navmesh.
            if (IsOwner && agent != null)
            {
                agent.enabled = false;
                transform.position = snapped;
                agent.enabled = true;
                if (!agent.isOnNavMesh) agent.Warp(snapped);
            }
            else
                transform.position = snapped;
            // Updating lastPos keeps the jump from being measured as walking speed in LateUpdate.
            serverPosition = snapped;
            lastPos = snapped;
            SetEnemyOutside(outside);

            // Play the main entrance door sound.
            var door = RoundManager.FindMainEntranceScript(outside);
            if (door != null && door.entrancePointAudio != null && door.doorAudios != null && door.doorAudios.Length > 0)
                door.entrancePointAudio.PlayOneShot(door.doorAudios[0]);

            // Restarts the door timer and forces a new ship target for the side he is now on.
            if (IsServer)
            {
                shipTargetSet = false;
                doorStartedAt = Time.time;
            }
        }

        private void StandStill()
        {
            moveTowardsDestination = false;
            movingTowardsTargetPlayer = false;
            // ResetPath is called only when the agent is on the navmesh.
            if (agent.isOnNavMesh) agent.ResetPath();
        }

        private void PickWanderTarget()
        {
            // With no nodes he pauses 5 s and tries again.
            if (allAINodes == null || allAINodes.Length == 0)
            {
                pauseUntil = Time.time + 5f;
                return;
            }
            // Up to 8 random nodes are tried; only those 6–40 m away with an accepted destination
            // count.
            for (int attempt = 0; attempt < 8; attempt++)
            {
                var node = allAINodes[Random.Range(0, allAINodes.Length)];
                if (node == null) continue;
                float d = Vector3.Distance(node.transform.position, transform.position);
                if (d < 6f || d > 40f) continue;
                if (SetDestinationToPosition(node.transform.position, true))
                {
                    moveTowardsDestination = true;
                    wandering = true;
                    // One extra second of grace, so the 3 s stuck rule can first fire 4 s after
                    // starting.
                    lastMovedAt = Time.time + 1f;
                    // Deadline is twice the straight-line travel time plus 5 s; 20 m at speed 3.5
                    // gives 20 / 3.5 × 2 + 5 ≈ 16.4 s.
                    wanderDeadline = Time.time
                        + d / Mathf.Max(0.5f, agent.speed) * 2f + 5f;
                    return;
                }
            }
            // After eight misses he pauses 3 s before the next try.
            pauseUntil = Time.time + 3f;
        }

        private PlayerControllerB FindListener()
        {
            PlayerControllerB nearest = null;
            // Starting at TalkRange means only players within it can be picked; best then shrinks
            // to the closest found.
            float best = Plugin.TalkRange.Value;
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            foreach (var p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
                // isInsideFactory equal to isOutside means the player is on the other side of the
                // entrance.
                if (p.isInsideFactory == isOutside) continue;   // same side only
                // The camera marks the ear; without one, 1.5 m above the feet is used.
                Vector3 ear = p.gameplayCamera != null
                    ? p.gameplayCamera.transform.position
                    : p.transform.position + Vector3.up * 1.5f;
                float d = Vector3.Distance(eye.position, ear);
                if (d > best) continue;
                // A hit between his eye and the ear hides that player; triggers are ignored.
                if (Physics.Linecast(eye.position, ear, mask,
                    QueryTriggerInteraction.Ignore)) continue;   // wall in between
                nearest = p;
                best = d;
            }
            return nearest;
        }

        private void ScheduleAlone(float now)
        {
            // A max below min collapses to min, giving a fixed interval.
            nextAloneAt = now + Random.Range(Plugin.AloneMin.Value,
                Mathf.Max(Plugin.AloneMin.Value, Plugin.AloneMax.Value));
        }

        // p == null: he talks to himself.
        private bool TrySpeakTo(PlayerControllerB p)
        {
            // Without any clip, talking is put off for 60 s.
            var clip = VoiceLibrary.Pick();
            if (clip == null)
            {
                nextTalkAt = Time.time + 60f;
                return false;
            }
            // Yaw points horizontally at the listener, or along his current facing when talking to
            // himself.
            float yaw = Quaternion.LookRotation(p != null
                ? Flat(p.transform.position - transform.position, facing) : facing)
                .eulerAngles.y;

            StandStill();
            wandering = false;
            // Busy time is the clip length, plus 0.05 s per Net.ChunkSize (16384) PCM bytes, plus
            // 1.5 s. A 3 s clip of 98304 bytes gives 3 + 0.3 + 1.5 = 4.8 s.
            busyUntil = Time.time + clip.Seconds + clip.Pcm.Length * 0.05f / Net.ChunkSize + 1.5f;
            // After speaking he stays still for another 1–3 s before moving.
            pauseUntil = busyUntil + Random.Range(1f, 3f);
            nextTalkAt = busyUntil + Random.Range(Plugin.CooldownMin.Value,
                Mathf.Max(Plugin.CooldownMin.Value, Plugin.CooldownMax.Value));
            // Talking to himself also waits for this cooldown, so both kinds of talk share it.
            cooldownUntil = nextTalkAt;
            // Speaking to a player pushes the next solo line back by a full interval.
            if (p != null) ScheduleAlone(Time.time);

            Plugin.Log.LogInfo($"Saying {Path.GetFileName(clip.File)} ({clip.Seconds:0.0} s) to {(p != null ? p.playerUsername : "nobody")}.");
            StartCoroutine(Net.SendVoice(NetworkObjectId, yaw, clip));
            return true;
        }

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null,
            bool playHitSFX = false, int hitID = -1)
        {
            if (isEnemyDead)
                return;
            enemyHP -= force;
            
            // Hurt lines play on the server, at most once per 3 s, and only while health stays
            // above 0.
            if (IsServer && enemyHP > 0 && Time.time >= nextHurtShoutAt)
            {
                nextHurtShoutAt = Time.time + 3f;
                var clip = VoiceLibrary.Pick(Plugin.PanicCategories.Value);
                if (clip != null)
                    StartCoroutine(Net.SendVoice(NetworkObjectId, float.NaN, clip));
            }
            if (enemyHP <= 0 && IsOwner)
                KillEnemyOnOwnerClient();   // DoAIInterval no longer runs once dead
        }

        public override void KillEnemy(bool destroy = false)
        {
            base.KillEnemy(destroy);
            // Returns when he is not marked dead after the base call.
            if (!isEnemyDead)
                return;
            if (voice != null)
                voice.Stop();
            panicking = false;
            Plugin.Log.LogInfo($"{Plugin.ScanName.Value} died at {transform.position}.");
            if (IsServer && Plugin.DeathScream.Value)
            {
                // The death line comes from one fixed category and plays only on the server with
                // DeathScream on.
                var clip = VoiceLibrary.Pick("grito");
                if (clip != null)
                    StartCoroutine(Net.SendVoice(NetworkObjectId, float.NaN, clip));
            }
        }

        /// <summary>
        /// Touching a player does nothing.
        /// </summary>
        public override void OnCollideWithPlayer(Collider other) { }

        // float.NaN yaw => keeps his current direction.
        internal void PlayVoice(float yaw, int rate, byte[] pcm)
        {
            if (voice == null)
                return;
            // The bytes are read as 16-bit little-endian signed mono samples; bytes 0x00, 0x40
            // give 16384 / 32768 = 0.5.
            int samples = pcm.Length / 2;
            var data = new float[samples];
            for (int i = 0; i < samples; i++)
                data[i] = (short)(pcm[2 * i] | (pcm[2 * i + 1] << 8)) / 32768f;
            var clip = AudioClip.Create("SeltetroLine", samples, 1, rate, false);
            clip.SetData(data, 0);

            // The previous runtime clip is destroyed before it is replaced.
            if (voice.clip != null) { voice.Stop(); Destroy(voice.clip); }
            voice.clip = clip;
            voice.volume = Mathf.Clamp01(Plugin.Volume.Value);
            voice.Play();

            if (float.IsNaN(yaw)) return;
            talkYaw = yaw;
            // He faces the given yaw until the clip ends plus 0.5 s.
            talkFaceUntil = Time.time + clip.length + 0.5f;
        }

        private void LateUpdate()
        {
            if (board == null || rend == null) return;
            if (isEnemyDead)
            {
                LieDown();
                return;
            }

            // The floor on dt avoids dividing by zero on a zero-length frame.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            Vector3 pos = transform.position;
            Vector3 delta = pos - lastPos;
            delta.y = 0f;
            lastPos = pos;
            float measured = delta.magnitude / dt;
            // Above 20 m/s is treated as a jump, not walking, and counts as 0.
            if (measured > 20f) measured = 0f;
            // Frame-rate independent smoothing; at 60 fps each frame moves about 15% of the way (1
            // − e^(−10/60) ≈ 0.154).
            speed = Mathf.Lerp(speed, measured, 1f - Mathf.Exp(-10f * dt));

            // While he's speaking he faces the listener, even if he's also moving around.
            Vector3 want = facing;
            if (Time.time < talkFaceUntil)
                want = Quaternion.Euler(0f, talkYaw, 0f) * Vector3.forward;
            else if (measured > 0.3f)
                want = delta.normalized;
            // Turns at up to 8 radians per second toward the wanted direction.
            facing = Vector3.RotateTowards(facing, want, 8f * dt, 0f);

            bool moving = speed > 0.4f;
            if (moving)
            {
                if (!walking) { step = 0; stepTimer = 0f; }
                // The step clock runs faster with speed, clamped to 0.5–2×; at twice the walk
                // speed it runs 2×.
                stepTimer += dt * Mathf.Clamp(speed / Mathf.Max(0.5f, Plugin.WalkSpeed.Value), 0.5f, 2f);
                float st = Mathf.Clamp(Plugin.StepTime.Value, 0.05f, 2f);
                // Each elapsed step time flips between the two step poses, keeping the leftover
                // time.
                if (stepTimer >= st) { stepTimer -= st; step ^= 1; }
            }
            walking = moving;
            // Pose 0 is standing; poses 1 and 2 are the two walk steps.
            int pose = walking ? 1 + step : 0;

            // The list is pulled from the children every 2 s instead of each frame.
            if (Time.time > sourcesRefreshAt)
            {
                allSources = GetComponentsInChildren<AudioSource>(true);
                sourcesRefreshAt = Time.time + 2f;
            }
            // Loudness is the highest RMS among playing, unmuted sources, divided by volume (at
            // least 0.05) so a low volume doesn't keep the mouth shut.
            float rms = 0f;
            foreach (var s in allSources)
            {
                if (s == null || !s.isPlaying || s.mute) continue;
                s.GetOutputData(rmsBuf, 0);
                float sum = 0f;
                for (int i = 0; i < rmsBuf.Length; i++) sum += rmsBuf[i] * rmsBuf[i];
                rms = Mathf.Max(rms, Mathf.Sqrt(sum / rmsBuf.Length)
                    / Mathf.Max(0.05f, s.volume));
            }
            if (rms > Plugin.MouthThreshold.Value)
            {
                mouthOpen = true;
                mouthCloseAt = Time.time + 0.08f;   // short hold against flicker
            }
            else if (Time.time > mouthCloseAt)
                mouthOpen = false;

            var cam = StartOfRound.Instance != null && StartOfRound.Instance.activeCamera != null
                ? StartOfRound.Instance.activeCamera : Camera.main;
            if (cam == null) return;
            // Horizontal direction from him to the camera, or straight behind him if the camera is
            // directly above.
            Vector3 toEar = Flat(cam.transform.position - pos, -facing);
            float angle = Vector3.SignedAngle(facing, toEar, Vector3.up);
            // Within 45° of his facing gives view 0, beyond 135° view 1; in between, positive
            // angles (camera to his right) give 3 and negative give 2.
            int view = Mathf.Abs(angle) <= 45f ? 0
                    : Mathf.Abs(angle) >= 135f ? 1
                    : (angle > 0f ? 3 : 2);
            // The quad is turned horizontally toward the camera.
            board.rotation = Quaternion.LookRotation(-toEar, Vector3.up);
            float h = Mathf.Clamp(Plugin.MatchPlayerEyes.Value
                ? EyeMatchedHeight() : Plugin.Height.Value, 0.5f, 6f);
            // Scale is written only when the height changes.
            if (!Mathf.Approximately(board.localScale.y, h))
                board.localScale = new Vector3(h, h, h);

            int idx = SpriteBank.Index(view, pose, mouthOpen ? 1 : 0);
            // The material is swapped only when the sprite index changes, and only if the bank
            // returns one.
            if (idx != shownIndex)
            {
                var m = SpriteBank.Get(idx);
                if (m != null) { rend.sharedMaterial = m; shownIndex = idx; }
            }
        }

        private void LieDown()
        {
            float h = Mathf.Clamp(Plugin.MatchPlayerEyes.Value
                ? EyeMatchedHeight() : Plugin.Height.Value, 0.5f, 6f);
            if (!Mathf.Approximately(board.localScale.y, h))
                board.localScale = new Vector3(h, h, h);
            Vector3 up = Flat(facing, Vector3.forward);
            // The quad is tipped 90° about its x axis so it lies flat.
            board.rotation = Quaternion.LookRotation(up, Vector3.up)
                * Quaternion.Euler(90f, 0f, 0f);   // the quad lies flat on the ground
            // Raised by LieOffset (0–1) and shifted back along his facing by half the height.
            board.position = transform.position + Vector3.up
                * Mathf.Clamp(Plugin.LieOffset.Value, 0f, 1f)
                - up * (h * 0.5f);
            // The dead sprite is always view 1, pose 0, mouth closed.
            int idx = SpriteBank.Index(1, 0, 0);
            if (idx != shownIndex)
            {
                var m = SpriteBank.Get(idx);
                if (m != null) { rend.sharedMaterial = m; shownIndex = idx; }
            }
        }

        // Height that puts his eyes at the local player's eye level.
        private static float EyeMatchedHeight()
        {
            var local = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            // A sample is taken only while the local player stands still, grounded and upright,
            // and is outside the ship room.
            if (local != null && local.gameplayCamera != null && !local.isPlayerDead
                && !local.isCrouching && !local.isClimbingLadder
                && !local.inSpecialInteractAnimation && local.thisController != null
                && local.thisController.isGrounded
                && local.thisController.velocity.sqrMagnitude < 0.01f
                && !local.isInHangarShipRoom)
            {
                float eye = local.gameplayCamera.transform.position.y
                    - local.transform.position.y;
                // Readings outside 0.8–5 m are ignored.
                if (eye > 0.8f && eye < 5f)
                {
                    // The first sample is taken as is; later ones move it 2% per call.
                    playerEyeHeight = playerEyeHeight <= 0f ? eye
                        : Mathf.Lerp(playerEyeHeight, eye, 0.02f);
                    // Logs only when the value has moved more than 0.02 since the last log.
                    if (Mathf.Abs(playerEyeHeight - loggedEye) > 0.02f)
                    {
                        loggedEye = playerEyeHeight;
                        Plugin.Log.LogInfo($"Player eye height {playerEyeHeight:0.00} -> "
                            + $"Seltetro height {playerEyeHeight / EyeFraction:0.00}");
                    }
                }
            }
            // Falls back to the Height setting until an eye sample exists.
            return playerEyeHeight > 0f ? playerEyeHeight / EyeFraction : Plugin.Height.Value;
        }

        // Horizontal direction of v, or of fallback when v has none.
        private static Vector3 Flat(Vector3 v, Vector3 fallback)
        {
            // Example: (3, 5, 4) becomes (0.6, 0, 0.8); a vertical or zero v uses the flattened
            // fallback, and forward if that is also empty.
            v.y = 0f;
            if (v.sqrMagnitude < 1e-6f)
            {
                fallback.y = 0f;
                return fallback.sqrMagnitude < 1e-6f ? Vector3.forward : fallback.normalized;
            }
            return v.normalized;
        }

        public override void OnDestroy()
        {
            // The clip made by PlayVoice is destroyed along with the enemy.
            if (voice != null && voice.clip != null)
                Destroy(voice.clip);
            base.OnDestroy();
        }
    }
}
