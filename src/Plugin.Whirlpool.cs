/*
 * Builds and drives a staff's spin attack that casts a whirlpool. At setup, AssignWhirlpool points
 * the secondary attack at the whirlpool aura and sets its costs, and EnsureSpinBurst turns a
 * cached block-splash prefab into two one-shot water columns. When a matching Aoe is set up,
 * OnAoeSetup moves the whirlpool to the ground under the crosshair. On the client that owns the
 * aura it also runs the caster-centred ebb shove and attaches a WhirlCurrent. WhirlPulse and Ebb
 * both fill the shared _spinTargets scratch list, and the particle helpers at the end retint, fade
 * or silence effects copied from game prefabs.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SeaShardArsenal;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Goes through every particle system under the aura, inactive ones included. Water parts, and
    /// any system not named keepOnly when keepOnly is given, are silenced; the rest are tinted with
    /// FallbackGlow and counted. A null keepOnly therefore tints every non-water system.
    /// </summary>
    private int TintAura(GameObject aura, string keepOnly, float alpha, float startDelay)
    {
        var count = 0;
        foreach (var particles in aura.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (WaterParts.Contains(particles.name) || (keepOnly != null && particles.name != keepOnly))
            {
                Silence(particles);
                continue;
            }
            TintSea(particles, FallbackGlow, alpha);
            // Only a positive delay is written, so zero keeps the source prefab's own start delay.
            if (startDelay > 0f)
            {
                var main = particles.main;
                main.startDelay = startDelay;
            }
            count++;
        }
        return count;
    }

    /// <summary>
    /// The slow copy is cached across calls; if MakeSlow returned null, a later call tries again.
    /// </summary>
    private void EnsureSlowEffects(ObjectDB db)
    {
        _slowBoss = _slowBoss != null ? _slowBoss : MakeSlow(db, SlowBossName, SlowBossSpeed);
        // Registers the status only when ObjectDB has no entry under its name's stable hash, so
        // repeated calls never add a duplicate.
        if (_slowBoss != null && db.GetStatusEffect(_slowBoss.name.GetStableHashCode()) == null)
            db.m_StatusEffects.Add(_slowBoss);
        EnsureDepthEffects(db);
    }

    // copy of the game's slime slow at a fixed speed, no effects
    private SE_Stats MakeSlow(ObjectDB db, string name, float speed, float lifetime = SlowLifetime)
    {
        // The pattern match fails both when the slime status is absent and when it is not an
        // SE_Stats; either way there is no slow and callers get null.
        if (db.GetStatusEffect(SlowSource.GetStableHashCode()) is not SE_Stats source)
        {
            WarnOnce(SlowSource, "slime status not found, no slow");
            return null;
        }
        // Instantiate clones the asset, so the field edits below leave the game's own slime status
        // unchanged.
        var effect = UnityEngine.Object.Instantiate(source);
        effect.name = name;
        effect.m_ttl = lifetime;
        effect.m_speedModifier = speed;
        effect.m_startEffects = new EffectList();
        // The clone has no scene or parent, so this flag keeps Unity from unloading it as an
        // unused asset.
        effect.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Logger.LogInfo($"Status {name}: copy of {SlowSource}, speed {speed:P0}, {lifetime} s per hit");
        return effect;
    }

    private void AssignWhirlpool(Attack secondary)
    {
        // Only an attack that already spawns something on trigger is rewired; others keep their
        // costs too.
        if (_whirlpool == null || secondary.m_spawnOnTrigger == null) return;
        secondary.m_spawnOnTrigger = _whirlpool;
        secondary.m_attackStamina = SpinStamina;
        secondary.m_attackEitr = SpinEitr;
    }

    // aura wears puddle, whirlpool or shoal name, retinted water
    private void OnAoeSetup(Aoe aoe, Character owner, Vector3 velocity, float hitNoise, HitData hitData,
        ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        var name = aoe.gameObject.name;
        // Prefix matching is used because Unity names spawned instances with a suffix such as
        // "(Clone)".
        var whirl = name.StartsWith(WhirlpoolName);
        var puddle = name.StartsWith(PuddleName);
        if (!whirl && !puddle && !name.StartsWith(ShoalName)) return;
        // Player-cast puddles, whirlpools and shoals all train ElementalMagic, before the branches
        // below return.
        if (owner != null && owner.IsPlayer()) aoe.m_skill = Skills.SkillType.ElementalMagic;
        if (puddle) { SpreadPuddle(aoe); return; }
        // Shoals stop here, after the skill change.
        if (!whirl) return;

        // whirlpool anchors on the crosshair ground instead of the climbed mound
        var player = owner as Player;
        // For a player the crosshair point is used, otherwise the aura's current spot;
        // GroundRing.Surface then gives the point the aura is moved to.
        var surface = GroundRing.Surface(player != null
            ? AimPoint(player, WhirlRange) : aoe.transform.position, out _);
        aoe.transform.position = surface;
        var view = aoe.GetComponent<ZNetView>();
        // The ZDO position is set as well so the networked record agrees with the moved transform;
        // the null-conditionals skip this when there is no view or ZDO.
        view?.GetZDO()?.SetPosition(surface);

        // Only the client owning both the caster and the aura's ZNetView runs the ebb and adds the
        // current, so the shove happens once instead of on every client.
        if (owner != null && owner.IsPlayer() && owner.IsOwner()
            && view != null && view.IsOwner())
        {
            Ebb(owner);
            // drives the closing swirl, on the owner
            var pull = aoe.gameObject.AddComponent<WhirlCurrent>();
            pull.m_owner = owner;
            pull.m_radius = aoe.m_radius;
            pull.m_life = aoe.m_ttl;
        }
        // The shoal is spawned at the same ground point and given the whirlpool's owner, velocity
        // and hit data.
        if (_shoal != null)
            UnityEngine.Object.Instantiate(_shoal, surface, Quaternion.identity)
                .GetComponent<Aoe>()?.Setup(owner, velocity, hitNoise, hitData, item, ammo);
    }

    // terrain, water and characters the spell ray may end on
    private static int AimMask
    {
        get
        {
            // -1 marks "not built yet"; the layer mask is computed on first use and cached.
            if (_aimMask == -1)
                _aimMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                    "terrain", "vehicle", "character", "character_net", "character_ghost", "character_noenv",
                    "hitbox");
            return _aimMask;
        }
    }

    // ground point the crosshair targets, eye ray, player excluded
    internal static Vector3 AimPoint(Player player, float range)
    {
        var forward = player.GetLookDir();
        var eye = player.GetEyePoint();
        var origin = player.transform.position;
        // The ray is cast 10 m beyond range, and hits are sorted by distance because RaycastAll
        // returns them unordered.
        var hits = Physics.RaycastAll(eye, forward, range + 10f, AimMask, QueryTriggerInteraction.Ignore);
        foreach (var hit in hits.OrderBy(h => h.distance))
            if (hit.collider.GetComponentInParent<Player>() != player)
            {
                var p = hit.point - origin; p.y = 0f;
                // Range is measured horizontally from the feet. With range 20 and a hit 30 m away
                // on flat ground, the result is origin + 20 m along the flat direction, at the
                // caster's height rather than the hit's.
                return p.magnitude <= range ? hit.point : origin + p.normalized * range;
            }
        // With no hit, the flat look direction is used, falling back to body forward when looking
        // almost straight up or down (horizontal part under 0.1).
        var flat = forward; flat.y = 0f;
        return origin + (flat.sqrMagnitude > 0.01f ? flat.normalized : player.transform.forward) * range;
    }

    // water columns for the closing swirl and the opening ebb
    private void EnsureSpinBurst(ZNetScene scene)
    {
        // Built once, and only after the block-splash source exists; the ring radius follows the
        // whirlpool Aoe when it is set, otherwise 6.75 m.
        if (_spinBurst != null || _blockSplash == null) return;
        var ring = _whirlpool != null && _whirlpool.GetComponent<Aoe>() is { } whirl
            ? whirl.m_radius : 6.75f;
        _spinBurst = WaterColumn(scene, "SeaPoisonStaff_spinburst", 2.5f, ring);
        var sound = AddSound(scene, _spinBurst, WhirlCloseSound);
        _ebb = WaterColumn(scene, "SeaShard_ebb", 1.2f, EbbRadius);
        Logger.LogInfo($"Created {_spinBurst.name} (whirlpool closing, x2.5, ring {ring:0.##} m, sound {sound})"
            + $" and {_ebb.name} (ebb at the caster, x1.2, ring {EbbRadius} m) from {BlockSplashName}");
    }

    // flare with bubbles dropped, one shot, self removing; ring turns surge outward, 0.7x alpha
    private GameObject WaterColumn(ZNetScene scene, string name, float scale, float ring)
    {
        // Parented to the holder with worldPositionStays false, so it keeps the source's local
        // transform.
        var column = UnityEngine.Object.Instantiate(_blockSplash, Holder().transform, false);
        column.name = name;
        // The column scale is divided by the source flare's scale; for example 2.5 /
        // BlockSplashScale gives the multiplier applied to the copy.
        ScaleEffect(column, scale / BlockSplashScale);  // source flare 0.6x, the column adds its own scale
        var bubbles = FindChild(column, "WaterBubbles");
        // DestroyImmediate removes parts at once, so the template has no bubbles or sound sources
        // by the time it is copied.
        if (bubbles != null) UnityEngine.Object.DestroyImmediate(bubbles.gameObject);
        foreach (var sfx in column.GetComponentsInChildren<ZSFX>(true))
            UnityEngine.Object.DestroyImmediate(sfx);
        foreach (var audio in column.GetComponentsInChildren<AudioSource>(true))
            UnityEngine.Object.DestroyImmediate(audio);
        // The radial speed follows the ring: 6.75 m gives 6.5, and a 13.5 m ring gives 13.
        var outward = 6.5f * ring / 6.75f;  // source ring, surge ebb spreads out
        foreach (var particles in column.GetComponentsInChildren<ParticleSystem>(true))
        {
            // The flare cone fires upward with its own speed; the droplets get gravity and faster
            // lift; any other system only drifts outward.
            var flare = particles.name == "WaterExplosionSmall";
            var droplets = particles.name == "WaterDroplets";
            particles.transform.localRotation = Quaternion.identity;
            ScaleAlpha(particles, 0.7f * Fx);
            var main = particles.main;
            main.loop = false;
            main.startDelay = 0f;
            main.startLifetime = flare ? new ParticleSystem.MinMaxCurve(0.5f, 0.8f)
                : new ParticleSystem.MinMaxCurve(0.65f, 0.95f);
            main.startSpeed = flare ? new ParticleSystem.MinMaxCurve(2f, 3.5f)
                : new ParticleSystem.MinMaxCurve(0f);
            main.gravityModifier = droplets ? 0.35f : 0f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Caps and bursts both scale with Fx. At Fx 1.5 the cap is 36 and the bursts are 24,
            // 20 and 15.
            main.maxParticles = Mathf.RoundToInt(24f * Fx);
            var shape = particles.shape;
            shape.shapeType = flare ? ParticleSystemShapeType.Cone : ParticleSystemShapeType.Circle;
            // Turning the shape -90° about x points its axis up, so the cone sprays vertically and
            // the circle lies flat.
            shape.rotation = new Vector3(-90f, 0f, 0f);
            shape.radius = 0.45f;
            shape.angle = 30f;
            var velocity = particles.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.radial = flare ? 1.2f : outward;
            velocity.x = 0f;
            velocity.y = flare ? 0f : droplets ? 2f : 1.1f;
            velocity.z = 0f;
            var force = particles.forceOverLifetime;
            force.enabled = false;
            var emission = particles.emission;
            emission.rateOverTime = 0f;
            emission.rateOverDistance = 0f;
            emission.SetBursts(new[]
            {
                new ParticleSystem.Burst(0f, (short)Mathf.RoundToInt((flare ? 16 : droplets ? 13 : 10) * Fx))
            });
        }
        AddSpinRing(scene, column, ring);
        // ToList snapshots the components before any are destroyed.
        foreach (var shaker in column.GetComponentsInChildren<CamShaker>(true).ToList())
            UnityEngine.Object.DestroyImmediate(shaker);
        // Each spawned column removes itself 1.3 s after Awake, past the longest 0.95 s particle
        // life.
        var timed = column.GetComponent<TimedDestruction>();
        if (timed != null)
        {
            timed.m_timeout = 1.3f;
            timed.m_triggerOnAwake = true;
        }
        return column;
    }

    // spin release: the ebb shoves enemies near the caster outward
    private void Ebb(Character owner)
    {
        // Centre is the caster's position, so the ebb's reach does not follow the aura moved to
        // the crosshair.
        var centre = owner.transform.position;
        if (_ebb != null)
        {
            var surface = GroundRing.Surface(centre, out _);
            UnityEngine.Object.Instantiate(_ebb, surface + Vector3.up * 0.3f, Quaternion.identity);
        }
        // Cleared first so characters from an earlier Ebb or WhirlPulse are not pushed again.
        _spinTargets.Clear();
        Character.GetCharactersInRange(centre, EbbRadius, _spinTargets);
        foreach (var character in _spinTargets)
        {
            // Dead characters, bosses, the caster and non-enemies are never moved.
            if (character == null || character == owner || character.IsDead() || character.IsBoss()
                || !BaseAI.IsEnemy(owner, character))
                continue;
            var dir = character.transform.position - centre;
            dir.y = 0f;
            // A target standing within 0.1 m of the centre is pushed along the caster's forward
            // instead of a zero direction.
            Shove(owner, character, dir.sqrMagnitude > 0.01f
                ? dir.normalized : owner.transform.forward, ParryPush);
        }
    }

    // damageless, unblockable shove, stagger multiplier zero keeps the stagger off
    internal static void Shove(Character owner, Character target, Vector3 dir, float force)
    {
        // No damage is filled in, so the hit carries only push force. It cannot be blocked or
        // dodged, and the zero stagger multiplier keeps it from staggering.
        var hit = new HitData
        {
            m_dir = dir,
            m_point = target.GetCenterPoint(),
            m_pushForce = force,
            m_staggerMultiplier = 0f,
            m_hitType = HitData.HitType.PlayerHit,
            m_blockable = false,
            m_dodgeable = false
        };
        hit.SetAttacker(owner);
        target.Damage(hit);
    }

    // closing swirl staggers enemies toward the centre,
    //   opening pulse shoves them toward it
    internal void WhirlPulse(Character owner, Vector3 centre, float radius, bool closing)
    {
        _spinTargets.Clear();
        Character.GetCharactersInRange(centre, radius, _spinTargets);
        // Only the closing pulse shows the water column, 0.3 m above the centre.
        if (closing && _spinBurst != null)
            UnityEngine.Object.Instantiate(_spinBurst, centre + Vector3.up * 0.3f, Quaternion.identity);
        foreach (var character in _spinTargets)
        {
            if (character == null || character == owner || character.IsDead() || character.IsBoss()
                || !BaseAI.IsEnemy(owner, character))
                continue;
            var toward = centre - character.transform.position;
            toward.y = 0f;
            var distance = toward.magnitude;
            if (closing)
                // flinch, sustained slide on WhirlCurrent
                character.Stagger(distance > 0.01f ? -toward / distance : Vector3.forward);
            else
            {
                // Travel is capped by PullStep and stops PullHold short of the centre. At 5 m out
                // it is 4 if PullStep allows; at 1.1 m it is 0.1 and is skipped below.
                var travel = Mathf.Min(PullStep, distance - PullHold);  // stop one metre out
                // too short a travel is skipped
                if (travel < 0.2f) continue;
                var body = character.GetComponent<Rigidbody>();
                var mass = body != null ? body.mass : 1f;
                // Launch grows with the square root of travel and force is scaled by mass. Travel
                // 4 gives 40, and a 2.5 mass body gets force 40; a character without a Rigidbody
                // counts as mass 1.
                var launch = 20f * Mathf.Sqrt(travel);
                Shove(owner, character, toward / distance, launch * mass / 2.5f);
            }
        }
    }

    // spin attack sounds and trail, summary for the log
    private string PatchSpin(ZNetScene scene, GameObject staff, Attack secondary)
    {
        // Configured sound names are appended to the existing start and impact lists, not swapped
        // in.
        AddSounds(scene, secondary.m_startEffect, _spinSounds.Value);
        AddSounds(scene, secondary.m_triggerEffect, _spinImpactSounds.Value);
        // stock swing trail on the staff
        var trail = _spinTrail.Value ? AddSpinTrail(scene, staff) : "off";
        // The summary reads the attack after any rewiring, so it shows the aura and costs actually
        // in use.
        return $"aura {(secondary.m_spawnOnTrigger != null ? secondary.m_spawnOnTrigger.name : "none")} at the crosshair (up to {WhirlRange} m), "
            + $"cost {secondary.m_attackEitr} eitr / {secondary.m_attackStamina} stamina, start: {Names(secondary.m_startEffect.m_effectPrefabs)}, "
            + $"impact: {Names(secondary.m_triggerEffect.m_effectPrefabs)}, trail: {trail}";
    }

    // frost launch mist as the long liquid swirl around the whirlpool,
    //   retinted cyan and clamped below the impact burst size
    private string AddSeaMist(ZNetScene scene, Aoe aura)
    {
        // The mist is copied from the frost launch effect's "smoke" child; without it the aura
        // gets no mist and the caller sees "missing".
        var source = FindChild(Find(scene, ReleaseSource), "smoke");
        if (source == null)
        {
            WarnOnce("shoal-mist", "frost staff launch mist not found, no shoal mist");
            return "missing";
        }
        var mist = CopyChild(source.gameObject, aura.transform);
        mist.name = "sea_mist";
        mist.transform.localPosition = new Vector3(0f, 0.1f, 0f);
        foreach (var particles in mist.GetComponentsInChildren<ParticleSystem>(true))
        {
            TintSea(particles, HeadSparkColour, 1.5f * Brightness);
            var main = particles.main;
            // Matching the aura's activation delay keeps the mist silent through the windup.
            main.startDelay = aura.m_activationDelay;  // silent through the windup
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 1.8f);
            main.startSize = new ParticleSystem.MinMaxCurve(1.1f, 1.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.03f, 0.12f);
            main.gravityModifier = 0f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 20;
            // flat circle above the footing
            var shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            // A 6.75 m aura gives a mist circle of about 5.7 m, inside the aura's edge.
            shape.radius = aura.m_radius * 0.85f;
            shape.rotation = new Vector3(90f, 0f, 0f);
            var force = particles.forceOverLifetime;
            force.enabled = false;
            var rotation = particles.rotationBySpeed;
            rotation.enabled = false;
            var emission = particles.emission;
            // Bursts are cleared so only the steady 6/s flow remains; with lifetimes up to 1.8 s
            // about 11 particles live at once, under the cap of 20.
            emission.SetBursts(Array.Empty<ParticleSystem.Burst>());
            emission.rateOverTime = 6f;
            emission.rateOverDistance = 0f;
        }
        return $"{ReleaseSource}/smoke, low foam mist 1.1-1.8 m, 6/s (max 20)";
    }

    // spin trail as the stock swing streak, attached at the staff mesh centre
    private string AddSpinTrail(ZNetScene scene, GameObject staff)
    {
        var source = SourceTrail(scene);
        var attach = staff.transform.Find(StaffMeshPath);
        // The trail needs both the stock trail and the staff mesh transform; if either is absent,
        // no trail is added.
        if (source == null || attach == null)
        {
            WarnOnce("trail", "atgeir trail or staff mesh not found, no spin trail");
            return "missing";
        }
        var trail = CopyChild(source.gameObject, attach);
        trail.name = "SeaShardArsenal_trail";
        trail.transform.localScale = Vector3.one;
        var meleeTrail = trail.GetComponent<MeleeWeaponTrail>();
        var baseEnd = TrailBaseRef(meleeTrail);
        var tipEnd = TrailTipRef(meleeTrail);
        // Both trail ends must be transforms inside the copy, so the positions set below move only
        // the copy and never the source prefab; otherwise the copy is discarded.
        if (baseEnd == null || tipEnd == null || !baseEnd.IsChildOf(trail.transform) || !tipEnd.IsChildOf(trail.transform))
        {
            UnityEngine.Object.DestroyImmediate(trail);
            WarnOnce("trail-ends", "atgeir trail ends are not part of the trail object, no spin trail");
            return "missing";
        }
        baseEnd.localPosition = TrailBase;
        tipEnd.localPosition = TrailTip;
        var glow = FallbackGlow;
        // The colour fades from the glow, at TrailAlpha × Brightness clamped to 1, to fully
        // transparent at the tail.
        TrailColours(meleeTrail) = new[] { glow with { a = Mathf.Clamp01(TrailAlpha * Brightness) }, glow with { a = 0f } };
        TrailLife(meleeTrail) = TrailLifetime;
        // The copied trail starts with emission off.
        meleeTrail.Emit = false;
        return $"{TrailSource} trail, {TrailLifetime:0.00} s";
    }

    private MeleeWeaponTrail SourceTrail(ZNetScene scene)
    {
        // Returns the first MeleeWeaponTrail in the TrailSource prefab, inactive children
        // included, or null when either is absent.
        var attackPrefab = Find(scene, TrailSource);
        return attackPrefab == null ? null
            : attackPrefab.GetComponentsInChildren<MeleeWeaponTrail>(true).FirstOrDefault();
    }

    // lab sounds straight onto an effect list, comma separated names
    private void AddSounds(ZNetScene scene, EffectList list, string names)
    {
        // The array is copied into a list, extended with the parsed names, and written back,
        // because arrays cannot grow in place.
        var effects = list.m_effectPrefabs.ToList();
        AddEffects(scene, effects, ParseList(names));
        list.m_effectPrefabs = effects.ToArray();
    }


    /// <summary>
    /// Returns a new, longer array and leaves the input as it was; variant -1 with enabled true
    /// adds the prefab as a plain entry.
    /// </summary>
    private static EffectList.EffectData[] AppendEffect(EffectList.EffectData[] effects, GameObject prefab) =>
        effects.Append(new EffectList.EffectData { m_prefab = prefab, m_enabled = true, m_variant = -1 })
            .ToArray();

    // keeps a particle system alive for others while leaving the client silent
    private static void Silence(ParticleSystem particles)
    {
        // Emission and the renderer are switched off while the ParticleSystem component stays on
        // the object.
        var emission = particles.emission;
        emission.enabled = false;
        var renderer = particles.GetComponent<ParticleSystemRenderer>();
        if (renderer != null) renderer.enabled = false;
    }

    // scales the start colour's alpha only, shape and tint untouched
    private static void ScaleAlpha(ParticleSystem particles, float factor)
    {
        // A factor of about 1 changes nothing, so it returns early; gradient start colours fall
        // through the switch untouched.
        if (Mathf.Approximately(factor, 1f)) return;
        var main = particles.main;
        var colour = main.startColor;
        switch (colour.mode)
        {
            case ParticleSystemGradientMode.Color:
                var fixedColour = colour.color;
                // Alpha is clamped, so 0.8 × 1.5 gives 1, not 1.2.
                fixedColour.a = Mathf.Clamp01(fixedColour.a * factor);
                main.startColor = fixedColour;
                break;
            case ParticleSystemGradientMode.TwoColors:
                var minColour = colour.colorMin;
                var maxColour = colour.colorMax;
                minColour.a = Mathf.Clamp01(minColour.a * factor);
                maxColour.a = Mathf.Clamp01(maxColour.a * factor);
                main.startColor = new ParticleSystem.MinMaxGradient(minColour, maxColour);
                break;
        }
    }

    // water tint keeping source alpha, and a white colour-over-lifetime
    //   that keeps its alpha keys so the tint is not recoloured
    private static void TintSea(ParticleSystem particles, Color colour, float alphaFactor)
    {
        // After the start colour is tinted, the lifetime colour keys become white so multiplying
        // by them leaves the tint as is; a disabled colour-over-lifetime is left alone.
        Tint(particles, colour, alphaFactor);
        var fade = particles.colorOverLifetime;
        if (!fade.enabled) return;
        var lifetime = fade.color;
        var gradient = lifetime.gradient;
        if (gradient != null)
        {
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                gradient.alphaKeys);
            fade.color = gradient;
        }
        else
        {
            // With no gradient, the lifetime colour is a constant; white with that constant's
            // alpha keeps the fade.
            var white = Color.white;
            white.a = lifetime.color.a;
            fade.color = white;
        }
    }

    private static void Tint(ParticleSystem particles, Color colour, float alphaFactor)
    {
        var main = particles.main;
        var current = main.startColor;
        // Two-colour sources use the brighter end's alpha and gradient modes count as 1. A
        // two-colour start becomes a single colour.
        var sourceAlpha = current.mode switch
        {
            ParticleSystemGradientMode.Color => current.color.a,
            ParticleSystemGradientMode.TwoColors => current.colorMax.a,
            _ => 1f
        };
        // A source alpha of 0.6 with factor 1.5 gives 0.9; factor 2 would give 1.2, clamped to 1.
        colour.a = Mathf.Clamp01(sourceAlpha * alphaFactor);
        main.startColor = colour;
    }
    private readonly List<SE_DepthsFeed> _feeds = new();
    private readonly Dictionary<string, GameObject> _heavyDrips = new();
    private readonly List<FxLayer> _layers = new();
    private readonly List<FxLayer> _shotLayers = new();
    private readonly List<FxLayer> _trailLayers = new();
    private readonly List<FxLayer> _launchLayers = new();
    private readonly List<FxLayer> _hitLayers = new();
    private readonly List<FxLayer> _whirlLayers = new();
    private readonly List<ConfigEntryBase> _labEntries = new();
    private int _order = 1000;
    private Vector3 _orbScale = Vector3.one;

    private float _labChanged = -1f;

    private readonly HashSet<Material> _painted = new();

    private readonly HashSet<string> _warned = new();

    private float _lastBlockSplash = -100f;
    private float _lastStaffParry = -100f;
    /// <summary>
    /// Scratch list shared by Ebb and WhirlPulse; each fills it afresh before use.
    /// </summary>
    private readonly List<Character> _spinTargets = new();
}
