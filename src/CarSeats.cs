/*
 * Chooses a position where someone leaving the vehicle can be placed. GetValidFreeExitPosition
 * takes the nearest unclaimed exit point whose 0.65 m sphere overlaps no solid collider other than
 * the car's own or Loot-layer ones. That point is reserved for 1.8 s so another request in that
 * window gets a different one, and Update frees expired reservations. If no exit point qualifies,
 * five directions around the car are tried at 2.8 m, and Vector3.zero is returned when all are
 * blocked.
 */
using UnityEngine;
using Unity.Netcode;
using System.Collections.Generic;

public class CarSeats : MonoBehaviour
{
    [Header("--- ТОЧКИ СИДЕНИЙ И ВЫХОДА ---")]
    [Tooltip("Точки посадки внутри салона авто")]
    public Transform[] seatPoints;

    [Tooltip("Физические точки высадки наружу (двери, багажник, капот)")]
    public Transform[] exitPoints;

    [Header("--- ФИЗИЧЕСКИЙ ГАБАРИТ ТРАНСПОРТА ---")]
    [Tooltip("Главный коллайдер машины для избежания застреваний")]
    public Collider carMainCollider;

    /// <summary>
    /// Includes inactive child colliders, so the car never blocks its own exit points.
    /// </summary>
    private Collider[] _allOwnColliders;

    void Awake()
    {
        CacheOwnColliders();
    }

    public void CacheOwnColliders()
    {
        // The main collider is filled in order: assigned value, collider on this object, first
        // collider found among the children.
        _allOwnColliders = GetComponentsInChildren<Collider>(true);
        if (carMainCollider == null)
        {
            carMainCollider = GetComponent<Collider>();
            if (carMainCollider == null && _allOwnColliders != null && _allOwnColliders.Length > 0)
            {
                carMainCollider = _allOwnColliders[0];
            }
        }
    }

    void Update()
    {
        // 1. Если авто улетело ниже -100м, пропускаем обработку
        if (transform.position.y < -100f)
        {
            return;
        }

        // 2. ОЧИСТКА СТАРЫХ БРОНЕЙ ВЫХОДА
        if (_claimedExitIndices.Count > 0)
        {
            // Expired keys are gathered first because the dictionary cannot be modified while it
            // is being enumerated.
            List<int> toRemove = new List<int>();
            foreach (var kvp in _exitClaimTimers)
            {
                if (Time.time > kvp.Value)
                {
                    toRemove.Add(kvp.Key);
                }
            }

            foreach (int idx in toRemove)
            {
                _claimedExitIndices.Remove(idx);
                _exitClaimTimers.Remove(idx);
            }
        }
    }

    private bool IsOwnCollider(Collider col)
    {
        // Lazily rebuilds the cache if Awake has not filled it.
        if (_allOwnColliders == null || _allOwnColliders.Length == 0)
        {
            CacheOwnColliders();
        }

        if (_allOwnColliders != null)
        {
            for (int i = 0; i < _allOwnColliders.Length; i++)
            {
                if (_allOwnColliders[i] == col) return true;
            }
        }

        // The hierarchy test also catches colliders added after caching.
        return col.transform.IsChildOf(transform) || col.gameObject == gameObject;
    }

    public bool IsExitPointClear(Vector3 pointPos)
    {
        int lootLayer = LayerMask.NameToLayer("Loot");
        // The static 16-slot buffer is shared by all instances and read immediately. Overlaps
        // beyond 16 are not examined.
        int count = Physics.OverlapSphereNonAlloc(pointPos, 0.65f, _sharedExitOverlapBuffer);

        for (int i = 0; i < count; i++)
        {
            Collider col = _sharedExitOverlapBuffer[i];
            if (col == null) continue;

            // Triggers, the Loot layer (the check is skipped if that layer does not exist) and the
            // car's own colliders are ignored. Any other collider blocks the point.
            if (col.isTrigger) continue;

            if (lootLayer != -1 && col.gameObject.layer == lootLayer)
            {
                continue;
            }

            if (IsOwnCollider(col))
            {
                continue;
            }

            return false;
        }

        return true;
    }

    public Vector3 GetValidFreeExitPosition(Vector3 requesterPos, out int claimedIndex)
    {
        claimedIndex = -1;
        float closestDist = float.MaxValue;
        Vector3 bestExitPos = Vector3.zero;

        if (exitPoints != null && exitPoints.Length > 0)
        {
            for (int i = 0; i < exitPoints.Length; i++)
            {
                if (exitPoints[i] == null) continue;

                // --- ПРОПУСКАЕМ ТОЧКИ, КОТОРЫЕ УЖЕ ЗАНЯТЫ ДРУГИМИ БОТАМИ В ЭТОТ МОМЕНТ ---
                if (_claimedExitIndices.Contains(i)) continue;

                Vector3 checkPos = exitPoints[i].position;
                if (IsExitPointClear(checkPos))
                {
                    float dist = Vector3.Distance(requesterPos, checkPos);
                    if (dist < closestDist)
                    {
                        closestDist = dist;
                        bestExitPos = checkPos;
                        claimedIndex = i;
                    }
                }
            }
        }

        if (claimedIndex != -1)
        {
            _claimedExitIndices.Add(claimedIndex);
            // Reserves the index until 1.8 s from now. A repeat request also overwrites the
            // expiry.
            _exitClaimTimers[claimedIndex] = Time.time + 1.8f;
            return bestExitPos;
        }

        // The fallback uses the horizontal direction from the car to the requester. If the
        // requester is within 0.1 m of the car's center horizontally, the car's right is used
        // instead.
        Vector3 dirToRequester = requesterPos - transform.position;
        dirToRequester.y = 0f;
        if (dirToRequester.sqrMagnitude < 0.01f) dirToRequester = transform.right;

        // Tries angles -60, -30, 0, 30 and 60 degrees in that order. The first clear spot wins,
        // not the one most directly toward the requester. These spots are at the car's pivot
        // height and are not reserved.
        for (int angle = -60; angle <= 60; angle += 30)
        {
            Vector3 rotatedDir = Quaternion.Euler(0, angle, 0) * dirToRequester.normalized;
            Vector3 trialPos = transform.position + rotatedDir * 2.8f;

            if (IsExitPointClear(trialPos))
            {
                return trialPos;
            }
        }

        return Vector3.zero;
    }

    private HashSet<int> _claimedExitIndices = new HashSet<int>();
    private Dictionary<int, float> _exitClaimTimers = new Dictionary<int, float>();

    private static readonly Collider[] _sharedExitOverlapBuffer = new Collider[16];
}
