/*
 * Shows a sprite-sheet explosion that always faces the main camera, steps through its frames at
 * the fps rate and destroys itself after the last one. With no frames it destroys itself after one
 * second.
 */
using UnityEngine;

public class Explosion2D : MonoBehaviour
{
    [Header("Кадры анимации взрыва (по порядку)")]
    public Sprite[] explosionFrames;
    public float fps = 15;
    private SpriteRenderer _sr;
    private Camera _cam;
    private float _timer;
    private int _frame;

    void Start()
    {
        _sr = GetComponentInChildren<SpriteRenderer>();
        if (_sr == null) _sr = gameObject.AddComponent<SpriteRenderer>();
        _cam = Camera.main;
        if (_cam == null) _cam = Object.FindAnyObjectByType<Camera>();
    }

    void LateUpdate()
    {
        // Billboarding: face camera
        if (_cam != null)
        {
            transform.forward = _cam.transform.forward;
        }

        // Handle frame-by-frame animation
        if (explosionFrames == null || explosionFrames.Length == 0)
        {
            // Fallback if no frames are present
            Destroy(gameObject, 1.0f);
            return;
        }

        _timer += Time.deltaTime;
        // Resetting the timer to zero drops any overshoot, so frame steps never run faster than
        // one per LateUpdate.
        if (_timer >= 1f / fps)
        {
            _timer = 0;
            // The frame index is incremented before use, so the first step shows frame 1.
            _frame++;

            if (_frame < explosionFrames.Length)
            {
                _sr.sprite = explosionFrames[_frame];
            }
            else
            {
                Destroy(gameObject);
            }
        }
    }
}
