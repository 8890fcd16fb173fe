/*
 * Stores one camera's position, rotation and field of view through Base, and compares the camera
 * against them in Offset. The first Base call subscribes Check to the pipeline's begin and end
 * camera rendering events. Check raises Moved for the stored game camera once it differs from the
 * stored pose.
 */
using UnityEngine;

namespace HoldTheGate
{
  // Records a camera's pose (position, rotation, fov) at most once per frame via
  // Base; Offset reports whether the camera has changed since. Moved fires
  // synchronously from the render pipeline's begin/end camera rendering events
  // whenever the recorded camera has changed.
  public static class RenderPose
  {
    static int _baseFrame = -1;
    static Camera _cam;
    static bool _hooked;
    static Vector3 _pos;
    static Quaternion _rot;
    static float _fov;

    public static event System.Action<Camera> Moved;

    public static void Base(Camera cam)
    {
      if (cam == null) return;
      // Runs only once; the handlers stay subscribed after that, and a change can raise Moved at
      // both begin and end.
      if (!_hooked)
      {
        _hooked = true;
        UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering += Check;
        UnityEngine.Rendering.RenderPipelineManager.endCameraRendering += Check;
      }
      // The same camera keeps its first pose within a frame, but a different camera replaces the
      // stored pose at once.
      if (_baseFrame == Time.frameCount && _cam == cam) return;
      _cam = cam; _baseFrame = Time.frameCount;
      var t = cam.transform;
      _pos = t.position; _rot = t.rotation; _fov = cam.fieldOfView;
    }

    public static bool Offset(Camera cam)
    {
      if (cam == null || cam != _cam) return false;
      var t = cam.transform;
      // The thresholds are 0.01 units of movement, 0.001 degrees of rotation and 0.0001 of field
      // of view.
      return (t.position - _pos).sqrMagnitude > 1e-8f
        || Quaternion.Angle(t.rotation, _rot) > 1e-3f
        || Mathf.Abs(cam.fieldOfView - _fov) > 1e-4f;
    }

    // Game cameras only.
    static void Check(UnityEngine.Rendering.ScriptableRenderContext ctx, Camera cam)
    {
      if (cam == null || cam != _cam || cam.cameraType != CameraType.Game) return;
      if (!Offset(cam)) return;
      // Handler exceptions are logged so the pipeline callback carries on.
      try { Moved?.Invoke(cam); } catch (System.Exception e) { Debug.LogException(e); }
    }

    public static bool ToLayer(Vector3 world, Camera cam, float w, float h, out Vector2 p)
    {
      p = default;
      if (cam == null || float.IsNaN(w) || float.IsNaN(h) || w <= 0 || h <= 0) return false;
      var v = cam.WorldToViewportPoint(world);
      // A point behind the camera has no layer position.
      if (v.z <= 0) return false;
      // The viewport origin is bottom-left, so y is flipped: viewport (0.25, 0.75) on an 800x600
      // layer maps to (200, 150).
      p = new Vector2(v.x * w, (1f - v.y) * h);
      return true;
    }
  }
}
