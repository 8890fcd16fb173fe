/*
 * Sways a chain of transforms each frame by adding a sine rotation to the local rotation each link
 * had at Start. The phase is delayed a little more for each link, so the sway travels from root to
 * tip.
 */
using UnityEngine;

namespace HoldTheGate
{
  // Sways a chain of transforms: starting at this object, the chain follows the
  // first child of each link down to the tip. Every link is rotated about axis,
  // relative to the local rotation it had at Start, by a sine whose phase lags a
  // little more for each link further down, so the sway travels along the chain.
  public sealed class Wiggle : MonoBehaviour
  {
    public float amplitude = 14f; // degrees
    public float speed = 2.2f; // rad/s
    public float lag = 0.55f; // phase offset per segment
    public Vector3 axis = Vector3.forward;
    public float phase;

    Transform[] _segs;
    Quaternion[] _base;

    void Start()
    {
      // root-to-tip: walk this object's childness chain down to its tip
      var chain = new System.Collections.Generic.List<Transform>();
      // Only child 0 is followed at each step, so side branches are skipped; a childless object
      // gives a one-link chain.
      for (var t = transform; t != null; t = t.childCount > 0 ? t.GetChild(0) : null) chain.Add(t);
      _segs = chain.ToArray();
      _base = new Quaternion[_segs.Length];
      for (var i = 0; i < _segs.Length; i++) _base[i] = _segs[i].localRotation;
    }

    void Update()
    {
      if (_segs == null) return;
      var t0 = Time.time * speed + phase;
      for (var i = 0; i < _segs.Length; i++)
        _segs[i].localRotation = _base[i] * Quaternion.AngleAxis(Mathf.Sin(t0 - i * lag) * amplitude, axis);
    }
  }
}
