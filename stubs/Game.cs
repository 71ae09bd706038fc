// Stand-in for the game (its Assembly-CSharp types, InControl and TFBGames). The game cannot be had
// here, so this file gives the types the plugin hooks and reads, each doing the plain vanilla part
// that a hook changes: the placement brush and cursor, the vanilla placement rules, units that are
// spawned frozen and drop when the battle starts, the sandbox and campaign game modes, the sandbox
// camera, ghosted map parts, the localizer, the pause menu and the player's mouse actions. The
// hooked methods are kept out of inlining so that Harmony's patches always run.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using InControl;
using Landfall.TABS.UnitPlacement;
using Landfall.TABS_Input;
using UnityEngine;

namespace Landfall.TABS
{
    public enum Team { Red, Blue }

    public class DatabaseEntity { public string Name { get; set; } }

    public class PlacementSquare
    {
        public Vector3 Size;
        public Vector3 Offset;
    }

    public class UnitBlueprint
    {
        public DatabaseEntity Entity { get; set; }
        public string Name { get { return Entity.Name; } }
        /// <summary>The unit a placement copies: an inactive object holding a Unit.</summary>
        public GameObject UnitBase;
    }

    public class Unit : MonoBehaviour
    {
        public Team Team;
        public UnitBlueprint unitBlueprint;
        public Transform Head;
        public PlacementSquare PlacementSquare = new PlacementSquare();
        public bool Frozen = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UnfreezeBody() { Frozen = false; }

        /// <summary>An unfrozen unit drops onto the surface below it.</summary>
        private void Update()
        {
            if (Frozen) return;
            Vector3 p = transform.position;
            if (Physics.Raycast(new Ray(p + Vector3.up * 0.05f, Vector3.down), out RaycastHit hit, float.PositiveInfinity, ~(1 << gameObject.layer)))
                transform.position = hit.point;
        }
    }

    public enum GameState { PlacementState, BattleState }

    public class GameStateManager { public GameState GameState { get; internal set; } }

    public class GameModeBase
    {
        public GameStateManager GameStateManager { get; } = new GameStateManager();

        /// <summary>Ends the placement phase and unfreezes every unit.</summary>
        public void StartBattle()
        {
            GameStateManager.GameState = GameState.BattleState;
            foreach (Unit u in Object.FindObjectsOfType<Unit>()) u.UnfreezeBody();
        }
    }
    public class SandboxGameMode : GameModeBase { }
    public class CampaignGameMode : GameModeBase { }

    public class SandboxPlacementCamera : MonoBehaviour
    {
        public Camera m_camera;
        public GameModeBase m_currentGameMode;
        private bool m_freeLook;
        public bool IsReturning { get; private set; }
        public bool IsResettingRotation { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start() { m_freeLook = false; }
        public void EnterFreeLook() { m_freeLook = true; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExitFreeLook() { m_freeLook = false; }
        public bool IsInFreeLook() { return m_freeLook; }
    }

    public class GameSceneSequencer : MonoBehaviour
    {
        public Ray GetCameraRay() { return Camera.main.ScreenPointToRay(Input.mousePosition); }
    }

    public class SceneSettings
    {
        public struct TeamRequestReslut { public Team Team; }

        public static bool IsEditingLine;

        /// <summary>The field's centre line is x = 0: red to the left of it, blue to the right.</summary>
        public static TeamRequestReslut GetTeamTerritory(Vector3 position, ref Quaternion rotation)
        {
            return new TeamRequestReslut { Team = position.x < 0f ? Team.Red : Team.Blue };
        }
    }

    public class Localizer
    {
        /// <summary>The game's language setting; 7 is simplified Chinese.</summary>
        public static int m_locale;
        /// <summary>Phrases by locale, then by key.</summary>
        public static readonly Dictionary<int, Dictionary<string, string>> Phrases = new Dictionary<int, Dictionary<string, string>>();

        /// <summary>The phrase for key in the current locale, or the key itself when there is none.</summary>
        public static string GetSinglePhrase(string key, string[] args)
        {
            return Phrases.TryGetValue(m_locale, out var table) && table.TryGetValue(key, out string phrase) ? phrase : key;
        }
    }

    /// <summary>A map part that the game ghosts while units are placed.</summary>
    public class PiratePlacementTransparency : MonoBehaviour
    {
        public class MaterialSwap
        {
            public Material m_Material;
            public int m_MaterialIndex;
            public Material m_oldMaterial;
        }

        public Collider[] colliders;
        public MaterialSwap[] Materials;

        private void Start() { MakeTransparent(); }

        /// <summary>Puts the ghost materials on the renderer and turns the colliders off.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MakeTransparent() { Swap(true); }
        /// <summary>Puts the solid materials back and turns the colliders on.</summary>
        public void MakeVisable() { Swap(false); }

        private void Swap(bool ghost)
        {
            Renderer r = GetComponent<Renderer>();
            Material[] mats = r.sharedMaterials;
            foreach (MaterialSwap m in Materials) mats[m.m_MaterialIndex] = ghost ? m.m_Material : m.m_oldMaterial;
            r.sharedMaterials = mats;
            foreach (Collider c in colliders) c.enabled = !ghost;
        }
    }

    public class EscapeMenuComponent : MonoBehaviour
    {
        public CanvasGroup escapeMenuButtonGroup;
        public bool IsActive { get { return escapeMenuButtonGroup != null && escapeMenuButtonGroup.interactable; } }
    }
}

namespace Landfall.TABS.UnitPlacement
{
    using Landfall.TABS;

    public enum PlacementCursorState { Red, Blue, Invalid }

    public class PlacementCursor : MonoBehaviour
    {
        public float m_maxPlacementAngle = 45f;
        public LayerMask m_primaryActionMask, m_secondaryActionMask, m_invalidUnitPlacementMask, m_unitMask;
        public Transform m_positionRoot;
        public Renderer m_renderer;
        public PlacementCursorState State;

        public float MaxPlacementAngleEuler { [MethodImpl(MethodImplOptions.NoInlining)] get { return m_maxPlacementAngle; } }
        public LayerMask PrimaryActionMask { [MethodImpl(MethodImplOptions.NoInlining)] get { return m_primaryActionMask; } }
        public LayerMask SecondaryActionMask { get { return m_secondaryActionMask; } }
        public LayerMask InvalidUnitPlacementMask { [MethodImpl(MethodImplOptions.NoInlining)] get { return m_invalidUnitPlacementMask; } }
        public LayerMask UnitMask { get { return m_unitMask; } }

        public void SetCursorState(PlacementCursorState state) { State = state; }
    }

    public class UnitPlacementBrush : MonoBehaviour
    {
        public bool m_shouldUpdate = true;
        public PlacementCursor m_cursor;
        public BrushBehaviourBase m_brushBehaviour;
        public SandboxPlacementCamera m_placementCamera;
        public GameSceneSequencer m_sequencer;
        public TFBGames.CursorController m_cursorController;
        public bool allowPlacement = true;
        public Team m_cursorPositionTeam;
        private float m_bufferUntil;

        public UnitBlueprint UnitToSpawn { get; set; }

        /// <summary>No placement until the given seconds have passed.</summary>
        public void PreventPlacementBuffer(float seconds) { m_bufferUntil = Time.unscaledTime + seconds; }

        /// <summary>
        /// Moves the cursor to where the camera ray meets the brush's layers (hides it when nothing is
        /// hit) and, while the place action is held, tries a placement there.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (!m_shouldUpdate) return;
            if (!Physics.Raycast(m_sequencer.GetCameraRay(), out RaycastHit hit, float.PositiveInfinity, m_cursor.PrimaryActionMask))
            {
                m_cursor.m_positionRoot.gameObject.SetActive(false);
                return;
            }
            m_cursor.m_positionRoot.gameObject.SetActive(true);
            m_cursor.transform.position = hit.point;
            Quaternion rotation = Quaternion.identity;
            m_cursorPositionTeam = SceneSettings.GetTeamTerritory(hit.point, ref rotation).Team;
            if (PlayerActions.Instance.m_placeUnit.IsPressed && allowPlacement && Time.unscaledTime >= m_bufferUntil)
                m_brushBehaviour.PrimaryActionOnObject();
        }
    }

    public class BrushBehaviourBase
    {
        private readonly UnitPlacementBrush m_brush;
        public BrushBehaviourBase(UnitPlacementBrush brush) { m_brush = brush; }

        /// <summary>Places the brush's unit at the cursor when the spot allows it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PrimaryActionOnObject()
        {
            Vector3 position = m_brush.m_cursor.transform.position;
            Quaternion rotation = Quaternion.identity;
            UnitBlueprint blueprint = m_brush.UnitToSpawn;
            Team team = m_brush.m_cursorPositionTeam;
            if (CanPlace(blueprint, team, ref position, rotation, false)) PlaceUnit(blueprint, team, position, rotation, false, false, 0);
        }

        /// <summary>
        /// Refuses a spot with no surface under it, a surface steeper than the cursor's maximum angle
        /// or on one of its invalid layers, and a spot where a unit already stands.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanPlace(UnitBlueprint unitToSpawn, Team team, ref Vector3 position, Quaternion rotation, bool forMartianPlayer)
        {
            PlacementCursor cursor = m_brush.m_cursor;
            var touching = new Collider[16];
            int n = Physics.OverlapBoxNonAlloc(position, new Vector3(0.05f, 0.05f, 0.05f), touching, rotation, ~cursor.UnitMask.value);
            BoxCollider surface = null;
            for (int i = 0; i < n && surface == null; i++) surface = touching[i] as BoxCollider;
            if (surface == null) return false;
            if (Vector3.Angle(surface.FaceNormalAt(position), Vector3.up) > cursor.MaxPlacementAngleEuler) return false;
            if ((cursor.InvalidUnitPlacementMask.value & (1 << surface.gameObject.layer)) != 0) return false;
            Vector3 half = unitToSpawn.UnitBase.GetComponent<Unit>().PlacementSquare.Size * 0.5f;
            return Physics.OverlapBoxNonAlloc(position + Vector3.up * half.y, half, touching, rotation, cursor.UnitMask.value) == 0;
        }

        public void PlaceUnit(UnitBlueprint blueprint, Team team, Vector3 position, Quaternion rotation, bool fromNetwork, bool playSound, int index)
        {
            Place(blueprint, team, position, rotation);
        }

        /// <summary>Spawns the blueprint's unit, frozen, with a box collider of its placement square.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Unit Place(UnitBlueprint blueprint, Team team, Vector3 position, Quaternion rotation)
        {
            Unit prefab = blueprint.UnitBase.GetComponent<Unit>();
            var go = new GameObject(blueprint.UnitBase.name) { layer = blueprint.UnitBase.layer };
            go.transform.position = position;
            Unit unit = go.AddComponent<Unit>();
            unit.Team = team;
            unit.unitBlueprint = blueprint;
            unit.PlacementSquare = new PlacementSquare { Size = prefab.PlacementSquare.Size, Offset = prefab.PlacementSquare.Offset };
            var head = new GameObject("Head");
            head.transform.parent = go.transform;
            head.transform.localPosition = Vector3.up * prefab.PlacementSquare.Size.y;
            unit.Head = head.transform;
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = unit.PlacementSquare.Size;
            box.center = Vector3.up * (box.size.y * 0.5f);
            return unit;
        }

        public void RemoveUnit(Unit unit, bool fromNetwork) { Object.Destroy(unit.gameObject); }
    }
}

namespace Landfall.TABS_Input
{
    public class PlayerActions
    {
        public static PlayerActions Instance { get; set; }
        public PlayerAction m_placeUnit = new PlayerAction(KeyCode.Mouse0);
        public PlayerAction m_removeUnit = new PlayerAction(KeyCode.Mouse1);
    }
}

namespace InControl
{
    /// <summary>An action bound to one key or mouse button.</summary>
    public class PlayerAction
    {
        private readonly KeyCode _key;
        public PlayerAction(KeyCode key) { _key = key; }
        public bool IsPressed { get { return Input.GetKey(_key); } }
        public bool WasPressed { get { return Input.GetKeyDown(_key); } }
    }
}

namespace TFBGames
{
    public class CursorController
    {
        /// <summary>Whether the pointer is over one of the game's own UI elements; the stand-in has none.</summary>
        public bool IsPointerOverGameObject() { return false; }
    }
}
