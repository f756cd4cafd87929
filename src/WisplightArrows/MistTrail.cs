/*
 * Rides on a flying arrow. After the first frame has recorded a start position, each LateUpdate
 * steps from the last sampled point towards the current position at a fixed spacing and spawns a
 * TrailPoint wherever Mister.InsideMister reports true. The hit RPC, or a direct PutOut call,
 * stops the trail.
 */
using UnityEngine;

namespace WisplightArrows;

// One on the arrow in its flight: drops a trail point wherever the arrow crossed mist.
internal class MistTrail : MonoBehaviour
{
    /// <summary>
    /// Any peer calling this RPC on the arrow's ZNetView runs PutOut.
    /// </summary>
    public const string HitRpc = "melvorio_wisparrow_hit";

    /// <summary>
    /// Spacing is this part of the flight radius, at least 1 m: radius 10 gives 6 m, radius 1 gives
    /// 1 m.
    /// </summary>
    private const float SpacingPart = 0.6f;

    private Vector3 _last;
    private bool _started;
    private bool _hit;

    private void Awake()
    {
        var zNet = GetComponent<ZNetView>();
        if (zNet != null)
        {
            zNet.Register(HitRpc, _ => PutOut());
        }
    }

    // Stops the trail and hides the wisp.
    internal void PutOut()
    {
        _hit = true;
        var wisp = transform.Find("wisp");
        if (wisp != null)
        {
            wisp.gameObject.SetActive(false);
        }
    }

    private void LateUpdate()
    {
        var point = ArrowItem.TrailPoint;
        var seconds = Plugin.TrailSeconds.Value;
        if (_hit || point == null || seconds <= 0f)
        {
            return;
        }

        var radius = Plugin.FlightRadius.Value;
        var spacing = Mathf.Max(1f, radius * SpacingPart);
        var now = transform.position;
        if (!_started)
        {
            _last = now;
            _started = true;
            return;
        }

        var distance = Vector3.Distance(_last, now);
        if (distance < spacing)
        {
            return;
        }

        // Capped at 20 points a frame. With 6 m spacing and 15 m travelled, points go at 6 m and
        // 12 m.
        var steps = Mathf.Min(Mathf.FloorToInt(distance / spacing), 20);
        for (var s = 1; s <= steps; s++)
        {
            var at = Vector3.Lerp(_last, now, s * spacing / distance);
            if (Mister.InsideMister(at, radius))
            {
                Object.Instantiate(point, at, Quaternion.identity).GetComponent<TrailPoint>().Begin(radius, seconds);
            }
        }

        // Advances by whole steps only, so in that example the last 3 m carry over to the next
        // frame.
        _last = Vector3.Lerp(_last, now, steps * spacing / distance);
    }
}
