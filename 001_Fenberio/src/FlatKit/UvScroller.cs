/*
 * Scrolls a material's main texture offset every frame by speed times elapsed time; for example,
 * speedX 0.5 moves x by 1.0 over two seconds.
 */
using UnityEngine;

namespace FlatKit {
public class UvScroller : MonoBehaviour {
  public Material targetMaterial;
  public float speedX;
  public float speedY;

  Vector2 offset;
  Vector2 initOffset;

  void Start() {
    offset = targetMaterial.mainTextureOffset;
    initOffset = targetMaterial.mainTextureOffset;
  }

  /// <summary>
  /// Start runs only once, so after re-enabling, the scroll resumes from the accumulated offset
  /// instead of the restored one.
  /// </summary>
  void OnDisable() {
    targetMaterial.mainTextureOffset = initOffset;
  }

  void Update() {
    offset.x += speedX * Time.deltaTime;
    offset.y += speedY * Time.deltaTime;
    targetMaterial.mainTextureOffset = offset;
  }
}
}
