using UnityEngine;

namespace WisplightArrows;

// Holds the mist back at one point of the arrow's path for a while, shrinking over the last part of its time.
internal class TrailPoint : MonoBehaviour
{
    private const float ShrinkPart = 0.4f;

    private ParticleSystemForceField _field;
    private float _radius;
    private float _seconds;
    private float _age;

    public void Begin(float radius, float seconds)
    {
        _field = GetComponent<ParticleSystemForceField>();
        _radius = radius;
        _seconds = seconds;
        if (_field != null)
        {
            _field.endRange = radius;
        }
    }

    private void Update()
    {
        _age += Time.deltaTime;
        // Without a force field the point has nothing to hold back and removes itself at once.
        if (_field == null || _age >= _seconds)
        {
            Destroy(gameObject);
            return;
        }

        // Full size for the first 60% of its time, then shrinks linearly to zero; with 4 s it
        // starts shrinking at 2.4 s and reaches half size at 3.2 s.
        var shrinkFrom = _seconds * (1f - ShrinkPart);
        if (_age > shrinkFrom)
        {
            _field.endRange = _radius * (1f - (_age - shrinkFrom) / (_seconds * ShrinkPart));
        }
    }
}
