using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;

public class PhysicalBullet : MonoBehaviour
{
    /// <summary>
    /// -1 marks "not yet looked up". These caches are static, so the first bullet's Awake fills
    /// them for every later bullet. NameToLayer also returns -1 for a layer that doesn't exist.
    /// </summary>
    private static int _ignoreRaycastLayer = -1;
    private static int _decalLayer = -1;
    private static int _bulletIgnoreMask = -1;
    private static int _envHitMask = -1;
    private static int _enemyLayer = -1;
    private static int _enemyLayerMask = -1;
    /// <summary>
    /// Shared by all bullets and refilled on each query. At most 32 colliders are reported per
    /// query; any beyond that are dropped.
    /// </summary>
    private static readonly Collider[] _sharedBulletOverlapBuffer = new Collider[32];
    /// <summary>
    /// Per-bullet set so one round suppresses a given enemy at most once, however many frames it
    /// stays within range.
    /// </summary>
    private HashSet<EnemyAI> _suppressedTargets = new HashSet<EnemyAI>();

    private Vector3 _dir;
    private float _speed;
    private float _drop;
    private float _damage;
    private int _armorPenetration;

    private GameObject _decalPrefab;
    private float _decalScale;
    private GameObject _bloodPrefab;
    private float _bloodScale;

    private bool _isServer;
    private GameObject _shooter;
    private AudioClip _hitFlesh;
    private AudioClip _hitEnv;

    // Weapon-specific data (flight loop, flyby clips, surface impact sounds).
    private WeaponData _weaponData;

    private Vector3 _velocity;
    private Vector3 _lastPos;
    private float _timeAlive;

    // Snapshot of the bullet's visual size captured at Setup. The bullet
    // grows from 0 to this value over GROW_DURATION so players can track
    // it, then sits at this size for the rest of its life.
    private float _maxVisualScale;
    private float _maxTrailWidth;
    private const float GROW_DURATION = 0.035f;
    private TrailRenderer _trail;
    private AudioSource _flightAudioSource;
    private bool _hasTriggeredFlyby;
    private static Material _sharedTrailMaterial;

    // True only for GUNNER operators. This flag gates the extra overlap
    // query that applies suppression to nearby enemies.
    private bool _isGunnerShooter;

    // Cached local-player listener, refreshed at most every half second.
    private static Transform _cachedListenerTransform;
    private static float _lastListenerCheckTime = -1f;

    private void Awake()
    {
        if (_ignoreRaycastLayer == -1) _ignoreRaycastLayer = LayerMask.NameToLayer("Ignore Raycast");
        if (_decalLayer == -1) _decalLayer = LayerMask.NameToLayer("Decal");
        if (_enemyLayer == -1) _enemyLayer = LayerMask.NameToLayer("Enemy");

        // If the Enemy layer is missing, the mask stays -1. Update checks for that, because -1
        // used as a mask would match every layer.
        if (_enemyLayer != -1)
        {
            _enemyLayerMask = 1 << _enemyLayer;
        }

        if (_bulletIgnoreMask == -1)
        {
            int mask = 0;
            int lootLayer = LayerMask.NameToLayer("Loot");
            if (lootLayer != -1) mask |= 1 << lootLayer;
            int infLayer = LayerMask.NameToLayer("Ignore Raycast");
            if (infLayer != -1) mask |= 1 << infLayer;
            int decLayer = LayerMask.NameToLayer("Decal");
            if (decLayer != -1) mask |= 1 << decLayer;
            _bulletIgnoreMask = ~mask;
        }

        // Same exclusions plus Enemy. The decal and blood rays then pass through enemy colliders
        // and land on the surfaces behind them.
        if (_envHitMask == -1)
        {
            int mask = 0;
            int lootLayer = LayerMask.NameToLayer("Loot");
            if (lootLayer != -1) mask |= 1 << lootLayer;
            int infLayer = LayerMask.NameToLayer("Ignore Raycast");
            if (infLayer != -1) mask |= 1 << infLayer;
            int decLayer = LayerMask.NameToLayer("Decal");
            if (decLayer != -1) mask |= 1 << decLayer;
            int enmLayer = LayerMask.NameToLayer("Enemy");
            if (enmLayer != -1) mask |= 1 << enmLayer;
            _envHitMask = ~mask;
        }
    }

    /// <summary>
    /// Set up the bullet's physics and visual identity.
    ///
    /// weaponData is the optional "real gun" data — when supplied, the flight
    /// loop, flyby clips and surface impact sounds derive from it. When null,
    /// the shooter's active weapon is used if available; otherwise the
    /// passed-in clips and prefabs remain in effect.
    /// </summary>
    public void Setup(Vector3 dir, float speed, float drop, float damage, int armorPenetration,
        GameObject decalPrefab, float decalScale, GameObject bloodPrefab, float bloodScale,
        float bulletScale, bool isServer, GameObject shooter, AudioClip hitFlesh, AudioClip hitEnv,
        WeaponData weaponData = null)
    {
        // Normalised so that speed alone sets the velocity magnitude.
        _dir = dir.normalized;
        _speed = speed;
        _drop = drop;
        _damage = damage;
        _armorPenetration = armorPenetration;

        _decalPrefab = decalPrefab;
        _decalScale = decalScale;
        _bloodPrefab = bloodPrefab;
        _bloodScale = bloodScale;
        _isServer = isServer;
        _shooter = shooter;
        _hitFlesh = hitFlesh;
        _hitEnv = hitEnv;
        _weaponData = weaponData;

        // Fallback: if the caller didn't hand us weapon data, pull it off the
        // shooter's active gun.
        if (_weaponData == null && _shooter != null)
        {
            // Only a PlayerCombat's active item counts, and only if its data is a WeaponData.
            PlayerCombat shooterCombat = _shooter.GetComponent<PlayerCombat>();
            if (shooterCombat != null)
            {
                InventoryItem active = shooterCombat.GetActiveWeapon();
                if (active != null && active.data is WeaponData wd) _weaponData = wd;
            }
        }

        // Cache the Gunner flag once per bullet. Avoids a PlayerCombat
        // GetComponent lookup on every tick.
        if (_shooter != null)
        {
            PlayerCombat shooterCombat = _shooter.GetComponent<PlayerCombat>();
            if (shooterCombat != null && shooterCombat.currentOperatorClass == OperatorClass.Gunner)
            {
                _isGunnerShooter = true;
            }
        }

        // Keeps this bullet's own raycasts, and other bullets' raycasts, from hitting it.
        if (_ignoreRaycastLayer != -1) gameObject.layer = _ignoreRaycastLayer;

        // Keep the launch scale tiny, then let it bloom to the max size
        // once it's clear of the player.
        _maxVisualScale = bulletScale * 0.75f;
        _maxTrailWidth = _maxVisualScale * 3.5f; // Trail at max size is even thicker

        // Start invisible. Scale is re-applied every tick in Update().
        transform.localScale = Vector3.zero;

        // Initial velocity. From here on only gravity (_drop) changes it.
        _velocity = _dir * _speed;
        _lastPos = transform.position;

        CreateTrail();
        SetupFlightLoopAudio();

        // 5-second lifetime cap.
        Destroy(gameObject, 5.0f);
    }

    /// <summary>
    /// Adds a looping 3D source only when the weapon supplies a flight loop; otherwise the bullet
    /// is silent in flight.
    /// </summary>
    private void SetupFlightLoopAudio()
    {
        if (_weaponData == null || _weaponData.bulletFlightLoop == null)
        {
            return;
        }

        _flightAudioSource = gameObject.AddComponent<AudioSource>();
        _flightAudioSource.clip = _weaponData.bulletFlightLoop;
        _flightAudioSource.spatialBlend = 1f;
        _flightAudioSource.rolloffMode = AudioRolloffMode.Linear;
        _flightAudioSource.minDistance = 1.5f;
        _flightAudioSource.maxDistance = 18f;
        _flightAudioSource.dopplerLevel = 1f;
        _flightAudioSource.loop = true;
        _flightAudioSource.pitch = Random.Range(0.95f, 1.06f);
        // With no profile, both buses are 1, so the volume is 0.75.
        float flybyBus = EconomyManager.Profile != null ? EconomyManager.Profile.bulletFlybyVol : 1f;
        float envBus = EconomyManager.Profile != null ? EconomyManager.Profile.worldEnvVol : 1f;
        _flightAudioSource.volume = flybyBus * envBus * 0.75f;
        _flightAudioSource.Play();
    }

    private void CreateTrail()
    {
        // Reuses a TrailRenderer already on the prefab before adding a new one.
        _trail = gameObject.GetComponent<TrailRenderer>();
        if (_trail == null) _trail = gameObject.AddComponent<TrailRenderer>();

        // Trail keeps a short memory so the bullet leaves a clear visual
        // streak behind it without smearing across a moving camera.
        _trail.time = 0.18f;
        // Start at zero and let the Update loop scale it up in lockstep
        // with the mesh.
        _trail.startWidth = 0f;
        _trail.endWidth = 0.005f;
        _trail.minVertexDistance = 0.02f;

        // Shared unlit sprite material for all bullets — single draw batch
        if (_sharedTrailMaterial == null)
            _sharedTrailMaterial = new Material(Shader.Find("Sprites/Default"));
        // One static material serves every bullet, so trails can batch together.
        _trail.material = _sharedTrailMaterial;

        // White-hot at the head, cooling into orange and fading out at the tail.
        Gradient grad = new Gradient();
        grad.SetKeys(
            new GradientColorKey[]
            {
                new GradientColorKey(new Color(1.00f, 1.00f, 0.90f), 0f),
                new GradientColorKey(new Color(1.00f, 0.70f, 0.20f), 0.35f),
                new GradientColorKey(new Color(0.90f, 0.30f, 0.05f), 1f)
            },
            new GradientAlphaKey[]
            {
                new GradientAlphaKey(1f, 0f),
                new GradientAlphaKey(0.85f, 0.5f),
                new GradientAlphaKey(0f, 1f)
            }
        );
        _trail.colorGradient = grad;
    }

    private void Update()
    {
        _timeAlive += Time.deltaTime;

        // Scale the visual from point to full size so the round "blooms"
        // out of the barrel over GROW_DURATION.
        float t = Mathf.Clamp01(_timeAlive / GROW_DURATION);
        // At 60 fps the first frame gives t = 0.0167 / 0.035 ≈ 0.48, and SmoothStep gives ≈ 0.46
        // of full size.
        float growThroughput = Mathf.SmoothStep(0f, 1f, t);

        // Stretch the bullet along its travel vector in proportion to its
        // speed, clamped to a sensible range.
        float stretch = Mathf.Clamp(_speed / 35f, 2f, 7f);
        // Stretch examples: speed 35 gives 1, clamped up to 2; speed 140 gives 4; speed 300 gives
        // 8.6, clamped to 7.
        float scaledRadii = _maxVisualScale * growThroughput;
        transform.localScale = new Vector3(scaledRadii, scaledRadii, scaledRadii * stretch);

        if (_trail != null)
            _trail.startWidth = _maxTrailWidth * growThroughput;

        // Bullet drop (gravity), per weapon.
        _velocity.y -= _drop * Time.deltaTime;

        // Raycast from current position to next position
        Vector3 nextPos = transform.position + _velocity * Time.deltaTime;
        // Explicit Euler step. The gravity change above is applied before this frame's move.
        Vector3 segment = nextPos - transform.position;
        float segmentLength = segment.magnitude;

        // Server-only: suppression detection for Gunner bullets. Happens
        // before the wall raycast so a bullet that's about to hit a wall
        // still suppresses. The query uses a fixed 32-slot buffer so it
        // never allocates.
        if (_isServer && _isGunnerShooter && _enemyLayerMask != -1)
        {
            // Centred on where the bullet will be this frame. The 3.5 radius and the 3.5
            // suppression amount are separate literals.
            int count = Physics.OverlapSphereNonAlloc(nextPos, 3.5f, _sharedBulletOverlapBuffer, _enemyLayerMask);
            for (int i = 0; i < count; i++)
            {
                Collider col = _sharedBulletOverlapBuffer[i];
                if (col == null) continue;
                EnemyAI enemy = col.GetComponentInParent<EnemyAI>();
                if (enemy != null && !_suppressedTargets.Contains(enemy))
                {
                    _suppressedTargets.Add(enemy);
                    enemy.ApplySuppression(3.5f);
                }
            }
        }

        bool hitSomething = false;
        RaycastHit hitInfo = default;

        // Skips the raycast for a near-zero move, where segment.normalized would be a zero
        // direction.
        if (segmentLength > 0.0001f)
        {
            // Triggers never stop a bullet. Only the nearest hit is returned, so if that hit is
            // the shooter, the frame counts as no hit.
            bool hit = Physics.Raycast(transform.position, segment.normalized, out RaycastHit hitRay, segmentLength, _bulletIgnoreMask, QueryTriggerInteraction.Ignore);
            if (hit)
            {
                // Ignore the shooter and any of its child colliders.
                if (hitRay.collider.gameObject != _shooter
                    && (_shooter == null || !hitRay.collider.transform.IsChildOf(_shooter.transform)))
                {
                    hitSomething = true;
                    hitInfo = hitRay;

                    // The flyby check only considers the segment up to the hit point.
                    nextPos = hitRay.point;
                }
            }
        }

        // Runs before HandleHit, so a round that hits this frame can still trigger a flyby for the
        // part of its path up to the hit.
        CheckBulletFlybyNearLocalPlayer(transform.position, nextPos);

        if (hitSomething)
        {
            // Hit occurred! Create particles, apply damage, and Despawn.
            HandleHit(hitInfo);

            // Detach the trail so it doesn't get cut off when we Destroy the bullet
            if (_trail != null)
            {
                _trail.transform.SetParent(null);
                _trail.autodestruct = true; // Automatically destroys itself after fading
            }

            Destroy(gameObject);
            return;
        }

        // Normal flight — move and orient forward.
        transform.position = nextPos;
        // Points the stretched z axis along the current velocity, so the mesh follows the dropping
        // arc.
        transform.rotation = Quaternion.LookRotation(_velocity);
        _lastPos = transform.position;
    }

    /// <summary>
    /// Resolves the local player's audio listener transform, preferring the
    /// first-person camera. Falls back to the network player object's camera
    /// or the main camera. Also returns the local player root so the caller
    /// can skip the local player's own bullets.
    /// </summary>
    private Transform GetLocalPlayerListenerTransform(out GameObject localPlayerRoot)
    {
        localPlayerRoot = null;
        // When a LocalInstance exists, this path returns at once and never touches the static
        // cache.
        if (PlayerController.LocalInstance != null)
        {
            localPlayerRoot = PlayerController.LocalInstance.gameObject;
            if (PlayerController.LocalCamera != null)
            {
                return PlayerController.LocalCamera.transform;
            }

            return PlayerController.LocalInstance.transform;
        }

        // Rechecks at most every 0.5 s, or immediately when the cached transform has been
        // destroyed.
        if (Time.time - _lastListenerCheckTime > 0.5f || _cachedListenerTransform == null)
        {
            _lastListenerCheckTime = Time.time;

            if (NetworkManager.Singleton != null
                && NetworkManager.Singleton.LocalClient != null
                && NetworkManager.Singleton.LocalClient.PlayerObject != null)
            {
                localPlayerRoot = NetworkManager.Singleton.LocalClient.PlayerObject.gameObject;
                Camera cam = localPlayerRoot.GetComponentInChildren<Camera>();
                if (cam != null)
                {
                    _cachedListenerTransform = cam.transform;
                }
                else
                {
                    _cachedListenerTransform = localPlayerRoot.transform;
                }
            }
            else if (Camera.main != null)
            {
                _cachedListenerTransform = Camera.main.transform;
            }
        }

        return _cachedListenerTransform;
    }

    private void CheckBulletFlybyNearLocalPlayer(Vector3 segStart, Vector3 segEnd)
    {
        // A bullet triggers at most one flyby, and only when it has weapon data.
        if (_hasTriggeredFlyby || _weaponData == null)
        {
            return;
        }

        if (_weaponData.bulletFlybyClips == null || _weaponData.bulletFlybyClips.Length == 0)
        {
            return;
        }

        Transform listenerTr = GetLocalPlayerListenerTransform(out GameObject localPlayerRoot);
        if (listenerTr == null)
        {
            return;
        }

        // Skip the round's own shooter — otherwise the flyby would fire as
        // soon as the bullet leaves the barrel and passes the player's head.
        if (_shooter != null && localPlayerRoot != null)
        {
            if (_shooter == localPlayerRoot || _shooter.transform.IsChildOf(localPlayerRoot.transform))
            {
                return;
            }
        }

        Vector3 receiverPos = listenerTr.position;
        Vector3 d = segEnd - segStart;
        float dSqr = d.sqrMagnitude;
        if (dSqr < 0.0001f)
        {
            return;
        }

        // t is the fraction along the segment of the point nearest the listener, clamped to the
        // segment's ends. Example: a segment from (0,0,0) to (10,0,0) with the listener at (4,1,0)
        // gives t = 0.4, closest = (4,0,0), dist = 1.
        float t = Mathf.Clamp01(Vector3.Dot(receiverPos - segStart, d) / dSqr);
        Vector3 closest = segStart + d * t;
        float dist = Vector3.Distance(receiverPos, closest);
        // The radius is never below 1.5, whatever the weapon data says.
        float flybyRadius = Mathf.Max(1.5f, _weaponData.bulletFlybyRadius);

        if (dist <= flybyRadius)
        {
            // Set before picking a clip, so even a null clip uses up this bullet's flyby.
            _hasTriggeredFlyby = true;
            AudioClip flyby = _weaponData.GetRandomFlybyClip();
            if (flyby != null)
            {
                // Volume falls from 1 on the path to 0.35 at the radius edge. Example: dist 1 with
                // radius 2 gives 1 − 0.5 × 0.65 = 0.675.
                float vol = 1f - Mathf.Clamp01(dist / flybyRadius) * 0.65f;
                float flybyBus = EconomyManager.Profile != null ? EconomyManager.Profile.bulletFlybyVol : 1f;
                float envBus = EconomyManager.Profile != null ? EconomyManager.Profile.worldEnvVol : 1f;
                // Priority 120 so flybys yield to main gameplay audio under heavy fire.
                ImpactAudioPool.PlayAt(flyby, closest, flybyBus * envBus * vol,
                    minDistance: 1.2f, maxDistance: flybyRadius * 3.5f,
                    pitch: Random.Range(0.95f, 1.07f), priority: 120);
            }
        }
    }

    private void HandleHit(RaycastHit hit)
    {
        PlayerCombat hitTarget = hit.collider.GetComponentInParent<PlayerCombat>();
        EnemyAI hitEnemy = hit.collider.GetComponentInParent<EnemyAI>();
        bool hitCharacter = (hitTarget != null || hitEnemy != null);

        AudioClip soundToPlay = null;

        // Server-Side Logic (Execution of Damage)
        if (_isServer)
        {
            // Stays ulong.MaxValue unless the shooter has both PlayerCombat and NetworkObject.
            // That value is what enemies receive as the shooter id.
            ulong shooterNetworkId = ulong.MaxValue;
            if (_shooter != null && _shooter.GetComponent<PlayerCombat>() != null)
            {
                if (_shooter.TryGetComponent<NetworkObject>(out NetworkObject shooterNet))
                {
                    shooterNetworkId = shooterNet.OwnerClientId;
                }
            }

            // If a collider has both components in its parents, PlayerCombat takes priority over
            // EnemyAI.
            if (hitTarget != null)
            {
                hitTarget.TakeHitServerRpc(_damage, _armorPenetration);
            }
            else if (hitEnemy != null)
            {
                hitEnemy.TakeDamage(_damage, _armorPenetration, shooterNetworkId);
            }
        }

        // Visual decals: blood for characters, impact marks for the environment.
        if (hitCharacter)
        {
            // Decals and audio run on every peer that simulates the bullet, not only on the
            // server.
            SpawnBloodSplatter(hit.point, _velocity.normalized);
            SpawnBloodUnder(hit.point);
        }
        else
        {
            SpawnEnvironmentDecals(hit, _decalPrefab, _decalScale);
        }

        // Impact Audio — weapon-specific surface sound wins; falls back to
        // the shared clip passed in at Setup.
        if (hitCharacter)
        {
            soundToPlay = _hitFlesh;
        }
        else
        {
            if (_weaponData != null)
            {
                soundToPlay = _weaponData.GetImpactSoundForCollider(hit.collider);
            }
            if (soundToPlay == null)
            {
                soundToPlay = _hitEnv;
            }
        }

        if (soundToPlay != null)
        {
            // Play slightly off the surface; fall back onto the bullet's
            // position if the hit point is zero or invalid.
            Vector3 playPos = hit.point + (hit.normal * 0.05f);
            // Both checks treat a zero or NaN position as a bad hit point.
            if (playPos == Vector3.zero || float.IsNaN(playPos.x))
            {
                playPos = transform.position;
            }

            // Surface and environment volume settings, multiplied together.
            float surfaceBus = EconomyManager.Profile != null ? EconomyManager.Profile.surfaceImpactVol : 1f;
            float envBus = EconomyManager.Profile != null ? EconomyManager.Profile.worldEnvVol : 1f;
            // Near-zero settings count as fully muted.
            if (surfaceBus <= 0.001f) surfaceBus = 0f;
            // Example: either bus stored as 0 gives a product of 0, so impacts are silent.
            if (envBus <= 0.001f) envBus = 0f;
            float occlusion = surfaceBus * envBus;
            // Keeps the product of the two buses within 0–1.
            occlusion = Mathf.Clamp01(occlusion);
            // 80-unit audible range, priority 100.
            ImpactAudioPool.PlayAt(soundToPlay, playPos, occlusion,
                minDistance: 3f, maxDistance: 80f,
                pitch: Random.Range(0.92f, 1.08f), priority: 100);
        }
    }

    private void SpawnBloodSplatter(Vector3 origin, Vector3 bulletDir)
    {
        if (_bloodPrefab == null) return;

        // The integer Random.Range excludes its upper bound, so this makes 1 to 3 splats.
        int splatCount = Random.Range(1, 4);
        for (int i = 0; i < splatCount; i++)
        {
            // Each ray aims somewhere between the bullet's direction and straight down, with x/z
            // jitter. It only paints surfaces within 5 units.
            Vector3 randDir = Vector3.Lerp(bulletDir, Vector3.down, Random.Range(0.2f, 0.8f));
            randDir.x += Random.Range(-0.5f, 0.5f);
            randDir.z += Random.Range(-0.5f, 0.5f);

            // Rays that hit a player place no decal, so blood lands only on scenery.
            if (Physics.Raycast(origin, randDir.normalized, out RaycastHit decalHit, 5f, _envHitMask, QueryTriggerInteraction.Ignore))
            {
                if (decalHit.collider.GetComponentInParent<PlayerCombat>() == null)
                {
                    PlaceDecal(_bloodPrefab, decalHit.point, decalHit.normal, _bloodScale * Random.Range(0.7f, 1.3f), decalHit.transform);
                }
            }
        }
    }

    private void SpawnBloodUnder(Vector3 hitPoint)
    {
        if (_bloodPrefab == null) return;

        // Starts 0.5 above the hit so the downward 4-unit ray begins above the floor beneath the
        // target.
        Vector3 origin = hitPoint + Vector3.up * 0.5f;
        if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 4f, _envHitMask, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider.GetComponentInParent<PlayerCombat>() == null)
            {
                PlaceDecal(_bloodPrefab, hit.point, hit.normal, _bloodScale * Random.Range(1.2f, 1.6f), hit.transform);
            }
        }
    }

    private void SpawnEnvironmentDecals(RaycastHit originalHit, GameObject prefab, float baseScale)
    {
        if (prefab == null) return;

        // Makes 1 to 3 decals in total. The first always sits exactly at the hit; the extras may
        // miss.
        int decalsCount = Random.Range(1, 4);
        PlaceDecal(prefab, originalHit.point, originalHit.normal, baseScale * Random.Range(0.8f, 1.2f), originalHit.transform);

        for (int i = 1; i < decalsCount; i++)
        {
            // Builds a tangent basis on the surface. On floors and ceilings the normal is parallel
            // to up, so the cross product nears zero and world right is used instead.
            Vector3 right = Vector3.Cross(originalHit.normal, Vector3.up);
            if (right.sqrMagnitude < 0.01f)
            {
                right = Vector3.Cross(originalHit.normal, Vector3.right);
            }
            Vector3 forward = Vector3.Cross(originalHit.normal, right);

            Vector3 offset = (right * Random.Range(-0.3f, 0.3f)) + (forward * Random.Range(-0.3f, 0.3f));
            // Starts 0.2 off the surface and casts 0.4 back. Offsets up to 0.3 that fall past an
            // edge or a step hit nothing, and those decals are skipped.
            Vector3 checkOrigin = originalHit.point + (originalHit.normal * 0.2f) + offset;
            if (Physics.Raycast(checkOrigin, -originalHit.normal, out RaycastHit hit, 0.4f, _envHitMask, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider.GetComponentInParent<PlayerCombat>() == null)
                {
                    PlaceDecal(prefab, hit.point, hit.normal, baseScale * Random.Range(0.6f, 1.1f), hit.transform);
                }
            }
        }
    }

    private void PlaceDecal(GameObject prefab, Vector3 point, Vector3 normal, float scale, Transform hitTransform)
    {
        // Check nearby decal layer to merge overlap
        if (_decalLayer != -1)
        {
            // Any DecalLife within 0.15 gets its lifetime refreshed instead of a new decal being
            // placed, and the first one found ends the search. Decals need a collider on the Decal
            // layer to be found this way.
            Collider[] overlaps = Physics.OverlapSphere(point, 0.15f, 1 << _decalLayer);
            if (overlaps.Length > 0)
            {
                foreach (var col in overlaps)
                {
                    DecalLife existingLife = col.GetComponent<DecalLife>();
                    if (existingLife != null)
                    {
                        existingLife.ResetLifetime();
                        return; // Found an overlapping puddle, refreshed it instead of spawning a new one.
                    }
                }
            }
        }

        // Tiny offset to avoid Z-fighting with the surface
        Vector3 placedPos = point + (normal * Random.Range(0.005f, 0.015f));
        // LookRotation(-normal) faces the decal into the surface. The random roll around the
        // normal varies repeated marks.
        Quaternion placedRot = Quaternion.LookRotation(-normal) * Quaternion.Euler(0, 0, Random.Range(0f, 360f));

        GameObject decalObj = Instantiate(prefab, placedPos, placedRot);
        decalObj.transform.localScale = new Vector3(scale, scale, scale);

        // Parent the decal to the hit object so it moves with it
        if (hitTransform != null)
        {
            // SetParent keeps the world pose, so the decal stays where it was placed and then
            // follows the hit object.
            decalObj.transform.SetParent(hitTransform);
        }
    }
}
