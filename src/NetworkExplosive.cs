/*
 * A networked thrown object that acts as a timed grenade, an impact grenade, a proximity mine or a
 * deployable shield, chosen by flags on its ExplosiveData. Initialize sets the fuse and launch
 * velocity. After that, fuse, arming, collision and damage logic runs only on the server, in
 * Update, OnCollisionEnter and TakeDamage. Rpcs carry velocity, shield pose, explosion effects and
 * shield-break effects to clients. Explode and BreakShield both set _hasExploded before
 * despawning, which halts every later server path.
 */
using UnityEngine;
using Unity.Netcode;

[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(NetworkObject))]
public class NetworkExplosive : NetworkBehaviour
{
    public ExplosiveData data;

    /// <summary>
    /// Stays false until Initialize runs, so an uninitialized instance never ticks, collides or
    /// explodes.
    /// </summary>
    private bool _isLiveExplosive = false;
    private bool _isArmed = false;
    private bool _hasExploded = false;
    /// <summary>
    /// Counts down from fuseTime. It is the detonation fuse for grenades, the arming delay for
    /// mines and the deploy delay for shields, and impact grenades read it as time since launch.
    /// </summary>
    private float _timer;
    private float _shieldHealth;
    private bool _isDeployed = false;
    private Quaternion _deployedRotation;
    /// <summary>
    /// Throttles mine proximity scans to one every 0.1 seconds instead of every frame.
    /// </summary>
    private float _nextMineScanTime;

    public void Initialize(ExplosiveData expData, Vector3 initialVelocity)
    {
        data = expData;
        _isLiveExplosive = true;
        // Falls back to a 3 second fuse when no data is given.
        _timer = data != null ? data.fuseTime : 3f;

        if (data != null && data.isShield)
        {
            _shieldHealth = data.damage;
            // Flattens the launch direction to the horizontal plane, e.g. velocity (3, 5, 4)
            // becomes (0.6, 0, 0.8), so the shield stands upright and faces back toward the
            // thrower.
            Vector3 shootDir = new Vector3(initialVelocity.x, 0, initialVelocity.z).normalized;
            // A straight up or zero throw normalizes to near zero, which LookRotation cannot use,
            // so identity is used instead.
            if (shootDir.sqrMagnitude > 0.001f)
            {
                _deployedRotation = Quaternion.LookRotation(-shootDir);
            }
            else
            {
                _deployedRotation = Quaternion.identity;
            }
        }

        // Apply initial launch velocity and random spin
        Rigidbody rb = GetComponent<Rigidbody>();
        if (rb != null)
        {
            rb.linearVelocity = initialVelocity;
            // Spin is rolled locally here and again in the Rpc, so only the linear velocity
            // matches across machines.
            rb.angularVelocity = new Vector3(Random.Range(-10f, 10f), Random.Range(-10f, 10f), Random.Range(-10f, 10f));
        }

        if (IsServer)
        {
            // Rpcs are invoked only from the server so that clients apply the same launch
            // velocity.
            SyncVelocityClientRpc(initialVelocity);
        }
    }

    [Rpc(SendTo.NotServer)]
    private void SyncVelocityClientRpc(Vector3 initialVelocity)
    {
        Rigidbody rb = GetComponent<Rigidbody>();
        if (rb != null)
        {
            rb.linearVelocity = initialVelocity;
            rb.angularVelocity = new Vector3(Random.Range(-10f, 10f), Random.Range(-10f, 10f), Random.Range(-10f, 10f));
        }
    }

    void Update()
    {
        // Server-side fuse/arming logic
        if (!_isLiveExplosive || !IsServer || _hasExploded || data == null) return;

        if (data.isShield)
        {
            if (!_isDeployed)
            {
                // A shield never explodes; once its fuse runs out it freezes in place.
                _timer -= Time.deltaTime;
                if (_timer <= 0f)
                {
                    DeployShield();
                }
            }
            return;
        }

        if (!data.isMine)
        {
            _timer -= Time.deltaTime;
            if (_timer <= 0f)
            {
                Explode();
            }
        }
        else
        {
            if (!_isArmed)
            {
                _timer -= Time.deltaTime;
                if (_timer <= 0f)
                {
                    _isArmed = true;
                }
            }
            else
            {
                // When armed, the mine scans a sphere 0.45 of the blast radius, e.g. 4.5 for
                // radius 10. One player or enemy in it is enough, hence the break.
                if (Time.time >= _nextMineScanTime)
                {
                    _nextMineScanTime = Time.time + 0.1f;
                    Collider[] hits = Physics.OverlapSphere(transform.position, data.explosionRadius * 0.45f);
                    for (int i = 0; i < hits.Length; i++)
                    {
                        PlayerCombat targetPlayer = hits[i].GetComponentInParent<PlayerCombat>();
                        if (targetPlayer != null)
                        {
                            Explode();
                            break;
                        }
                        EnemyAI targetEnemy = hits[i].GetComponentInParent<EnemyAI>();
                        if (targetEnemy != null)
                        {
                            Explode();
                            break;
                        }
                    }
                }
            }
        }
    }

    void OnCollisionEnter(Collision collision)
    {
        // Server-side impact detection
        if (!_isLiveExplosive || !IsServer || _hasExploded || data == null) return;

        if (data.isImpact)
        {
            // Impact detonation is ignored for the first 0.25 seconds after launch, e.g. with
            // fuseTime 3 the timer must be at or below 2.75, so it doesn't blow up on its first
            // contact.
            if (_timer <= data.fuseTime - 0.25f)
                Explode();
        }
    }

    private void DeployShield()
    {
        _isDeployed = true;
        Rigidbody rb = GetComponent<Rigidbody>();
        if (rb != null)
        {
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            // Kinematic keeps the deployed shield fixed against later forces.
            rb.isKinematic = true;
        }
        transform.rotation = _deployedRotation;
        // Sent to everyone, so every machine snaps to the server's final pose and goes kinematic.
        DeployShieldClientRpc(transform.position, _deployedRotation);
    }

    [Rpc(SendTo.Everyone)]
    private void DeployShieldClientRpc(Vector3 pos, Quaternion rot)
    {
        transform.position = pos;
        transform.rotation = rot;
        Rigidbody rb = GetComponent<Rigidbody>();
        if (rb != null)
        {
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            rb.isKinematic = true;
        }
    }

    private void Explode()
    {
        // Several triggers (fuse, impact, mine scan) can reach here, so this guard makes the blast
        // happen once.
        if (_hasExploded) return;
        _hasExploded = true;

        // Broadcast explosion VFX/SFX
        ExplosionClientRpc(transform.position);

        Collider[] hitColliders = Physics.OverlapSphere(transform.position, data.explosionRadius);
        // A target can own many colliders, so this set keeps each one to a single hit.
        System.Collections.Generic.HashSet<GameObject> _damaged = new System.Collections.Generic.HashSet<GameObject>();

        foreach (Collider hitCollider in hitColliders)
        {
            PlayerCombat targetCombat = hitCollider.GetComponentInParent<PlayerCombat>();
            EnemyAI targetEnemy = hitCollider.GetComponentInParent<EnemyAI>();

            // A collider under both a PlayerCombat and an EnemyAI is treated as a player.
            if (targetCombat != null)
            {
                if (!_damaged.Contains(targetCombat.gameObject))
                {
                    _damaged.Add(targetCombat.gameObject);

                    float dist = Vector3.Distance(transform.position, targetCombat.transform.position);
                    // Linear falloff measured to the target's transform, e.g. radius 8 and
                    // distance 2 give ratio 0.75, so 100 damage becomes 75.
                    float ratio = 1f - Mathf.Clamp01(dist / data.explosionRadius);
                    float computedDamage = data.damage * ratio;
                    float computedDurabilityDamage = data.armorDurabilityDamage * ratio;

                    // Hits of 5 or less are dropped, so with 100 damage nothing past 95% of the
                    // radius is harmed.
                    if (computedDamage > 5f)
                    {
                        targetCombat.TakeExplosionHitServerRpc(computedDamage, data.penetration, computedDurabilityDamage);
                    }
                }
            }
            else if (targetEnemy != null)
            {
                if (!_damaged.Contains(targetEnemy.gameObject))
                {
                    _damaged.Add(targetEnemy.gameObject);

                    float dist = Vector3.Distance(transform.position, targetEnemy.transform.position);
                    float ratio = 1f - Mathf.Clamp01(dist / data.explosionRadius);
                    float computedDamage = data.damage * ratio;

                    if (computedDamage > 5f)
                    {
                        targetEnemy.TakeDamage(computedDamage, data.penetration, ulong.MaxValue);
                    }
                }
            }
        }

        // Despawns across the network and destroys the object.
        GetComponent<NetworkObject>().Despawn(true);
    }

    [Rpc(SendTo.Everyone)]
    private void ExplosionClientRpc(Vector3 pos)
    {
        float envVol = EconomyManager.Profile != null ? EconomyManager.Profile.worldEnvVol : 1f;

        if (data != null && data.explosionVfxPrefab != null)
        {
            GameObject vfx = Instantiate(data.explosionVfxPrefab, pos, Quaternion.identity);
            ExplosionFX fx = vfx.GetComponent<ExplosionFX>();
            if (fx != null)
            {
                fx.PlayEffect(data.explosionSound, envVol, data);
            }
            else
            {
                // With no ExplosionFX on the prefab, the visual object is removed after 3 seconds
                // and sound, scorch and concussion are played here instead.
                Destroy(vfx, 3f);
                PlaySoundAndEffectsFallback(pos, envVol);
            }
        }
        else
        {
            PlaySoundAndEffectsFallback(pos, envVol);
        }

        // Hides the explosive at once, since the despawn can reach clients after this Rpc.
        Renderer rend = GetComponentInChildren<Renderer>();
        if (rend != null)
        {
            rend.enabled = false;
        }
    }

    private void PlaySoundAndEffectsFallback(Vector3 pos, float envVol)
    {
        if (data == null) return;

        float explosionVol = EconomyManager.Profile != null ? EconomyManager.Profile.explosionVol : 1f;

        if (data.explosionSound != null)
        {
            GameObject soundObj = new GameObject("ExplosionSound");
            soundObj.transform.position = pos;
            AudioSource asrc = soundObj.AddComponent<AudioSource>();
            asrc.spatialBlend = 1.0f;
            asrc.maxDistance = 55f;
            asrc.minDistance = 4f;
            asrc.rolloffMode = AudioRolloffMode.Linear;
            // Volume is the product of the world and explosion settings, each defaulting to 1 when
            // there is no profile.
            asrc.PlayOneShot(data.explosionSound, envVol * explosionVol);
            // The temporary sound object outlives the clip by 0.1 seconds.
            Destroy(soundObj, data.explosionSound.length + 0.1f);
        }

        if (data.groundScorchPrefab != null)
        {
            ExplosionFX.SpawnGroundScorchStatic(pos, data.groundScorchPrefab, data.groundScorchScale, data.groundScorchHeightOffset);
        }

        if (data.concussionSound != null)
        {
            ExplosionFX.TriggerConcussionStatic(pos, data.concussionSound, data.concussionRadius, data.concussionIntensity);
        }
    }

    public void TakeDamage(float damage)
    {
        // Only a shield has health; any other explosive ignores damage.
        if (!IsServer || _hasExploded || data == null || !data.isShield) return;
        _shieldHealth -= damage;
        if (_shieldHealth <= 0f)
        {
            BreakShield();
        }
    }

    /// <summary>
    /// Armor data is discarded, so the shield loses raw damage through the same hit Rpcs that other
    /// targets receive.
    /// </summary>
    [Rpc(SendTo.Server)]
    public void TakeHitServerRpc(float damage, int armorDamage)
    {
        TakeDamage(damage);
    }

    [Rpc(SendTo.Server)]
    public void TakeExplosionHitServerRpc(float damage, int penetration, float durabilityDamage)
    {
        // Penetration and durability damage are ignored; only the damage value reduces shield
        // health.
        TakeDamage(damage);
    }

    private void BreakShield()
    {
        // Setting the flag stops further damage and Update handling until the despawn completes.
        _hasExploded = true;
        BreakShieldClientRpc(transform.position);
        GetComponent<NetworkObject>().Despawn(true);
    }

    [Rpc(SendTo.Everyone)]
    private void BreakShieldClientRpc(Vector3 pos)
    {
        if (data != null && data.explosionVfxPrefab != null)
        {
            Instantiate(data.explosionVfxPrefab, pos, Quaternion.identity);
        }
        if (data != null && data.explosionSound != null)
        {
            float v = EconomyManager.Profile != null ? EconomyManager.Profile.worldEnvVol * EconomyManager.Profile.explosionVol : 1f;
            AudioSource.PlayClipAtPoint(data.explosionSound, pos, v);
        }
    }
}
