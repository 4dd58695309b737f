using UnityEngine;

public class DecalLife : MonoBehaviour
{
    public float lifeTime = 15f; // Через 15 секунд следы исчезнут
    private float _timer;
    private SpriteRenderer _sr;
    private Color _initialColor;

    void Start()
    {
        _timer = lifeTime;
        _sr = GetComponent<SpriteRenderer>();
        if (_sr != null)
        {
            _initialColor = _sr.color;
        }
    }

    void Update()
    {
        _timer -= Time.deltaTime;

        // Плавное растворение в последние 3 секунды перед исчезновением
        if (_timer <= 3f && _sr != null)
        {
            // Alpha falls from 1 to 0 over the last 3 seconds; 1.5 s left gives half the initial
            // alpha. If lifeTime is under 3, the fade starts below full alpha.
            float alpha = _timer / 3f;
            _sr.color = new Color(_initialColor.r, _initialColor.g, _initialColor.b, _initialColor.a * alpha);
        }

        if (_timer <= 0)
        {
            Destroy(gameObject);
        }
    }

    // Метод для обновления следа (например, когда объект реюзается или след добавляется поверх)
    public void ResetLifetime()
    {
        // The colour is restored too, because the fade may already have started.
        _timer = lifeTime;
        if (_sr != null)
        {
            _sr.color = _initialColor;
        }
    }
}
