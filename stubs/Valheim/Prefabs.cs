// Stand-in for the game's own prefabs, items and status effects that the plug-in looks up by name,
// built in code with just the parts it reads. Not the game's assets.
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using static Kit;
using Mod = HitData.DamageModifier;
using Kind = ItemDrop.ItemData.ItemType;

public static class GamePrefabs
{
    public static List<GameObject> Prefabs, Items;
    public static List<StatusEffect> StatusEffects;

    // Builds a fresh set under one inactive holder (prefabs don't run).
    public static void Build()
    {
        var h = Holder("GamePrefabs");
        var water = new Color(0.75f, 0.9f, 1f, 0.7f);
        var frost = new Color(0.7f, 0.9f, 1f, 0.6f);

        var splash = Go("fx_float_hitwater", h);
        Ps(splash, null, 0f, 12, 1f, 0.3f, 3f, water);
        Ps(splash, "ring", 0f, 1, 0.8f, 2f, 0f, water);
        Ps(splash, "vfx_water_surface", 8f, 0, 1.5f, 0.8f, 0.2f, water, 0.8f);
        Ps(splash, "GameObject", 0f, 20, 1.2f, 0.1f, 4f, water);
        Sfx(splash, "sfx_float_splash");
        Lamp(splash, new Color(0.6f, 0.8f, 1f), 1f, 4f);
        Timed(splash, 3f);

        var launch = Go("fx_iceshard_launch", h);
        Ps(launch, "smoke", 0f, 15, 1.5f, 1f, 1.5f, frost, 0.3f);
        Ps(launch, "shards", 0f, 10, 0.5f, 0.1f, 8f, frost);
        Lamp(launch, new Color(0.5f, 0.8f, 1f), 2f, 5f);
        launch.AddComponent<CamShaker>();
        Sfx(launch, "sfx_iceshard_launch");
        Timed(launch, 3f);

        var shards = Go("StaffIceShards", h);
        Ps(shards, null, 10f, 0, 1f, 0.15f, 0.3f, frost, 0.1f);
        Ps(shards, "flare", 2f, 0, 0.5f, 0.6f, 0f, frost, 0.05f);
        Ps(shards, "embers (1)", 8f, 0, 1.2f, 0.05f, 0.5f, frost, 0.1f);
        Ps(shards, "Particle System", 4f, 0, 1f, 0.3f, 0.1f, frost, 0.1f);

        Ps(Go("DvergerStaffIce_projectile", h), "smoke", 30f, 0, 0.8f, 0.5f, 0.3f, frost);

        var orbs = Go("vfx_FrostOrbs", h);
        orbs.AddComponent<ZNetView>();
        var orbMat = Mat("FrostOrbs_vfx_mat", "Standard", new Color(0.6f, 0.85f, 1f, 0.5f), new Color(0.2f, 0.5f, 0.8f));
        for (var i = 0; i < 3; i++) Model<MeshRenderer>(orbs, "orb" + i, orbMat).transform.localPosition = new Vector3(i - 1f, 1.2f, 0.5f);
        Ps(orbs, "frost", 6f, 0, 1f, 0.2f, 0.2f, frost, 0.8f);
        Lamp(orbs, new Color(0.5f, 0.8f, 1f), 1f, 3f);

        Lamp(Go("BlobMork", h), new Color(0.2f, 0.85f, 0.65f), 1.5f, 4f);
        Lamp(Go("GuckSack", h), new Color(0.6f, 0.9f, 0.2f), 1.2f, 6f);
        Lamp(Go("Wisp", h), new Color(0.7f, 0.85f, 1f), 2f, 8f);
        foreach (var name in new[] { "sfx_icestaff_start", "sfx_jotunwitch_attackball_impact", "sfx_serpent_idle" }) Sound(h, name);
        Sfx(Go("staff_OrbofAhri_projectile", h), "sfx_stafforbofahri_projectile_loop", 0.5f, 1f);
        var wetDrips = Go("vfx_Wet", h);
        Ps(wetDrips, null, 6f, 0, 0.8f, 0.05f, 0.5f, water, 0.4f);

        // The donor of the Tide Sphere: an area cast, a react status, block values, a textured model.
        var orbCast = Go("staff_frostorbs_aoe", h);
        orbCast.AddComponent<ZNetView>();
        var cast = orbCast.AddComponent<Aoe>();
        (cast.m_radius, cast.m_ttl, cast.m_hitOwner, cast.m_hitFriendly) = (3f, 0.2f, true, true);
        (cast.m_hitEffects, cast.m_initiateEffect) = (Fx(), Fx());
        var react = ScriptableObject.CreateInstance<SE_React>();
        react.name = "SE_FrostOrbsReact";
        var orbItem = Item(h, "StaffFrostOrbs", Kind.TwoHandedWeapon, Atk(orbCast, 40f, 10f), Atk(null, 0f, 10f));
        var orbStaff = orbItem.m_itemData.m_shared;
        (orbStaff.m_skillType, orbStaff.m_attackStatusEffect, orbStaff.m_blockPower, orbStaff.m_timedBlockBonus, orbStaff.m_deflectionForce) =
            (Skills.SkillType.BloodMagic, react, 10f, 1.5f, 20f);
        var frostMat = Mat("FrostOrbs_mat", "Standard", Color.white, new Color(0.3f, 0.6f, 1f));
        frostMat.SetTexture("_MainTex", Tex("FrostOrbs_d"));
        frostMat.SetTexture("_EmissionMap", Tex("FrostOrbs_e"));
        Model<MeshRenderer>(Go("attach", orbItem.gameObject), "default", frostMat);

        var roots = Go("attach", Item(h, "StaffGreenRoots", Kind.TwoHandedWeapon, Atk(null, 30f, 10f)).gameObject);
        Model<MeshRenderer>(roots, "default", Mat("TentacleStaff_mat"), Mat("TentacleStaff_Glow_Mat", "Standard", Color.white, new Color(0.3f, 0.9f, 0.4f)));
        Model<SkinnedMeshRenderer>(Item(h, "CapeAsksvin", Kind.Shoulder).gameObject, "attach_skin", Mat("CapeAsksvin_mat", "Custom/Creature"));

        // The atgeir's swing trail: its two ends are children of the trail object.
        var trailGo = Go("trail", Go("attach", Item(h, "AtgeirIron", Kind.TwoHandedWeapon, Atk(null, 0f, 20f)).gameObject));
        var trail = trailGo.AddComponent<MeleeWeaponTrail>();
        AccessTools.FieldRefAccess<MeleeWeaponTrail, Transform>("_base")(trail) = Go("base", trailGo).transform;
        AccessTools.FieldRefAccess<MeleeWeaponTrail, Transform>("_tip")(trail) = Go("tip", trailGo, new Vector3(0f, 1.5f, 0f)).transform;
        AccessTools.FieldRefAccess<MeleeWeaponTrail, Material>("_material")(trail) = Mat("trail_mat", "Particles/Standard Unlit");
        AccessTools.FieldRefAccess<MeleeWeaponTrail, Color[]>("_colors")(trail) = new[] { new Color(1f, 1f, 1f, 0.3f), new Color(1f, 1f, 1f, 0f) };
        AccessTools.FieldRefAccess<MeleeWeaponTrail, float>("_lifeTime")(trail) = 0.2f;

        var player = Go("Player", h);
        player.layer = LayerMask.NameToLayer("character");
        player.AddComponent<ZNetView>();
        player.AddComponent<Rigidbody>().mass = 2.5f;
        Capsule(player, 0.4f, 1.8f);
        var visual = Go("Visual", player);
        var vis = player.AddComponent<VisEquipment>();
        (vis.m_rightHand, vis.m_leftHand) = (Go("RightHand", visual, new Vector3(0.3f, 1.1f, 0.2f)).transform, Go("LeftHand", visual, new Vector3(-0.3f, 1.1f, 0.2f)).transform);
        var human = player.AddComponent<Player>();
        (human.m_name, human.m_faction, human.m_health) = ("Human", Character.Faction.Players, 100f);

        Creature(h, "Deer", Character.Faction.AnimalsVeg, 10f);
        Creature(h, "Greydwarf", Character.Faction.ForestMonsters, 40f);
        Creature(h, "Wolf", Character.Faction.MountainMonsters, 80f, Mod.Resistant);
        Creature(h, "Hatchling", Character.Faction.MountainMonsters, 100f, Mod.Immune);
        Creature(h, "Lox", Character.Faction.PlainsMonsters, 1000f);
        Creature(h, "Surtling", Character.Faction.Demon, 20f, Mod.Weak);

        var slimed = ScriptableObject.CreateInstance<SE_Stats>();
        (slimed.name, slimed.m_name, slimed.m_ttl, slimed.m_speedModifier, slimed.m_startEffects) = ("Slimed", "$se_slimed_name", 3f, -0.2f, Fx());
        var wet = ScriptableObject.CreateInstance<SE_Stats>();
        (wet.name, wet.m_name, wet.m_ttl, wet.m_startEffects) = ("Wet", "$se_wet_name", 60f, Fx(wetDrips));
        wet.m_startEffects.m_effectPrefabs[0].m_attach = true;

        Prefabs = h.transform.Cast<Transform>().Select(t => t.gameObject).ToList();
        Items = Prefabs.Where(p => p.GetComponent<ItemDrop>() != null).ToList();
        StatusEffects = new List<StatusEffect> { slimed, wet };
    }
}

// Small builders shared by the game's prefabs and the RtD Ocean stand-in.
internal static class Kit
{
    internal static GameObject Holder(string name)
    {
        var holder = new GameObject(name);
        holder.SetActive(false);
        return holder;
    }

    // Made under its parent first, so its components don't wake while being built.
    internal static GameObject Go(string name, GameObject parent, Vector3 at = default)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = at;
        return go;
    }

    internal static Material Mat(string name, string shader = "Standard", Color? colour = null, Color? glow = null)
    {
        var m = new Material(Shader.Find(shader)) { name = name };
        if (colour != null) m.SetColor(m.HasProperty("_TintColor") ? "_TintColor" : "_Color", colour.Value);
        if (glow != null) m.SetColor("_EmissionColor", glow.Value);
        return m;
    }

    /// <summary>
    /// A blank 4x4 texture carrying only the name, not the game's image.
    /// </summary>
    internal static Texture2D Tex(string name) => new Texture2D(4, 4) { name = name };

    internal static T Model<T>(GameObject parent, string name, params Material[] materials) where T : Renderer
    {
        var r = Go(name, parent).AddComponent<T>();
        r.sharedMaterials = materials;
        return r;
    }

    // One emitter (on the parent itself when name is null): looping when it has a rate, else one burst; fades out.
    internal static ParticleSystem Ps(GameObject parent, string name, float rate, int burst, float life, float size, float speed, Color colour, float radius = 0.2f)
    {
        var ps = (name == null ? parent : Go(name, parent)).AddComponent<ParticleSystem>();
        var main = ps.main;
        (main.loop, main.duration, main.playOnAwake, main.startColor) = (rate > 0f, 1f, true, colour);
        main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.7f, life);
        main.startSize = new ParticleSystem.MinMaxCurve(size * 0.8f, size * 1.2f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.5f, speed);
        main.maxParticles = Mathf.CeilToInt(rate * life) + burst + 4;
        var emission = ps.emission;
        emission.rateOverTime = rate;
        emission.SetBursts(burst > 0 ? new[] { new ParticleSystem.Burst(0f, (short)burst) } : new ParticleSystem.Burst[0]);
        var shape = ps.shape;
        (shape.enabled, shape.shapeType, shape.radius) = (true, ParticleSystemShapeType.Sphere, radius);
        var fade = ps.colorOverLifetime;
        fade.enabled = true;
        var gradient = new Gradient();
        gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
        fade.color = gradient;
        ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = Mat(ps.name + "_mat", "Particles/Standard Unlit", colour);
        return ps;
    }

    internal static Light Lamp(GameObject parent, Color colour, float intensity, float range)
    {
        var light = Go("Point light", parent, new Vector3(0f, 0.5f, 0f)).AddComponent<Light>();
        (light.type, light.color, light.intensity, light.range) = (LightType.Point, colour, intensity, range);
        return light;
    }

    internal static GameObject Sfx(GameObject parent, string name, float min = 0.8f, float max = 1f)
    {
        var go = Go(name, parent);
        var sfx = go.AddComponent<ZSFX>();
        (sfx.m_minVol, sfx.m_maxVol) = (min, max);
        go.AddComponent<AudioSource>();
        return go;
    }

    // A sound prefab as the game has them: networked, gone after it has played.
    internal static GameObject Sound(GameObject holder, string name)
    {
        var go = Go(name, holder);
        go.AddComponent<ZNetView>();
        Sfx(go, "audio");
        Timed(go, 2f);
        return go;
    }

    internal static void Timed(GameObject go, float timeout)
    {
        var timed = go.AddComponent<TimedDestruction>();
        (timed.m_timeout, timed.m_triggerOnAwake) = (timeout, true);
    }

    internal static EffectList Fx(params GameObject[] prefabs) => new EffectList
    {
        m_effectPrefabs = prefabs.Select(p => new EffectList.EffectData { m_prefab = p, m_enabled = true }).ToArray()
    };

    internal static Attack Atk(GameObject projectile, float eitr, float stamina, float velocity = 0f, GameObject spawn = null, EffectList start = null) => new Attack
    {
        m_attackProjectile = projectile, m_attackEitr = eitr, m_attackStamina = stamina, m_projectileVel = velocity,
        m_spawnOnTrigger = spawn, m_startEffect = start ?? Fx(), m_triggerEffect = Fx()
    };

    internal static ItemDrop Item(GameObject holder, string name, ItemDrop.ItemData.ItemType type, Attack attack = null, Attack secondary = null)
    {
        var go = Go(name, holder);
        go.layer = LayerMask.NameToLayer("item");
        go.AddComponent<ZNetView>();
        var drop = go.AddComponent<ItemDrop>();
        var icon = Tex(name + "_icon");
        drop.m_itemData = new ItemDrop.ItemData
        {
            m_shared = new ItemDrop.ItemData.SharedData
            {
                m_name = "$item_" + name.ToLowerInvariant(), m_itemType = type, m_attack = attack ?? Atk(null, 0f, 0f),
                m_secondaryAttack = secondary ?? Atk(null, 0f, 0f),
                m_icons = new[] { Sprite.Create(icon, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 100f) }
            }
        };
        return drop;
    }

    internal static void Capsule(GameObject go, float radius, float height)
    {
        var capsule = go.AddComponent<CapsuleCollider>();
        (capsule.center, capsule.radius, capsule.height) = (new Vector3(0f, height / 2f, 0f), radius, height);
    }

    internal static Character Creature(GameObject holder, string name, Character.Faction faction, float health,
        HitData.DamageModifier frost = HitData.DamageModifier.Normal, bool boss = false)
    {
        var go = Go(name, holder);
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>().mass = 5f;
        Capsule(go, 0.5f, 2f);
        var c = go.AddComponent<Character>();
        (c.m_name, c.m_faction, c.m_health, c.m_boss) = ("$enemy_" + name.ToLowerInvariant(), faction, health, boss);
        c.m_damageModifiers.m_frost = frost;
        return c;
    }

    internal static void Drops(Character c, params (GameObject prefab, float chance)[] drops) =>
        c.gameObject.AddComponent<CharacterDrop>().m_drops = drops
            .Select(d => new CharacterDrop.Drop { m_prefab = d.prefab, m_amountMin = 1, m_amountMax = 1, m_chance = d.chance }).ToList();
}
