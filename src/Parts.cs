using UnityEngine;

namespace SeaShardArsenal
{
    // What a lab layer shows: the source part it copies, or nothing.
    public enum FxPart
    {
        None,
        SerpentOrb,
        FoamMist,
        IceSmoke,
        Glints,
        Glow,
        Halo,
        WaterPatches,
        WaterRing,
        WaterDust,
        WaterBurst,
        WaterSpray,
        SpinningWater,
        WaveCircles
    }

    // The lab layers in the order _layers is built: the value is the index.
    public enum LabLayer
    {
        Shot1,
        Shot2,
        Shot3,
        Shot4,
        Trail1,
        Trail2,
        Launch1,
        Launch2,
        Launch3,
        Hit1,
        Hit2,
        Hit3,
        Whirlpool1,
        Whirlpool2,
        Whirlpool3
    }

    public enum SpiralDirection
    {
        Inward,
        Outward,
        Still
    }

    public enum GlowPreset
    {
        Morkhalla,
        SeaSerpent,
        SeaCrystal,
        Guck,
        Wisp
    }

    // The flying bolt splashes once where it goes into or out of the water.
    public sealed class WaterSplash : MonoBehaviour
    {
        public GameObject m_effect;

        private Vector3 _last;

        private float _height;

        private void Start()
        {
            _last = transform.position;

            _height = Height(_last);
        }

        private void Update()
        {
            Vector3 now = transform.position;

            float height = Height(now);

            // Above the surface on one frame and not above it on the next, or the other way
            // round: the bolt crossed between the two.
            if (m_effect != null && (_height > 0f) != (height > 0f))
            {
                // The crossing lies where the height above the water passes zero. The sides
                // differ, so the heights never subtract to zero.
                Vector3 point = _last + (now - _last) * (_height / (_height - height));

                Object.Instantiate(m_effect, point, Quaternion.identity);

                // Once is enough: a bolt that dives stays in the water.
                enabled = false;
            }

            _last = now;
            _height = height;
        }

        private static float Height(Vector3 position)
        {
            return position.y - Floating.GetLiquidLevel(position, 1f, LiquidType.Water);
        }
    }

    // Drives the whirlpool on its owner's client: it draws enemies in while it lives, then
    // plays the closing swirl once.
    public sealed class WhirlCurrent : MonoBehaviour
    {
        public Character m_owner;

        public float m_radius;

        public float m_life;

        private float _age;

        private float _wait;

        // One pull a second. Each draws an enemy at most PullStep metres in, so the current
        // slides them steadily to the centre.
        private const float Interval = 1f;

        private void Update()
        {
            Plugin plugin = Plugin.Instance;

            // A lost owner or plug-in ends the current without its swirl.
            if (m_owner == null || plugin == null)
            {
                Object.Destroy(this);

                return;
            }

            // Counted up as the aura counts its own life, so the swirl plays on its last frame.
            _age += Time.deltaTime;

            if (_age >= m_life)
            {
                plugin.WhirlPulse(m_owner, transform.position, m_radius, true);

                Object.Destroy(this);

                return;
            }

            // The first pull comes on the first frame, the next a second later.
            _wait -= Time.deltaTime;

            if (_wait > 0f)
            {
                return;
            }

            _wait = Interval;

            plugin.WhirlPulse(m_owner, transform.position, m_radius, false);
        }
    }
}
