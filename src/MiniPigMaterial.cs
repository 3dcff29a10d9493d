/*
 * Destroys its two assigned materials when this component is destroyed, so they do not outlive the
 * object.
 */
namespace RoguelikeUpgrades
{
    public sealed class MiniPigMaterial : UnityEngine.MonoBehaviour
    {
        public UnityEngine.Material Material;
        public UnityEngine.Material Detail;

        void OnDestroy()
        {
            if (Material != null) UnityEngine.Object.Destroy(Material);
            if (Detail != null) UnityEngine.Object.Destroy(Detail);
        }
    }
}
