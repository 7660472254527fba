/*
 * Unity components and status effects for short-lived visuals and the tide sphere. GroundRing
 * draws a circle lying flat on ground or water and fades it over its lifetime. LabFlight moves an
 * object for a set time, then spawns a hit effect and winds down. TideSphereEffect counts
 * qualifying hits on its owner and writes the count to the network data of its start-effect
 * instances under ChargeKey. TideSphereVisual reads that value back on every client and brightens
 * its emission to match. The remaining components tie a light's fade, a block-time water barrier,
 * and plugin hooks to Unity or status-effect lifecycles.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeaShardArsenal
{
    // A ring laid flat on the ground or water surface that fades out.
    public sealed class GroundRing : MonoBehaviour
    {
        public Material m_material;

        public Color m_color = Color.white;

        public float m_radius = 4.5f;

        public float m_width = 0.12f;

        public float m_lifetime = 3f;

        public float m_alpha = 0.8f;

        private LineRenderer _line;

        private Color _tint;

        private float _age;

        private static readonly Color WaterColor = new Color(0.75f, 0.92f, 1f);

        private const int Segments = 72;

        /// <summary>
        /// A ray cast from 2 m above the point and 10 m long covers from 2 m above to 8 m below.
        /// Without a hit, the zone's ground height is used, and without a zone system, the point's
        /// own height. Example: ground at 30 and water at 31 give y = 31 and onWater = true.
        /// </summary>
        public static Vector3 Surface(Vector3 position, out bool onWater)
        {
            float ground = position.y;

            int mask = LayerMask.GetMask("Default", "static_solid", "terrain",
                "piece", "vehicle");

            if (Physics.Raycast(position + Vector3.up * 2f, Vector3.down,
                out RaycastHit hit, 10f, mask, QueryTriggerInteraction.Ignore))
            {
                ground = hit.point.y;
            }
            else if (ZoneSystem.instance != null)
            {
                ground = ZoneSystem.instance.GetGroundHeight(position);
            }

            float level = Floating.GetLiquidLevel(position, 1f, LiquidType.Water);

            onWater = level > ground;

            return new Vector3(position.x, onWater ? level : ground, position.z);
        }

        private void Start()
        {
            // Without a material, the component disables itself, so Update never runs and nothing
            // is drawn.
            if (m_material == null)
            {
                enabled = false;

                return;
            }

            Vector3 surface = Surface(transform.position, out bool onWater);

            _tint = onWater ? WaterColor : m_color;

            GameObject plane = new GameObject("ring");

            plane.transform.SetParent(transform, false);

            // Lifted slightly off the ground and water so it isn't z-fighting.
            plane.transform.position = surface + Vector3.up * 0.05f;

            // The circle is drawn in the XY plane; turn it to lie along the
            // ground instead.
            plane.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);

            _line = plane.AddComponent<LineRenderer>();
            _line.sharedMaterial = m_material;
            // The points are local to the child. TransformZ faces the ribbon along the child's Z
            // axis, which the -90° turn points straight up, so the ring is seen flat from above.
            _line.useWorldSpace = false;
            _line.loop = true;
            _line.alignment = LineAlignment.TransformZ;
            _line.widthMultiplier = m_width;
            _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _line.receiveShadows = false;

            _line.positionCount = Segments;

            for (int index = 0; index < Segments; index++)
            {
                // 72 segments put a point every 5°, and loop closes the last point back to the
                // first.
                float angle = index * Mathf.PI * 2f / Segments;

                _line.SetPosition(index, new Vector3(
                    Mathf.Cos(angle) * m_radius,
                    Mathf.Sin(angle) * m_radius,
                    0f));
            }

            SetAlpha(m_alpha);
        }

        private void Update()
        {
            if (_line == null)
            {
                return;
            }

            _age += Time.deltaTime;

            // Alpha falls linearly to zero and stays there. Example: m_alpha 0.8 with a 3-second
            // lifetime gives 0.4 at 1.5 s. The 0.01 floor keeps a zero lifetime from dividing by
            // zero.
            SetAlpha(m_alpha * Mathf.Clamp01(1f - _age / Mathf.Max(m_lifetime, 0.01f)));
        }

        private void SetAlpha(float alpha)
        {
            Color colour = _tint;

            colour.a = alpha;

            _line.startColor = colour;
            _line.endColor = colour;
        }
    }

    /// <summary>
    /// Moves its object at a fixed velocity for m_time seconds, then finishes exactly once.
    /// </summary>
    public sealed class LabFlight : MonoBehaviour
    {
        public Vector3 m_velocity;

        public float m_time;

        public Vector3 m_target;

        public GameObject m_hit;

        private float _elapsed;

        private bool _done;

        private void Update()
        {
            if (_done)
            {
                return;
            }

            _elapsed += Time.deltaTime;

            // Movement is applied even on the frame that finishes, before any snap to the target.
            transform.position += m_velocity * Time.deltaTime;

            if (_elapsed < m_time)
            {
                return;
            }

            _done = true;

            // The snap to m_target and the impact spawn happen only when a hit prefab is set;
            // otherwise the object stops where it is.
            if (m_hit != null)
            {
                transform.position = m_target;

                Object.Instantiate(m_hit, m_target, Quaternion.identity);
            }

            foreach (ParticleSystem system in
                GetComponentsInChildren<ParticleSystem>())
            {
                // Emission stops but live particles are left to finish. Other renderers are hidden
                // at once, and the whole object goes after 2 seconds.
                system.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            }

            foreach (Renderer r in GetComponentsInChildren<Renderer>())
            {
                if (r is ParticleSystemRenderer)
                {
                    continue;
                }

                r.enabled = false;
            }

            Object.Destroy(gameObject, 2f);
        }
    }

    public sealed class NeckBond : MonoBehaviour
    {
        private void Start()
        {
            // Registers this component with the plugin once, when Unity starts it.
            Plugin.Claim(this);
        }
    }

    public sealed class ParryWaveEffect : StatusEffect
    {
        public override void Setup(Character character)
        {
            base.Setup(character);
            // Each Setup of this effect starts a parry wave on its character.
            Plugin.ParryWave(character);
        }
    }

    // Five incoming hits gather into one water bubble, which then bursts.
    public sealed class TideSphereEffect : StatusEffect
    {
        private int _charges;

        private float _idle;

        private List<Character> _targets;

        public override void Setup(Character character)
        {
            _targets = new List<Character>();
            _charges = 0;
            _idle = 0f;
            base.Setup(character);
        }

        public override void OnDamaged(HitData hit, Character attacker)
        {
            if (m_character == null
                || attacker == null
                || !m_character.IsOwner() || hit.GetTotalDamage() < Plugin.SphereMinDamage)
            {
                return;
            }

            _idle = 0f;
            _charges++;
            Plugin.TideChargeSplash(m_character);

            if (_charges >= Plugin.SphereMaxCharges)
            {
                _charges = 0;
                // On reaching SphereMaxCharges, the count resets first, then the wave is released
                // with the target list created in Setup.
                Plugin.ReleaseTideWave(m_character, _targets);
            }

            ShowCharges();
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);

            if (_charges <= 0)
            {
                return;
            }

            // Four quiet seconds: the air forgets the unfinished bubble.
            if ((_idle += dt) >= Plugin.SphereChargeDecay)
            {
                _charges = 0;
                ShowCharges();
            }
        }

        private void ShowCharges()
        {
            if (m_startEffectInstances == null)
            {
                return;
            }

            foreach (GameObject instance in m_startEffectInstances)
            {
                // Owner's ZDO, everywhere: the visual reads it identically.
                ZNetView view = instance != null
                    ? instance.GetComponent<ZNetView>() : null;

                // Only the owner of an instance's ZDO writes the count; other clients get it
                // through the ZDO.
                if (view != null && view.IsValid() && view.IsOwner())
                {
                    view.GetZDO().Set(TideSphereVisual.ChargeKey, _charges);
                }
            }
        }
    }

    // The glow answers with the count.
    public sealed class TideSphereVisual : MonoBehaviour
    {
        /// <summary>
        /// The same stable hash key is used by the writer in TideSphereEffect and by this reader.
        /// </summary>
        internal static readonly int ChargeKey
            = "SeaShard_TideSphereCharges".GetStableHashCode();

        private ZNetView _view;

        private Renderer[] _renderers;

        private Color[] _emission;

        private MaterialPropertyBlock _properties;

        private int _shown = -1;

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _renderers = GetComponentsInChildren<Renderer>(true);
            _emission = new Color[_renderers.Length];
            _properties = new MaterialPropertyBlock();

            // Each renderer's original emission colour is captured once, with black where the
            // material has none, so scaling never compounds.
            for (int i = 0; i < _renderers.Length; i++)
            {
                Material material = _renderers[i].sharedMaterial;

                _emission[i] = material != null
                    && material.HasProperty("_EmissionColor")
                    ? material.GetColor("_EmissionColor") : Color.black;
            }
        }

        private void Update()
        {
            if (_view == null || !_view.IsValid())
            {
                return;
            }

            int charges = _view.GetZDO().GetInt(ChargeKey, 0);

            // Renderers are touched only when the count changes.
            if (charges == _shown)
            {
                return;
            }

            _shown = charges;

            for (int i = 0; i < _renderers.Length; i++)
            {
                Renderer r = _renderers[i];

                r.GetPropertyBlock(_properties);
                // Emission rises 30% per charge; for example, 4 charges give 2.2 times the
                // original. A property block leaves the shared material itself unchanged.
                _properties.SetColor("_EmissionColor",
                    _emission[i] * (1f + 0.3f * charges));
                r.SetPropertyBlock(_properties);
            }
        }
    }

    // A light that flashes and goes out once. A flash never gets stronger,
    // only fainter. The prefab's own settings give the light colour; this
    // owns the timing alone.
    public sealed class FlashFade : MonoBehaviour
    {
        public float m_duration = 0.15f;

        private Light _light;

        private float _start;

        private float _time;

        private void Awake()
        {
            _light = GetComponent<Light>();

            // The starting intensity is read once, so every re-enable restarts from the prefab's
            // value rather than a faded one.
            _start = _light != null ? _light.intensity : 0f;
        }

        private void OnEnable()
        {
            _time = 0f;

            if (_light != null)
            {
                _light.enabled = true;
                _light.intensity = _start;
            }
        }

        private void Update()
        {
            if (_light == null || !_light.enabled)
            {
                return;
            }

            _time += Time.deltaTime;

            // The fade is linear; with the default 0.15 s duration, the light is at half strength
            // after 0.075 s. Once disabled, the light is left alone by Update.
            _light.intensity = _start * Mathf.Clamp01(
                1f - _time / Mathf.Max(0.01f, m_duration));

            if (_time >= m_duration)
            {
                _light.enabled = false;
            }
        }
    }

    // Held up, the staff guards the front of its bearer: a water body
    // following every look. It lives apart from the staff's own object and
    // shows only while the bearer blocks.
    public sealed class StaffWaterGuard : MonoBehaviour
    {
        public GameObject m_barrier;

        public Vector3 m_offset;

        private Humanoid _owner;

        private GameObject _instance;

        private ParticleSystem[] _particles;

        private Light[] _lights;

        private bool _on;

        private void Start()
        {
            _owner = GetComponentInParent<Humanoid>();

            VisEquipment visual = _owner != null
                ? _owner.GetComponent<VisEquipment>() : null;

            // Works only when this object hangs directly from one of the owner's hand attach
            // points and a barrier prefab is set. Otherwise it disables itself.
            if (visual == null || transform.parent == null
                || (transform.parent != visual.m_rightHand
                    && transform.parent != visual.m_leftHand)
                || m_barrier == null)
            {
                enabled = false;

                return;
            }

            // The barrier is spawned without a parent, so it follows the owner only through
            // LateUpdate and must be destroyed separately.
            _instance = Object.Instantiate(m_barrier);
            _particles = _instance.GetComponentsInChildren<ParticleSystem>(true);
            _lights = _instance.GetComponentsInChildren<Light>(true);
            Show(false);
        }

        private void LateUpdate()
        {
            if (_owner == null || _instance == null)
            {
                return;
            }

            Transform t = _owner.transform;

            // The offset turns with the owner. Example: offset (0, 1, 1) with the owner facing +X
            // puts the barrier at the owner's position + (1, 1, 0).
            _instance.transform.SetPositionAndRotation(
                t.position + t.rotation * m_offset, t.rotation);

            bool blocking = _owner.IsBlocking() && !_owner.IsDead();

            // Particles and lights switch only when the blocking state changes, not every frame.
            if (blocking != _on)
            {
                Show(blocking);
            }
        }

        private void Show(bool on)
        {
            _on = on;

            // Play(false) and Stop(false, …) act on each system alone; the array already holds
            // every child system. Stopping only ends emission, so existing particles fade out.
            foreach (ParticleSystem p in _particles)
            {
                if (on)
                {
                    p.Play(false);
                }
                else
                {
                    p.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                }
            }

            foreach (Light l in _lights)
            {
                l.enabled = on;
            }
        }

        private void OnDestroy()
        {
            if (_instance != null)
            {
                // The barrier is not a child of this object, so it has to be destroyed here along
                // with it.
                Object.Destroy(_instance);
            }
        }
    }
}
