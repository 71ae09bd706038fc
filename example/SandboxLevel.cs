using System.Collections.Generic;
using Landfall.TABS;
using Landfall.TABS.UnitPlacement;
using Landfall.TABS_Input;
using TabsFreePlacement;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Example
{
    /// <summary>
    /// The host's part: loads the plugin as BepInEx's chainloader does, then builds a sandbox level
    /// from the game's stand-in types. The camera at (0, 30, -30) looks down at 45° on a field
    /// whose centre line x = 0 splits red (left) from blue (right).
    /// </summary>
    public class SandboxLevel
    {
        public const int GroundLayer = 8, UnitLayer = 10, PropLayer = 11, ShipLayer = 12, WaterLayer = 4;

        public SandboxPlacementCamera PlacementCamera;
        public EscapeMenuComponent EscapeMenu;

        /// <summary>The plugin is created first, at the game's start, with the working directory as the game's root.</summary>
        public static void LoadPlugin()
        {
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        private static GameObject Box(string name, int layer, Vector3 center, Vector3 size)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.position = center;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        public static SandboxLevel Build()
        {
            var level = new SandboxLevel();
            SceneManager.LoadScene("Sandbox");
            LayerMask.Names[GroundLayer] = "Ground";
            LayerMask.Names[UnitLayer] = "Unit";
            LayerMask.Names[PropLayer] = "Prop";
            LayerMask.Names[ShipLayer] = "Ship";

            var camGo = new GameObject("Main Camera");
            camGo.transform.position = new Vector3(0f, 30f, -30f);
            camGo.transform.forward = new Vector3(0f, -1f, 1f);
            Camera cam = camGo.AddComponent<Camera>();

            // Ground (top at y = 0), a 4 x 6 x 4 block whose sides are walls, and a pool beyond
            // the far edge: water surface at y = 0 over a floor at y = -2 that ends 5 short of
            // the water's sides (|x| > 10 is water with nothing under it).
            Box("Ground", GroundLayer, new Vector3(0f, -1f, 0f), new Vector3(50f, 2f, 40f));
            Box("Block", GroundLayer, new Vector3(10f, 3f, 5f), new Vector3(4f, 6f, 4f));
            Box("PoolFloor", GroundLayer, new Vector3(0f, -2.5f, 25f), new Vector3(20f, 1f, 10f));
            Box("Water", WaterLayer, new Vector3(0f, -0.1f, 25f), new Vector3(30f, 0.2f, 10f));
            // A platform (top at y = 1) on a layer outside the brush's masks, past the field's
            // right edge, with nothing behind it.
            Box("Platform", PropLayer, new Vector3(30f, 0.5f, 0f), new Vector3(6f, 1f, 6f));

            // A ship deck (top at y = 2) that the game ghosts while units are placed.
            GameObject ship = Box("ShipDeck", ShipLayer, new Vector3(10f, 1f, -10f), new Vector3(6f, 2f, 6f));
            Material wood = new Material("ShipWood"), ghost = new Material("ShipGhost");
            ship.AddComponent<Renderer>().sharedMaterials = new[] { wood };
            var pirate = ship.AddComponent<PiratePlacementTransparency>();
            pirate.colliders = new Collider[] { ship.GetComponent<BoxCollider>() };
            pirate.Materials = new[] { new PiratePlacementTransparency.MaterialSwap { m_Material = ghost, m_MaterialIndex = 0, m_oldMaterial = wood } };

            // The unit the brush spawns: an inactive template.
            var template = new GameObject("Knight") { layer = UnitLayer };
            template.SetActive(false);
            template.AddComponent<Unit>().PlacementSquare = new PlacementSquare { Size = new Vector3(1.6f, 1.8f, 1.6f) };
            var blueprint = new UnitBlueprint { Entity = new DatabaseEntity { Name = "Knight" }, UnitBase = template };
            Localizer.Phrases[7] = new Dictionary<string, string> { { "Knight", "骑士" } };

            var camRig = new GameObject("SandboxCamera");
            level.PlacementCamera = camRig.AddComponent<SandboxPlacementCamera>();
            level.PlacementCamera.m_camera = cam;
            level.PlacementCamera.m_currentGameMode = new SandboxGameMode();

            var cursorGo = new GameObject("PlacementCursor");
            PlacementCursor cursor = cursorGo.AddComponent<PlacementCursor>();
            var root = new GameObject("PositionRoot");
            root.transform.parent = cursorGo.transform;
            cursor.m_positionRoot = root.transform;
            cursor.m_renderer = root.AddComponent<Renderer>();
            cursor.m_primaryActionMask = (1 << GroundLayer) | (1 << WaterLayer);
            cursor.m_invalidUnitPlacementMask = 1 << WaterLayer;
            cursor.m_secondaryActionMask = 1 << GroundLayer;
            cursor.m_unitMask = 1 << UnitLayer;

            var brushGo = new GameObject("UnitPlacementBrush");
            UnitPlacementBrush brush = brushGo.AddComponent<UnitPlacementBrush>();
            brush.m_cursor = cursor;
            brush.m_brushBehaviour = new BrushBehaviourBase(brush);
            brush.m_placementCamera = level.PlacementCamera;
            brush.m_sequencer = brushGo.AddComponent<GameSceneSequencer>();
            brush.m_cursorController = new TFBGames.CursorController();
            brush.UnitToSpawn = blueprint;

            PlayerActions.Instance = new PlayerActions();
            var menu = new GameObject("EscapeMenu");
            level.EscapeMenu = menu.AddComponent<EscapeMenuComponent>();
            level.EscapeMenu.escapeMenuButtonGroup = menu.AddComponent<CanvasGroup>();
            return level;
        }
    }
}
