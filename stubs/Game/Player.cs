// Stands in for the game's class Player: a player's character (the local one in m_localPlayer), with what the fixes
// read and patch: its saved custom data, seasonal recipes and pieces, ghost and debug-fly modes, equipment bonuses
// (max adrenaline), snapping of building pieces and its on-screen messages.
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;

    private static List<Player> s_players = new List<Player>();

    // The item fields that are equipment bonuses, in the order of m_equipmentModifierValues.
    private static FieldInfo[] s_equipmentModifierSourceFields =
    {
        typeof(ItemDrop.ItemData.SharedData).GetField(nameof(ItemDrop.ItemData.SharedData.m_maxAdrenaline)),
        typeof(ItemDrop.ItemData.SharedData).GetField(nameof(ItemDrop.ItemData.SharedData.m_movementModifier)),
    };

    private static long s_nextPlayerID = 1000L;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_maxInteractDistance = 5f;
    public float m_baseMaxAdrenaline;
    public bool m_placeMode;
    public bool m_attached;
    public bool m_teleporting;
    public bool m_debugFly;
    public MonoBehaviour m_doodadController;
    public CraftingStation m_currentStation;
    public List<Recipe> m_knownRecipes = new List<Recipe>();
    public List<GameObject> m_availablePieces = new List<GameObject>();

    // What the player looks at (the game finds it with a ray from the camera).
    public GameObject m_hovering;

    private long m_playerID = s_nextPlayerID++;
    private Skills m_skills;
    private List<SeasonalItemGroup> m_seasonalItemGroups = new List<SeasonalItemGroup>();
    private bool m_ghostMode;
    private Transform m_attachPoint;
    private float m_adrenaline;
    private float[] m_equipmentModifierValues = new float[s_equipmentModifierSourceFields.Length];

    public int InNumShipVolumes { get; set; }

    protected override void Awake()
    {
        base.Awake();
        m_skills = new Skills(this);
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    // The use key on what the local player looks at; with Shift held it is the alternative use.
    private void Update()
    {
        if (this == m_localPlayer && m_hovering != null && ZInput.GetButtonDown("Use"))
            Interact(m_hovering, false, ZInput.GetButton("AltPlace"));
    }

    private bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable interactable = go.GetComponentInParent<Interactable>();
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    public static bool IsPlayerInRange(Vector3 point, float range)
    {
        foreach (Player player in s_players)
        {
            if (Vector3.Distance(player.transform.position, point) < range) return true;
        }
        return false;
    }

    public long GetPlayerID() => m_playerID;

    public float GetSkillLevel(Skills.SkillType skillType) => m_skills.GetSkillLevel(skillType);

    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);

    // A skill reached a new level: the player is told.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSkillLevelup(Skills.SkillType skill, float level)
    {
        Message(MessageHud.MessageType.TopLeft, "Skill improved " + skill + ": " + (int)level);
    }

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    public MonoBehaviour GetDoodadController() => m_doodadController;

    public bool InPlaceMode() => m_placeMode;

    public bool IsAttached() => m_attached;

    public bool IsTeleporting() => m_teleporting;

    public void SetGhostMode(bool ghostmode) => m_ghostMode = ghostmode;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsDebugFlying()
    {
        return m_debugFly;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InDebugFlyMode()
    {
        return m_debugFly;
    }

    // Only the local player's messages are shown.
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer) MessageHud.ShowMessage(type, msg, amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        m_customData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            m_customData[pkg.ReadString()] = pkg.ReadString();
        }
    }

    // The character is in the world (after loading in, or after respawning).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie)
    {
        UpdateCurrentSeason();
    }

    // Death takes every status effect away.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void OnDeath()
    {
        GetSEMan().m_statusEffects.Clear();
    }

    // Only the groups in season are offered.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCurrentSeason()
    {
        foreach (SeasonalItemGroup group in m_seasonalItemGroups)
        {
            bool on = group.IsInSeason();
            foreach (Recipe recipe in group.Recipes) recipe.m_enabled = on;
            foreach (GameObject go in group.Pieces)
            {
                Piece piece = go.GetComponent<Piece>();
                if (piece != null) piece.m_enabled = on;
            }
        }
    }

    // The recipes offered now: the game's enabled ones.
    private void UpdateKnownRecipesList()
    {
        m_knownRecipes.Clear();
        if (ObjectDB.instance == null) return;
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe.m_enabled) m_knownRecipes.Add(recipe);
        }
    }

    // The building pieces offered now: the game's enabled ones.
    private void UpdateAvailablePiecesList()
    {
        m_availablePieces.Clear();
        if (ZNetScene.instance == null) return;
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece != null && piece.m_enabled) m_availablePieces.Add(prefab);
        }
    }

    protected override void SetupEquipment()
    {
        base.SetupEquipment();
        UpdateModifiers();
    }

    // Each bonus is the sum over what is worn.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateModifiers()
    {
        for (int i = 0; i < s_equipmentModifierSourceFields.Length; i++)
        {
            float sum = 0f;
            foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_trinketItem })
            {
                if (item != null) sum += (float)s_equipmentModifierSourceFields[i].GetValue(item.m_shared);
            }
            m_equipmentModifierValues[i] = sum;
        }
    }

    public float GetMaxAdrenaline() => m_baseMaxAdrenaline + m_equipmentModifierValues[0];

    // The closest pair of a snap point of the ghost and one of a piece within 10 m, nearer than maxSnapDistance.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool FindClosestSnapPoints(Transform ghost, float maxSnapDistance, out Transform a, out Transform b, List<Piece> pieces)
    {
        a = null;
        b = null;
        Piece ghostPiece = ghost.GetComponent<Piece>();
        List<Transform> mine = new List<Transform>();
        List<Transform> theirs = new List<Transform>();
        ghostPiece?.GetSnapPoints(mine);
        pieces.Clear();
        foreach (Piece piece in FindObjectsByType<Piece>(FindObjectsSortMode.None))
        {
            if (piece == ghostPiece || Vector3.Distance(piece.transform.position, ghost.position) > 10f) continue;
            pieces.Add(piece);
            piece.GetSnapPoints(theirs);
        }
        float best = maxSnapDistance;
        foreach (Transform p in mine)
        {
            foreach (Transform q in theirs)
            {
                float d = Vector3.Distance(p.position, q.position);
                if (d < best)
                {
                    best = d;
                    a = p;
                    b = q;
                }
            }
        }
        return a != null;
    }
}
