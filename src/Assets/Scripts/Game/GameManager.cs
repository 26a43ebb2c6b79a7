/*
 * Runs the whole game from one self-spawning MonoBehaviour. It keeps the shared state: `mode`,
 * `panel`, the current `level`, the editable `design` and the running `world`. OnGUI draws every
 * screen on a scaled virtual canvas and routes keyboard and mouse events to HandleInput.
 * HandleInput turns them into edits through LeftDown, PlaceMember, DeleteAt and ToggleWeld, each
 * of which records a JSON snapshot for undo before changing anything. StartSim builds a World from
 * the design and Update steps it in small real-time chunks. StopSim throws the world away and
 * copies each member's peak usage back for colouring; LateUpdate then places the camera from
 * `camTarget`/`camZoom`. A `-capturas DIR` argument runs a scripted tour that takes screenshots
 * and checks the controls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Puentes.Sim;
using UnityEngine;

namespace Puentes.Game
{
    /// <summary>Orquestador del juego: estados, interfaz en píxeles y cámara.</summary>
    public class GameManager : MonoBehaviour
    {
        // --- edición ---
        Tool tool = Tool.Beam;
        /// <summary>
        /// Material used by the Beam and Paint tools and shown in the palette; Select replaces it
        /// and also updates roadMaterial when the chosen one is drivable.
        /// </summary>
        MaterialDef currentMaterial;       // material para barras (estructural o cable)
        /// <summary>
        /// Last drivable material selected; TemplatePanel uses it as the deck of generated bridges
        /// even after a non-road material has been picked.
        /// </summary>
        MaterialDef roadMaterial;          // material recordado como calzada
        float thickness = 1f;
        /// <summary>
        /// Grid sizes indexed by snapMode; the 0 entry means free placement, which Snap turns into
        /// rounding to centimetres.
        /// </summary>
        static readonly double[] Snaps = { 0.5, 0.25, 0 };
        /// <summary>
        /// Cycled with (snapMode + 1) % 3 by the G key and the toolbar button, so it always stays a
        /// valid index into Snaps.
        /// </summary>
        int snapMode;                       // 0=0.5m 1=0.25m 2=libre
        bool symmetry;
        /// <summary>
        /// Undo and redo stacks hold whole-design JSON snapshots. Restore moves the newest entry
        /// between them, and PushUndo clears redo whenever a new edit starts.
        /// </summary>
        readonly List<string> undo = new List<string>();
        readonly List<string> redo = new List<string>();
        /// <summary>
        /// True between the press that fixes pendingStart and the click or release that places the
        /// bar; right click, Escape and SetTool clear it.
        /// </summary>
        bool pending;                       // clic 1 hecho, falta el 2
        Vec2d pendingStart;
        Vec2d mouseWorld;
        /// <summary>
        /// Index of the node being dragged with the Move tool, or -1; reset on every left-button
        /// release.
        /// </summary>
        int dragNode = -1;
        /// <summary>
        /// Lets a whole drag produce a single undo snapshot: it is set on the first accepted move
        /// of the drag.
        /// </summary>
        bool dragSaved;
        /// <summary>
        /// Press position of the right button, used to tell a click (cancel/delete) from a drag
        /// (pan) once the pointer has travelled more than 6 pixels.
        /// </summary>
        Vector2 rightDownPos, lastMouse;
        bool rightDragged, panning;
        /// <summary>
        /// Marks that the current left press started over the world rather than on a GUI control,
        /// so only such presses can finish a drag-to-build bar on release.
        /// </summary>
        bool leftDownWorld;
        Vector2 downPos;
        /// <summary>
        /// Counts error, exception and assert log messages during the screenshot run; it becomes
        /// the process exit code.
        /// </summary>
        int captureErrors;

        // --- modo / niveles ---
        Mode mode = Mode.Menu;
        Panel panel = Panel.None;
        List<MaterialDef> presets;
        List<MaterialDef> custom;
        List<CustomVehicleSpec> customVehicles;
        List<VehicleDef> catalog;
        List<Level> campaign;
        ProgressFile progress;
        /// <summary>
        /// StartDemo puts a clone of a campaign level here, so the menu demo never changes the
        /// campaign entry itself.
        /// </summary>
        Level level;                      // nivel en curso (o el escenario del puente de prueba)
        /// <summary>
        /// The free-mode level object; ApplyTerrain and AdoptTerrainFrom edit its fields in place.
        /// </summary>
        Level sandbox;
        BridgeDesign design;
        /// <summary>
        /// Free-mode design kept in memory, so reopening free mode restores it before trying the
        /// slot-0 file on disk.
        /// </summary>
        BridgeDesign sandboxDesign;
        /// <summary>
        /// Campaign budget from Templates.Budget; in free mode it is double.MaxValue, so cost
        /// comparisons always pass.
        /// </summary>
        double budget;
        World world;
        /// <summary>
        /// Peak usage ratio per member index, filled by StopSim. Any edit sets it to null because
        /// the indices may no longer match the design.
        /// </summary>
        double[] lastUsage;               // uso máx. por barra en la última prueba (para pintar)

        // --- modo libre / plantillas ---
        readonly List<string> sandboxQueue = new List<string> { "sedan", "truck", "semi" };
        double sandboxSpeed = 1d;
        bool unbreakable;

        // --- escena y cámara ---
        Camera cam;
        StructureView structureView;
        SceneryView scenery;
        Effects fx;
        readonly Dictionary<Vehicle, VehicleView> vehicleViews = new Dictionary<Vehicle, VehicleView>();
        Transform sceneRoot;
        /// <summary>
        /// World-space point the camera looks at; LateUpdate clamps it to x in [-50, 140] and y in
        /// [-30, 40].
        /// </summary>
        Vector2 camTarget;                // espacio del mundo
        /// <summary>
        /// In the side view this is the orthographic half-height in metres. In 3D it sets the
        /// camera distance that gives the same half-height at the target plane. Scrolling keeps it
        /// within 3–70.
        /// </summary>
        float camZoom = 12f;              // zoom lateral: semialtura en metros
        bool perspective;
        bool follow = true;
        bool stressView = true;
        bool paused;
        float simSpeed = 1f;
        /// <summary>
        /// Number of entries of world.S.Events already handed to the effects, so each break event
        /// triggers at most once.
        /// </summary>
        int eventIndex;
        /// <summary>
        /// Simulation nodes and vehicle bodies that have already splashed, so each one splashes
        /// only once per world; ClearWorld empties it.
        /// </summary>
        readonly HashSet<object> splashed = new HashSet<object>();
        /// <summary>
        /// resultHandled makes HandleResult run once per test; resultClosed hides the result panel
        /// after "Seguir mirando" while the simulation keeps running.
        /// </summary>
        bool resultHandled, resultClosed;
        int resultStars;
        float simLoadWarning;
        Element hoverElement;
        /// <summary>
        /// Seconds since the menu demo reached a result; Update restarts the demo once it passes 3.
        /// </summary>
        float demoRestart;

        // --- interfaz ---
        readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        MaterialDef edit;
        bool mixing;
        float mixRatio = 0.5f;
        Vector2 matScroll, garageScroll, queueScroll, pickScroll;
        readonly System.Random random = new System.Random();
        string panelNote = "";
        CustomVehicleSpec spec;
        int specIndex = -1;
        string garageSelected = "sedan";
        double sbGap = 24, sbRight, sbDepth = 12, sbPiers;
        bool sbLow, sbMast, sbSynced;
        /// <summary>
        /// Scale from virtual canvas units to real pixels, recomputed each OnGUI call; vw and vh
        /// are the canvas size in virtual units.
        /// </summary>
        float ui = 1f;          // factor de escala de la interfaz
        float vw = 1600f, vh = 900f;
        bool skinReady;
        GUIStyle sPanel, sButton, sSelected, sGreen, sRed, sLabel, sSmall, sTitle, sBig, sCenter, sField, sCard, sWrap, sRight;
        Texture2D logo;
        /// <summary>
        /// Rectangles of panels drawn during the last GUI pass, in virtual units. Pointer events
        /// inside them are treated as over the UI, not over the world.
        /// </summary>
        readonly List<Rect> blocked = new List<Rect>();
        Texture2D white;
        string toast = "";
        float toastTime;
        Vector2 paletteScroll;

        /// <summary>
        /// Width of the left palette in virtual units; FrameLevel multiplies it by ui to shift the
        /// camera so the level is centred in the area beside it.
        /// </summary>
        const float PaletteWidth = 306f;    // ancho de la columna de herramientas (virtuales)
        string category = "Calzada";
        /// <summary>
        /// Raw text typed into a Value field, keyed by control name, kept only while that field has
        /// focus.
        /// </summary>
        readonly Dictionary<string, string> fieldText = new Dictionary<string, string>();
        bool showUsage = true;
        Mode panelReturn = Mode.Menu;
        /// <summary>
        /// Body style names indexed by CustomVehicleSpec.style; the garage clamps the index and
        /// cycles it modulo this array's length.
        /// </summary>
        static readonly string[] StyleNames =
        {
            "Sedán", "Compacto", "Deportivo", "Todoterreno", "Pickup", "Furgoneta", "Autobús",
            "Camión", "Volquete", "Cisterna", "Cabeza tractora", "Remolque", "Contenedor",
            "Bomberos", "Ambulancia", "Monstruo", "Tanque", "Tractor", "Moto", "Fórmula",
            "Grúa", "Minero", "Bicicleta"
        };
        /// <summary>
        /// Display order of material categories, used both for the palette tabs and for sorting the
        /// materials lab list.
        /// </summary>
        static readonly string[] CategoryOrder =
            { "Calzada", "Naturales", "Metales", "Hormigón", "Compuestos", "Cables", "Fantasía", "Inventados", "Mis materiales" };
        static readonly Color Accent = new Color(1f, 0.66f, 0.12f);
        /// <summary>
        /// Culture used only for grouping thousands in Money.
        /// </summary>
        static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-ES");

        // =====================================================================
        //  HISTORIAL
        // =====================================================================
        void PushUndo()
        {
            // Snapshots the design as JSON before the edit; at most 120 entries are kept, dropping
            // the oldest first.
            undo.Add(JsonUtility.ToJson(design));
            if (undo.Count > 120) undo.RemoveAt(0);
            // Any new edit makes the redo branch meaningless, so it is emptied.
            redo.Clear();
        }

        /// <summary>
        /// Shared by undo and redo: pops the newest snapshot from `from` after pushing the current
        /// design onto `to`. Calling it with the lists swapped therefore reverses the previous
        /// call.
        /// </summary>
        void Restore(List<string> from, List<string> to)
        {
            // Nothing to restore: the current design is left untouched and nothing is pushed onto
            // `to`.
            if (from.Count == 0) return;
            to.Add(JsonUtility.ToJson(design));
            design = JsonUtility.FromJson<BridgeDesign>(from[from.Count - 1]);
            from.RemoveAt(from.Count - 1);
            // The restored design can have different members and nodes, so stale usage colours, a
            // half-placed bar and a node drag are all dropped.
            lastUsage = null; pending = false; dragNode = -1;
        }

        // =====================================================================
        //  ENTRADA
        // =====================================================================
        Vec2d ScreenToWorld(Vector2 guiPixels)
        {
            // GUI coordinates have y pointing down while camera screen space has y pointing up, so
            // y is flipped before casting. The argument must be real pixels, not virtual canvas
            // units.
            Ray r = cam.ScreenPointToRay(new Vector3(guiPixels.x, Screen.height - guiPixels.y, 0));
            // A ray almost parallel to the z = 0 building plane never reaches it; the origin is
            // returned instead of dividing by nearly zero.
            if (Mathf.Abs(r.direction.z) < 1e-5f) return Vec2d.Zero;
            // Solves origin.z + t·direction.z = 0, the point where the ray crosses the plane where
            // the bridge lies; this works for both the orthographic and the perspective camera.
            float t = -r.origin.z / r.direction.z;
            Vector3 p = r.origin + r.direction * t;
            return new Vec2d(p.x, p.y);
        }

        /// <summary>
        /// Converts 14 screen pixels into metres, because camZoom·2/Screen.height is metres per
        /// pixel. At zoom 12 on a 900-pixel screen that is 336/900 ≈ 0.37 m; it never drops below
        /// 0.18 m when zoomed in.
        /// </summary>
        double PickRadius => Math.Max(0.18, 14f * camZoom * 2f / Screen.height);

        Vec2d Snap(Vec2d p)
        {
            // Example with the 0.5 m grid: x = 1.37 gives 1.37/0.5 = 2.74, which rounds to 3, so x
            // becomes 1.5. Math.Round sends exact midpoints to the even neighbour.
            double g = Snaps[snapMode];
            if (g <= 0) return new Vec2d(Math.Round(p.x, 2), Math.Round(p.y, 2));
            return new Vec2d(Math.Round(p.x / g) * g, Math.Round(p.y / g) * g);
        }

        /// <summary>Punto del cursor: si hay un nodo cerca se engancha a él (como en Poly Bridge).</summary>
        Vec2d CursorPoint(Vec2d p)
        {
            // Snapping to an existing node within the pick radius takes priority over the grid, so
            // bars can join nodes that lie off the grid.
            int near = design.FindNode(p, PickRadius);
            return near >= 0 ? design.nodes[near].P : Snap(p);
        }

        /// <summary>
        /// Punto final de una barra que arranca en <paramref name="start"/> y va hacia
        /// <paramref name="mouse"/>: encajando en nodos cercanos cuando puede, rejilla si no,
        /// y recortado al largo máximo del material.
        /// </summary>
        Vec2d EndPoint(Vec2d start, Vec2d mouse)
        {
            // The end point first snaps to a node or the grid; if that lies within the material's
            // reach it is used unchanged.
            Vec2d p = CursorPoint(mouse);
            double maxLen = currentMaterial.maxLength;
            if (Vec2d.Distance(start, p) <= maxLen + 1e-6) return p;
            // Demasiado lejos: recortar a lo largo de la dirección del ratón.
            Vec2d dir = (mouse - start).Normalized;
            // Example with reach 4 m from (0,0) towards the mouse along 45°: q ≈ (2.83, 2.83)
            // snaps to (3, 3), which is 4.24 m away. So the fallback below returns the unsnapped
            // point 3.999 m along the ray.
            Vec2d q = start + dir * maxLen;
            Vec2d snapped = Snap(q);
            if (Vec2d.Distance(start, snapped) <= maxLen + 1e-6) return snapped;
            // Stops 1 mm short of the limit so the bar still passes the length check in
            // WhyInvalid.
            return start + dir * (maxLen - 1e-3);
        }

        /// <summary>Un punto es válido si está dentro de la zona jugable y no dentro del terreno.</summary>
        bool PointAllowed(Vec2d p)
        {
            // A point on an existing node is always accepted. This lets bars start at anchors that
            // sit on the terrain surface, which the Inside test below could otherwise reject.
            if (design.FindNode(p, 0.05) >= 0) return true;       // ancla existente
            // Rebuilds a Terrain from the level on every call, so the check always matches the
            // level's current shape, including terrain edited in free mode.
            Terrain t = new Terrain(); level.BuildTerrain(t);
            if (t.Inside(p, 0.01)) return false;
            // Outside the terrain, points must also stay within 10 m beyond each bank
            // horizontally, and between the level depth below and 30 m above.
            return p.x >= -10 && p.x <= level.gap + 10 && p.y >= -level.depth && p.y <= 30;
        }

        /// <summary>
        /// Returns a Spanish reason phrase or null. PlaceMember uses it to refuse bars and show a
        /// toast; the preview uses it to turn the guide red and the floating note uses it to
        /// explain why.
        /// </summary>
        string WhyInvalid(Vec2d a, Vec2d b)
        {
            double len = Vec2d.Distance(a, b);
            // The same 0.39 m minimum and 0.011 m tolerance over maxLength are checked again in
            // MoveAllowed and in the Paint tool, so moves and repaints cannot create bars that
            // placing would refuse.
            if (len < 0.39) return "demasiado corta";
            if (len > currentMaterial.maxLength + 0.011) return "demasiado larga";
            if (!PointAllowed(a) || !PointAllowed(b)) return "fuera de la zona o dentro del terreno";
            return null;
        }

        MaterialDef PlacementMaterial()
        {
            // Works on a clone so that pricing changes below never touch the palette's own
            // material object.
            MaterialDef m = currentMaterial.Clone();
            // In the campaign only preset materials keep their set price; any custom material is
            // marked for automatic pricing, matching what EnforcePrices does before a test.
            if (!IsSandbox && presets.Find(x => x.id == m.id) == null) m.autoPrice = true;
            return m;
        }

        /// <summary>Punto reflejado respecto del eje vertical del nivel (para la simetría).</summary>
        Vec2d Mirror(Vec2d p)
        {
            double gap = level.gap;
            // Reflects across the vertical line x = gap/2. For a gap of 20, x = 3 maps to 17.
            double mirroredX = gap - p.x;
            // La altura se conserva respecto de la calzada en cada extremo.
            return new Vec2d(mirroredX, p.y - level.DeckY(p.x) + level.DeckY(mirroredX));
        }

        /// <summary>Coloca la barra y, si está la simetría activa, su copia reflejada.</summary>
        bool PlaceMember(Vec2d a, Vec2d b)
        {
            string why = WhyInvalid(a, b);
            if (why != null) { Toast("Barra " + why); return false; }
            // The one snapshot taken here covers both the bar and its mirrored copy, so a single
            // undo removes the pair.
            PushUndo();
            // Both copies share the same placed material instance and the same thickness.
            MaterialDef placed = PlacementMaterial();
            design.AddMember(design.GetOrAdd(a.x, a.y), design.GetOrAdd(b.x, b.y), placed, thickness);
            if (symmetry)
            {
                Vec2d ma = Mirror(a), mb = Mirror(b);
                // A mirrored copy that would be invalid is skipped without a message; the original
                // bar stays.
                if (WhyInvalid(ma, mb) == null)
                    design.AddMember(design.GetOrAdd(ma.x, ma.y), design.GetOrAdd(mb.x, mb.y), placed, thickness);
            }
            lastUsage = null;
            fx.Click();
            return true;
        }

        /// <summary>Barra más cercana al punto, o -1.</summary>
        int MemberAt(Vec2d p)
        {
            int best = -1;
            // Starts at the pick radius so only members closer than that qualify; the strict
            // comparison keeps the first of equally near members.
            double bestD = PickRadius;
            for (int i = 0; i < design.members.Count; i++)
            {
                MemberData m = design.members[i];
                double d = SegmentDistance(p, design.nodes[m.a].P, design.nodes[m.b].P);
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }

        static double SegmentDistance(Vec2d p, Vec2d a, Vec2d b)
        {
            Vec2d ab = b - a;
            // t is the projection of p onto ab, clamped to the segment. Example: p = (1,1) on a =
            // (0,0)…b = (2,0) gives t = 0.5 and distance 1. A segment of near-zero length falls
            // back to the distance to a.
            double t = ab.LengthSq > 1e-9 ? MathD.Clamp(Vec2d.Dot(p - a, ab) / ab.LengthSq, 0, 1) : 0;
            return Vec2d.Distance(p, a + ab * t);
        }

        void DeleteAt(Vec2d p)
        {
            // A nearby node wins over a nearby member. Anchors are skipped as nodes, so clicking
            // near one deletes the closest member instead.
            int node = design.FindNode(p, PickRadius);
            if (node >= 0 && !design.nodes[node].anchor)
            {
                // Removing a node goes through design.RemoveNode; what happens to its attached
                // members is up to that method.
                PushUndo(); design.RemoveNode(node); fx.Click(); lastUsage = null;
                return;
            }
            int member = MemberAt(p);
            if (member >= 0) { PushUndo(); design.RemoveMember(member); fx.Click(); lastUsage = null; }
        }

        /// <summary>Mover un nodo solo está permitido a posiciones que mantengan todo válido.</summary>
        bool MoveAllowed(int node, Vec2d to)
        {
            // A move must satisfy the same rules as placing: the target lies inside the playable
            // zone and outside the terrain, and no other node sits within 5 cm of it.
            if (!PointAllowed(to)) return false;
            int other = design.FindNode(to, 0.05);
            if (other >= 0 && other != node) return false;
            foreach (MemberData m in design.members)
                if (m.a == node || m.b == node)
                {
                    // Every member attached to the moving node is re-measured from its other end
                    // to the new position, and the move fails if any would become too short or
                    // longer than its own material allows.
                    double d = Vec2d.Distance(design.nodes[m.a == node ? m.b : m.a].P, to);
                    MaterialDef mat = design.Material(m.mat);
                    // A member whose material id cannot be resolved only gets the minimum-length
                    // check.
                    if (d < 0.39 || (mat != null && d > mat.maxLength + 0.011)) return false;
                }
            return true;
        }

        void HandleInput(Event e, bool overUi)
        {
            // KeyUp only releases the held camera key; no other handling takes place.
            if (e.type == EventType.KeyUp) { held.Remove(e.keyCode); return; }
            if (e.type == EventType.KeyDown && e.keyCode != KeyCode.None) { HandleKey(e); return; }

            bool building = mode == Mode.Build || mode == Mode.Sim;
            // Modal panels (materials, garage, help) swallow all world input; outside Build and
            // Sim there is no world to edit.
            if (!building || panel == Panel.Materials || panel == Panel.Garage || panel == Panel.Help) return;
            Vector2 p = e.mousePosition;
            // mouseWorld is refreshed on every pointer event so tools, deletion and the R/Delete
            // keys act at the current cursor.
            mouseWorld = ScreenToWorld(p);

            if (e.type == EventType.ScrollWheel && !overUi)
            {
                // Wheel steps grow the zoom by about 10 % each. Deltas above 2 are treated as
                // coarse and divided by 3, so delta 3 and delta 1 both give ×1.1, and the clamp
                // limits one event to ×1.21.
                float f = Mathf.Pow(1.1f, Mathf.Clamp(e.delta.y, -6f, 6f) / (Mathf.Abs(e.delta.y) > 2f ? 3f : 1f));
                float newZoom = Mathf.Clamp(camZoom * f, 3f, 70f);
                if (!perspective)
                {
                    Vector2 wm = new Vector2((float)mouseWorld.x, (float)mouseWorld.y);
                    // In the side view the point under the cursor stays still: the offset of
                    // camTarget from that point scales by the same ratio as the zoom. The
                    // perspective view has no such anchor and just zooms.
                    camTarget = wm + (camTarget - wm) * (newZoom / camZoom);
                }
                camZoom = newZoom;
                e.Use();
                return;
            }
            if (e.type == EventType.MouseDown && !overUi)
            {
                // Clicking the world takes keyboard focus away from any text field, so shortcuts
                // work again.
                GUIUtility.keyboardControl = 0;
                downPos = lastMouse = p;
                // Right button pans while dragging; whether it was a click is only decided on
                // release.
                if (e.button == 1) { rightDownPos = p; rightDragged = false; panning = true; return; }
                if (e.button == 2) { panning = true; return; }
                if (e.button == 0)
                {
                    leftDownWorld = true;
                    // During simulation the left button cannot edit, so it pans the camera like
                    // the other buttons.
                    if (mode == Mode.Build) LeftDown(mouseWorld); else panning = true;
                    return;
                }
            }
            if (e.type == EventType.MouseDrag)
            {
                // Delta is in real pixels and is scaled to metres by camZoom·2/Screen.height. The
                // sign flips keep the scene moving with the pointer.
                Vector2 delta = p - lastMouse;
                lastMouse = p;
                if (panning)
                {
                    // Measured from rightDownPos for any panning drag, but it only matters for the
                    // right button's click-versus-drag test.
                    if ((p - rightDownPos).magnitude > 6) rightDragged = true;
                    float s = camZoom * 2f / Screen.height;
                    camTarget += new Vector2(-delta.x, delta.y) * s;
                    // Panning by hand during a test stops the camera from following the lead
                    // vehicle.
                    if (mode == Mode.Sim) follow = false;
                }
                else if (dragNode >= 0 && dragNode < design.nodes.Count)
                {
                    Vec2d to = Snap(mouseWorld);
                    var node = design.nodes[dragNode];
                    // Ignores jitter under 1 cm and silently refuses any invalid target, so the
                    // node stays at its last valid spot.
                    if (Vec2d.Distance(to, node.P) > 0.01 && MoveAllowed(dragNode, to))
                    {
                        // The undo snapshot is taken only when the first move is actually applied,
                        // so a Move press that changes nothing adds no history.
                        if (!dragSaved) { PushUndo(); node = design.nodes[dragNode]; dragSaved = true; }
                        // NodeData is a class (its fields are assigned through the list indexer in
                        // ToggleWeld), so this writes straight into the design.
                        node.x = to.x; node.y = to.y;
                        lastUsage = null;
                    }
                }
            }
            // rawType is used because a GUI control may already have marked the event Used; a
            // release must still end pans, drags and bar placement.
            if (e.rawType == EventType.MouseUp)
            {
                if (e.button == 1)
                {
                    if (mode == Mode.Build && panning && !rightDragged && !overUi)
                    {
                        // A right click with no drag first cancels a half-placed bar; only when
                        // nothing is pending does it delete under the cursor.
                        if (pending) pending = false;           // Poly Bridge: cancela en curso
                        else DeleteAt(mouseWorld);
                    }
                    panning = false;
                }
                else if (e.button == 2) panning = false;
                else if (e.button == 0)
                {
                    // This finishes the drag-to-build gesture. The press set pendingStart;
                    // releasing more than 10 pixels away places the bar. A shorter release leaves
                    // the bar pending, which is the two-click mode.
                    if (mode == Mode.Build && leftDownWorld && tool == Tool.Beam && pending &&
                        (p - downPos).magnitude > 10 && !overUi)
                    {
                        Vec2d end = EndPoint(pendingStart, mouseWorld);
                        PlaceMember(pendingStart, end);
                        // Unlike the click chain in LeftDown, a dragged bar does not keep a
                        // pending start at its end.
                        pending = false;
                    }
                    leftDownWorld = false;
                    dragNode = -1;
                    panning = false;
                }
            }
        }

        void LeftDown(Vec2d p)
        {
            switch (tool)
            {
                case Tool.Beam:
                    // First click only fixes the start: an existing node, or a grid point that
                    // must be outside the terrain.
                    if (!pending)
                    {
                        Vec2d s = CursorPoint(p);
                        if (!PointAllowed(s)) { Toast("No se puede construir dentro del terreno"); return; }
                        pendingStart = s; pending = true;
                    }
                    else
                    {
                        Vec2d end = EndPoint(pendingStart, p);
                        // Clicking again on the start (within 5 cm) cancels instead of creating a
                        // zero-length bar.
                        if (Vec2d.Distance(end, pendingStart) < 0.05) { pending = false; return; }
                        // Encadenado al estilo Poly Bridge: tras colocar una barra se queda
                        // pendiente desde su punto final, así se dibuja sin levantar el botón.
                        if (PlaceMember(pendingStart, end)) pendingStart = end;
                    }
                    break;
                case Tool.Move:
                    // Pressing on a non-anchor node starts a drag; pressing on empty space or on
                    // an anchor pans instead.
                    int node = design.FindNode(p, PickRadius);
                    if (node >= 0 && !design.nodes[node].anchor) { dragNode = node; dragSaved = false; }
                    else panning = true;
                    break;
                case Tool.Delete: DeleteAt(p); break;
                case Tool.Weld: ToggleWeld(p); break;
                case Tool.Paint:
                    int member = MemberAt(p);
                    if (member < 0) break;
                    MemberData data = design.members[member];
                    // Repainting is refused when the member is longer than the new material may
                    // be, since that would leave a bar placing could never make.
                    if (design.Length(data) > currentMaterial.maxLength + 0.011)
                    { Toast("Esa barra es demasiado larga para " + currentMaterial.name); break; }
                    PushUndo();
                    MaterialDef mat = PlacementMaterial();
                    // The material is registered with the design before the member points to it by
                    // id, so design.Material can resolve the id later.
                    design.Use(mat);
                    design.members[member].mat = mat.id;
                    // Painting also applies the current thickness, not only the material.
                    design.members[member].thick = thickness;
                    lastUsage = null; fx.Click();
                    break;
            }
        }

        void ToggleWeld(Vec2d p)
        {
            int node = design.FindNode(p, PickRadius);
            if (node < 0) return;
            PushUndo();
            // Flips the weld on the clicked node, anchors included.
            design.nodes[node].rigid = !design.nodes[node].rigid;
            if (symmetry)
            {
                int mirrored = design.FindNode(Mirror(design.nodes[node].P), 0.05);
                // The mirror node gets the same state as the clicked one rather than being
                // toggled, so a pair that was out of step ends up matching.
                if (mirrored >= 0 && mirrored != node) design.nodes[mirrored].rigid = design.nodes[node].rigid;
            }
            lastUsage = null; fx.Click();
        }

        // =====================================================================
        //  TECLADO
        // =====================================================================
        void HandleKey(Event e)
        {
            KeyCode k = e.keyCode;
            // While a text field has focus, keys go to the field; only Escape or Return are taken
            // here, to release the focus.
            bool typing = GUIUtility.keyboardControl != 0;
            if (typing)
            {
                if (k == KeyCode.Escape || k == KeyCode.Return) GUIUtility.keyboardControl = 0;
                return;
            }
            if (k == KeyCode.Escape)
            {
                // Escape undoes the innermost state first: panel, then pending bar, then running
                // test, then build or level screen.
                if (panel != Panel.None) panel = Panel.None;
                else if (pending) pending = false;
                else if (mode == Mode.Sim) StopSim();
                else if (mode == Mode.Build || mode == Mode.Levels) { if (mode == Mode.Levels) mode = Mode.Menu; else ShowMenu(); }
                e.Use();
                return;
            }
            bool building = mode == Mode.Build || mode == Mode.Sim;
            if (!building || panel == Panel.Materials || panel == Panel.Garage) return;
            // Recorded for UpdateCameraKeys, which moves the camera while WASD or the arrows stay
            // held.
            held.Add(k);
            bool ctrl = e.control || e.command;
            // Toggles help in both Build and Sim, before the mode-specific keys.
            if (k == KeyCode.H || k == KeyCode.F1) panel = panel == Panel.Help ? Panel.None : Panel.Help;

            if (mode == Mode.Build && ctrl)
            {
                // Ctrl+Z undoes and Ctrl+Shift+Z or Ctrl+Y redoes. Held keys are cleared so the
                // Z/Y (or other) press does not remain in the camera set.
                held.Clear();   // los atajos con Ctrl no deben mover la cámara
                if (k == KeyCode.Z) { if (e.shift) Restore(redo, undo); else Restore(undo, redo); }
                if (k == KeyCode.Y) Restore(redo, undo);
                return;
            }

            if (mode == Mode.Build)
            {
                if (k == KeyCode.Space) { StartSim(); return; }
                if (k == KeyCode.B || k == KeyCode.Alpha1) SetTool(Tool.Beam);
                if (k == KeyCode.M || k == KeyCode.Alpha2) SetTool(Tool.Move);
                if (k == KeyCode.X || k == KeyCode.Alpha3) SetTool(Tool.Delete);
                if (k == KeyCode.Alpha4) SetTool(Tool.Weld);
                if (k == KeyCode.P || k == KeyCode.Alpha5) SetTool(Tool.Paint);
                if (k == KeyCode.R) ToggleWeld(mouseWorld);
                // Same cycle as the toolbar grid button: 0.5 m → 0.25 m → free → 0.5 m.
                if (k == KeyCode.G) snapMode = (snapMode + 1) % 3;
                // Without Ctrl, Y toggles symmetry; with Ctrl it was handled above as redo.
                if (k == KeyCode.Y) symmetry = !symmetry;
                if (k == KeyCode.Delete) DeleteAt(mouseWorld);
                if (k == KeyCode.Home) FrameLevel();
            }
            else                                   // Simulación
            {
                if (k == KeyCode.Space) StopSim();
                if (k == KeyCode.P) paused = !paused;
                if (k == KeyCode.T) stressView = !stressView;
                if (k == KeyCode.C) perspective = !perspective;
                if (k == KeyCode.F) follow = !follow;
                if (k == KeyCode.Alpha1) simSpeed = 0.1f;
                if (k == KeyCode.Alpha2) simSpeed = 0.25f;
                if (k == KeyCode.Alpha3) simSpeed = 1f;
                if (k == KeyCode.Alpha4) simSpeed = 2f;
                if (k == KeyCode.Alpha5) simSpeed = 4f;
                // R restarts the test, which runs StartSim again with a fresh world.
                if (k == KeyCode.R) StartSim();
            }
        }

        /// <summary>
        /// Changing tool drops a pending bar and any node drag, so the old tool's state cannot leak
        /// into the new one.
        /// </summary>
        void SetTool(Tool t) { tool = t; pending = false; dragNode = -1; }

        // =====================================================================
        //  DIBUJO
        // =====================================================================
        void DrawDesign()
        {
            // Malla de construcción (como la cuadrícula de Poly Bridge).
            if (mode == Mode.Build)
            {
                // Lines are drawn every step·2, so 1 m apart when zoomed in and 2 m apart beyond
                // zoom 22.
                double step = camZoom > 22 ? 1 : 0.5;
                Color line = new Color(0.55f, 0.7f, 0.85f, 1f), major = new Color(0.38f, 0.55f, 0.75f, 1f);
                // The grid spans 4 m past each bank, down to at most 12 m deep, and up to at least
                // 6 m or past the mast top on the right bank.
                double x0 = -4, x1 = level.gap + 4, y0 = -Math.Min(level.depth, 12), y1 = Math.Max(6, level.mast + level.rightY + 2);
                // Lines whose coordinate is a multiple of 5 use the darker major colour. With 2 m
                // spacing starting at −4, only 0, 10, 20… are hit, not 5 or 15.
                for (double x = x0; x <= x1 + 0.01; x += step * 2)
                    structureView.Line(new Vec2d(x, y0), new Vec2d(x, y1), Math.Abs(x % 5) < 0.01 ? major : line, camZoom * 0.0014f, 8);
                for (double y = Math.Ceiling(y0); y <= y1 + 0.01; y += step * 2)
                    structureView.Line(new Vec2d(x0, y), new Vec2d(x1, y), Math.Abs(y % 5) < 0.01 ? major : line, camZoom * 0.0014f, 8);
            }

            // Highlights the member that a click would delete or repaint; a pending bar turns this
            // off.
            int highlightMember = mode == Mode.Build && !pending && (tool == Tool.Delete || tool == Tool.Paint)
                ? MemberAt(mouseWorld) : -1;
            // Stress colours are shown only when the stored usage array still matches the member
            // count; otherwise members use their material colour.
            bool haveUsage = showUsage && lastUsage != null && lastUsage.Length == design.members.Count;
            for (int i = 0; i < design.members.Count; i++)
            {
                MemberData m = design.members[i];
                MaterialDef mat = design.Material(m.mat);
                // Members whose material id cannot be resolved are skipped, not drawn.
                if (mat == null) continue;
                structureView.Member(design.nodes[m.a].P, design.nodes[m.b].P, mat, m.thick, 0,
                    haveUsage ? StructureView.StressColor(lastUsage[i]) : null, i == highlightMember);
            }
            // All joints are drawn in one pass and all markers in a later pass, so markers are
            // drawn after every joint.
            for (int i = 0; i < design.nodes.Count; i++)
            {
                NodeData n = design.nodes[i];
                structureView.Joint(n.P, n.anchor, n.rigid, level.DeckY(n.x));
            }
            float markerSize = camZoom * 0.022f;
            for (int i = 0; i < design.nodes.Count; i++)
            {
                NodeData n = design.nodes[i];
                // Anchors are red and drawn 35 % larger, welded nodes yellow, free pin joints
                // white.
                Color c = n.anchor ? new Color(0.95f, 0.18f, 0.12f) : n.rigid ? new Color(1, 0.75f, 0.05f) : Color.white;
                structureView.Marker(n.P, c, markerSize * (n.anchor ? 1.35f : 1f), n.rigid);
            }

            if (pending)
            {
                // The preview uses the same EndPoint and WhyInvalid as placing, so its colour
                // shows exactly whether a click would succeed.
                Vec2d end = EndPoint(pendingStart, mouseWorld);
                bool ok = WhyInvalid(pendingStart, end) == null;
                Color guide = ok ? new Color(0.1f, 0.8f, 0.2f) : new Color(0.95f, 0.15f, 0.1f);
                structureView.Line(pendingStart, end, guide, camZoom * 0.012f, -5.5f);
                // Arco del largo máximo restante.
                double maxLen = currentMaterial.maxLength;
                // Draws every other segment of a 48-segment circle of radius maxLength around the
                // start: 24 dashes of π/24 each, marking the material's reach.
                for (int k = 0; k < 48; k += 2)
                {
                    double a = k * Math.PI / 24, b = (k + 1) * Math.PI / 24;
                    structureView.Line(pendingStart + new Vec2d(maxLen, 0).Rotate(a),
                                       pendingStart + new Vec2d(maxLen, 0).Rotate(b),
                                       new Color(1, 1, 1), camZoom * 0.003f, -5.5f);
                }
                structureView.Marker(pendingStart, guide, markerSize, false);
                structureView.Marker(end, guide, markerSize, false);
                // The mirrored preview is drawn dimmer whether or not the mirrored bar would be
                // valid.
                if (symmetry) structureView.Line(Mirror(pendingStart), Mirror(end), guide * 0.7f, camZoom * 0.007f, -5.5f);
            }
            else if (mode == Mode.Build && tool == Tool.Beam)
            {
                Vec2d cursor = CursorPoint(mouseWorld);
                structureView.Marker(cursor, new Color(0.2f, 0.9f, 0.4f), markerSize * 0.8f, false);
            }
            // Magenta symmetry axis at x = gap/2, from the level bottom up to 10 m.
            if (symmetry && mode == Mode.Build)
                structureView.Line(new Vec2d(level.gap / 2, -level.depth), new Vec2d(level.gap / 2, 10),
                                   new Color(0.9f, 0.3f, 0.9f), camZoom * 0.003f, 6);
        }

        // =====================================================================
        //  AUTOPRUEBA Y CAPTURAS (-capturas DIR)
        // =====================================================================
        IEnumerator Screenshots(string dir)
        {
            // Scripted tour for the `-capturas` argument: it takes numbered screenshots, logs
            // results and errors into informe.txt, then quits. Each step yields real-time waits so
            // the renderer can catch up.
            Directory.CreateDirectory(dir);
            var log = new List<string>();
            // Counts and logs every error, exception or assert raised anywhere in the game while
            // the tour runs.
            Application.logMessageReceived += (msg, stack, type) =>
            {
                if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
                {
                    captureErrors++;
                    log.Add(msg + "\n" + stack);
                }
            };
            fx.Muted = true;
            yield return Wait(7f);
            yield return Shot(dir, "01_menu");
            // With `-solomenu` the run stops after the menu shot; the exit code is the number of
            // errors logged by then.
            if (Array.IndexOf(cliArgs, "-solomenu") >= 0) { Application.Quit(captureErrors); yield break; }

            // ---- Nivel 4 con el puente de referencia ----
            mode = Mode.Levels; yield return Wait(0.5f);
            yield return Shot(dir, "02_niveles");
            // Uses campaign indices 3, 5, 11 and 0 directly, so the campaign must hold at least
            // twelve levels.
            OpenLevel(campaign[3]);
            design = Templates.Reference(level, presets);
            yield return Wait(0.8f);
            // Enseñar la construcción con una barra pendiente.
            pending = true;
            pendingStart = new Vec2d(4.5, 0);
            yield return Shot(dir, "03_construir");
            pending = false;

            StartSim();
            yield return Wait(6f);
            yield return Shot(dir, "04_simulando");
            float t = 0;
            // Runs at ×4 for up to about 40 seconds of real time, or until the test ends; the
            // speed is then set back to 1.
            while (world.Result == WorldResult.Running && t < 40f) { t += 0.5f; simSpeed = 4; yield return Wait(0.5f); }
            simSpeed = 1;
            yield return Wait(0.5f);
            log.Add("nivel 4: " + world.Result + " " + world.Message);
            yield return Shot(dir, "05_resultado");

            // ---- Modo libre: convoy pesado sobre un puente de madera ----
            OpenLevel(sandbox);
            sandboxQueue.Clear();
            sandboxQueue.Add("semi"); sandboxQueue.Add("mining"); sandboxQueue.Add("tank");
            // Builds a timber truss that the heavy convoy then loads; the loop below waits for the
            // first broken bar before switching to slow motion.
            design = Templates.Build(level, "Pratt", presets.Find(m => m.id == "road_wood"),
                presets.Find(m => m.id == "wood_pine"), null, 0.8, 0, 0);
            panel = Panel.Sandbox;
            yield return Wait(0.8f);
            yield return Shot(dir, "06_modo_libre");
            StartSim();
            t = 0;
            while (world.S.BrokenCount == 0 && t < 30f) { t += 0.1f; yield return Wait(0.1f); }
            simSpeed = 0.25f;                       // cámara lenta justo en la rotura
            yield return Wait(2.2f);
            yield return Shot(dir, "07_rotura");
            simSpeed = 1f;
            yield return Wait(5f);
            log.Add("carga excesiva: " + world.Result + " rotas=" + world.S.BrokenCount + " " + world.Message);
            yield return Shot(dir, "08_derrumbe");

            // ---- atirantado y coloso ----
            StopSim();
            OpenLevel(campaign[5]);
            design = Templates.Reference(level, presets);
            StartSim();
            yield return Wait(7f);
            yield return Shot(dir, "09_atirantado");
            StopSim();
            // Esfuerzos de la última prueba sobre el diseño.
            yield return Wait(0.3f);
            // After StopSim the design is shown with lastUsage colours from the finished test.
            yield return Shot(dir, "10_esfuerzos_tras_prueba");
            OpenLevel(campaign[11]);
            design = Templates.Reference(level, presets);
            StartSim();
            yield return Wait(9f);
            yield return Shot(dir, "11_coloso");

            // ---- herramientas ----
            StopSim();
            OpenMaterials();
            edit = MaterialLibrary.Random(new System.Random(5));
            // Saving a random invented material here also leaves custom materials on disk, which
            // ControlTest later checks for.
            SaveEdit();
            yield return Wait(0.5f);
            yield return Shot(dir, "12_materiales");
            OpenGarage();
            garageSelected = "roadtrain";
            yield return Wait(0.5f);
            yield return Shot(dir, "13_garaje");
            spec = new CustomVehicleSpec { trailers = 2 };
            yield return Wait(0.5f);
            yield return Shot(dir, "14_vehiculo_propio");
            panel = Panel.Help;
            yield return Wait(0.5f);
            yield return Shot(dir, "15_ayuda");
            panel = Panel.None;

            // ---- convoy con medio catálogo sobre un puente armado ----
            OpenLevel(sandbox);
            int k = 0;
            sandboxQueue.Clear();
            // Queues every other catalog vehicle: indices 0, 2, 4…
            foreach (VehicleDef def in catalog) if (k++ % 2 == 0) sandboxQueue.Add(def.id);
            // Clearing sbSynced makes the free-mode panel reload its fields from the level the
            // next time it is drawn.
            sbSynced = false;
            sbGap = 18; sbPiers = 2;
            ApplyTerrain();
            design = Templates.Build(level, "Superior", presets.Find(m => m.id == "road_steel"),
                presets.Find(m => m.id == "steel_hs"), null, 1.8, 0, 0);
            StartSim();
            // unbreakable is changed after StartSim, so this world keeps the value it was created
            // with.
            unbreakable = false;
            simSpeed = 1;
            yield return Wait(14f);
            yield return Shot(dir, "16_convoy");
            // Frame rate estimated from Unity's smoothed frame time.
            log.Add("fps aproximados: " + (1f / Time.smoothDeltaTime).ToString("0"));
            yield return ControlTest(log);
            yield return Shot(dir, "17_controles");

            log.Add("errores: " + captureErrors);
            File.WriteAllLines(Path.Combine(dir, "informe.txt"), log);
            // Exit code 0 when no errors were logged, 2 otherwise.
            Application.Quit(captureErrors == 0 ? 0 : 2);
        }

        /// <summary>
        /// Drives the editor with synthetic GUI events sent straight into HandleInput (always with
        /// overUi false) and logs an OK or FALLO line for each expected result.
        /// </summary>
        IEnumerator ControlTest(List<string> log)
        {
            StopSim();
            OpenLevel(campaign[0]);
            // Starts from a blank first level with empty history, the road material, the Beam
            // tool, symmetry off and the 0.5 m grid, so the member counts below are predictable.
            design = level.NewDesign();
            undo.Clear(); redo.Clear();
            currentMaterial = presets.Find(m => m.id == "road_wood");
            SetTool(Tool.Beam);
            symmetry = false;
            snapMode = 0;
            yield return Wait(0.5f);

            Func<double, double, Vector2> at = (x, y) =>
            {
                // Converts a world point into GUI pixels: screen y is flipped into the top-down
                // GUI convention expected by ScreenToWorld.
                Vector3 v = cam.WorldToScreenPoint(new Vector3((float)x, (float)y, 0));
                return new Vector2(v.x, Screen.height - v.y);
            };
            Action<EventType, Vector2, int> input = (type, point, button) =>
                HandleInput(new Event { type = type, mousePosition = point, button = button }, false);
            Action<string, bool> check = (name, ok) => log.Add((ok ? "control OK: " : "control FALLO: ") + name);

            // Arrastrar crea una barra y encadena.
            input(EventType.MouseDown, at(0, 0), 0);
            input(EventType.MouseDrag, at(2, 0), 0);
            input(EventType.MouseUp, at(2, 0), 0);
            check("arrastrar crea una barra", design.members.Count == 1);
            foreach (double x in new[] { 2.0, 4, 6, 8 })
            {
                // The drag leaves nothing pending, so x = 2 starts a chain and 4, 6 and 8 each add
                // a bar: 1 + 3 = 4 members. The skip only avoids clicking a point that is already
                // the pending start.
                if (pending && Vec2d.Distance(pendingStart, new Vec2d(x, 0)) <= 0.1) continue;
                input(EventType.MouseDown, at(x, 0), 0);
                input(EventType.MouseUp, at(x, 0), 0);
            }
            check("clics encadenados completan la calzada", design.members.Count == 4);
            pending = false;
            // Right click at (3,0) without moving hits no node, so it deletes the member from 2 to
            // 4, leaving 3 members.
            input(EventType.MouseDown, at(3, 0), 1);
            input(EventType.MouseUp, at(3, 0), 1);
            check("clic derecho borra", design.members.Count == 3);
            Restore(undo, redo);
            check("deshacer", design.members.Count == 4);
            Restore(redo, undo);
            check("rehacer", design.members.Count == 3);
            // This last undo brings back the four-bar deck for the steps below.
            Restore(undo, redo);

            SetTool(Tool.Weld);
            input(EventType.MouseDown, at(4, 0), 0);
            input(EventType.MouseUp, at(4, 0), 0);
            check("soldar nodo", design.nodes[design.FindNode(new Vec2d(4, 0), 0.1)].rigid);

            SetTool(Tool.Move);
            input(EventType.MouseDown, at(4, 0), 0);
            input(EventType.MouseDrag, at(4, -0.5), 0);
            input(EventType.MouseUp, at(4, -0.5), 0);
            check("mover nodo", design.FindNode(new Vec2d(4, -0.5), 0.1) >= 0);
            // The move is undone so the deck is back at y = 0 for the symmetry test.
            Restore(undo, redo);

            symmetry = true;
            SetTool(Tool.Beam);
            currentMaterial = presets.Find(m => m.id == "wood_pine");
            input(EventType.MouseDown, at(0, 0), 0);
            input(EventType.MouseDrag, at(2, -1.5), 0);
            input(EventType.MouseUp, at(2, -1.5), 0);
            // One drag with symmetry on adds the bar and its reflection: 4 + 2 = 6 members.
            check("simetría crea la pareja", design.members.Count == 6);
            symmetry = false;

            // Barra más larga que el máximo del material: debe recortarse.
            int before = design.members.Count;
            input(EventType.MouseDown, at(0, 0), 0);
            // Aims at a point farther away than the pine's reach, so EndPoint must cut the bar and
            // exactly one member is added.
            input(EventType.MouseDrag, at(8, -3), 0);
            input(EventType.MouseUp, at(8, -3), 0);
            bool capped = design.members.Count == before + 1 &&
                          design.Length(design.members[before]) <= currentMaterial.maxLength + 0.01;
            check("la longitud máxima se respeta", capped);
            Restore(undo, redo);

            // Guardado y carga.
            bool saved = Storage.SaveDesign(level.id, 2, design);
            BridgeDesign loaded = Storage.LoadDesign(level.id, 2);
            check("guardar y cargar", saved && loaded != null && loaded.members.Count == design.members.Count &&
                Math.Abs(loaded.Cost() - design.Cost()) < 0.01);
            int customCount = custom.Count;
            custom = Storage.LoadMaterials();
            // Reloads custom materials from disk and compares the count with the in-memory list
            // saved during the screenshot steps.
            check("los materiales propios persisten", customCount > 0 && custom.Count == customCount);
            HandleInput(new Event { type = EventType.KeyDown, keyCode = KeyCode.Space }, false);
            check("Espacio inicia la prueba", mode == Mode.Sim);
            HandleInput(new Event { type = EventType.KeyDown, keyCode = KeyCode.Space }, false);
            check("Espacio vuelve a construir", mode == Mode.Build);
            yield return Wait(0.3f);
        }

        /// <summary>
        /// Waits in real time, so pauses and simulation speed do not affect the tour.
        /// </summary>
        static IEnumerator Wait(float seconds) { yield return new WaitForSecondsRealtime(seconds); }

        static IEnumerator Shot(string dir, string name)
        {
            // The shot is requested after the frame has finished rendering; the following yields
            // let the file be written before the next step.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(dir, name + ".png"));
            yield return null;
            yield return new WaitForSecondsRealtime(0.25f);
        }

        // =====================================================================
        //  ARRANQUE
        // =====================================================================
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Runs after the first scene loads and creates the game object only if none exists, so
            // an instance already placed in a scene is not duplicated.
            if (FindAnyObjectByType<GameManager>() != null) return;
            new GameObject("Puentes").AddComponent<GameManager>();
        }

        string[] cliArgs;

        void Awake()
        {
            Application.targetFrameRate = 120;
            QualitySettings.vSyncCount = 1;
            QualitySettings.antiAliasing = 4;
            // Read here because Arg and the screenshot tour both use it.
            cliArgs = Environment.GetCommandLineArgs();
            string capDir = Arg("-capturas");
            // Storage is set up before any load. During a capture run it points at a datos folder
            // inside the capture directory.
            Storage.Init(capDir != null ? Path.Combine(capDir, "datos") : null);
            Gfx.Init();
            presets = MaterialLibrary.Presets();
            custom = Storage.LoadMaterials();
            customVehicles = Storage.LoadVehicles();
            RebuildCatalog();
            campaign = Levels.Campaign();
            progress = Storage.LoadProgress();
            sandbox = Levels.Sandbox();

            // Existing cameras are destroyed so the one created here is the only MainCamera.
            foreach (var c in FindObjectsByType<Camera>()) Destroy(c.gameObject);
            GameObject co = new GameObject("camara");
            cam = co.AddComponent<Camera>();
            co.tag = "MainCamera";
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.6f, 0.76f, 0.92f);
            cam.farClipPlane = 900f;
            cam.allowMSAA = true;
            co.AddComponent<AudioListener>();

            sceneRoot = new GameObject("escena").transform;
            scenery = new SceneryView(sceneRoot);
            structureView = new StructureView(new GameObject("estructura").transform);
            fx = new Effects(transform);

            currentMaterial = presets.Find(m => m.id == "wood_pine");
            roadMaterial = presets.Find(m => m.id == "road_wood");
            // Editing starts with the road material, so the first bars drawn are deck.
            currentMaterial = roadMaterial;
            ShowMenu();
            // The tour starts only after the menu and demo are ready.
            if (capDir != null) StartCoroutine(Screenshots(capDir));
        }

        string Arg(string name)
        {
            // Returns the argument after the first match; a flag that is the last argument has no
            // value and yields null.
            for (int i = 0; i + 1 < cliArgs.Length; i++) if (cliArgs[i] == name) return cliArgs[i + 1];
            return null;
        }

        void RebuildCatalog()
        {
            // Custom vehicles are appended after the built-in ones with ids custom0, custom1…,
            // matching their index in customVehicles. Deleting one therefore shifts the ids of
            // those after it.
            catalog = VehicleCatalog.All();
            for (int i = 0; i < customVehicles.Count; i++)
                catalog.Add(VehicleCatalog.Build(customVehicles[i], "custom" + i));
        }

        /// <summary>
        /// Unknown ids fall back to the catalog's third entry, so a queue or level naming a vehicle
        /// that no longer exists still runs.
        /// </summary>
        VehicleDef FindVehicle(string id) => catalog.Find(v => v.id == id) ?? catalog[2];

        List<MaterialDef> AllMaterials()
        {
            List<MaterialDef> all = new List<MaterialDef>(presets);
            all.AddRange(custom);
            return all;
        }

        bool IsSandbox => level != null && level.id == "sandbox";

        /// <summary>Destruye la simulación en curso y sus vistas de vehículos y efectos.</summary>
        void ClearWorld()
        {
            // Vehicle views and effects belong to the old world and must be destroyed before a new
            // world is made or editing resumes.
            foreach (VehicleView v in vehicleViews.Values) v.Destroy();
            vehicleViews.Clear();
            fx.Clear();
            splashed.Clear();
            world = null;
            // Resetting the event index is required because the next world starts with an empty
            // event list.
            eventIndex = 0;
            hoverElement = null;
        }

        /// <summary>Menú: una prueba de demostración pasando detrás del menú.</summary>
        void ShowMenu()
        {
            // Saves the current design before leaving Build or Sim; the demo then replaces level
            // and design.
            SaveCurrent();
            ClearWorld();
            mode = Mode.Menu;
            panel = Panel.None;
            StartDemo();
        }

        /// <summary>Demostración del menú: el nivel 4 con el puente de referencia y un convoy propio.</summary>
        void StartDemo()
        {
            ClearWorld();
            // Cloned so that overriding vehicles below leaves the real campaign level as it was.
            level = campaign[3].Clone();
            level.vehicles = new[] { "schoolbus", "truck", "sport", "pickup", "monster" };
            design = Templates.Reference(level, presets);
            scenery.Build(level);
            // The menu keeps this world running behind the buttons; Update restarts it 3 s after
            // it finishes.
            world = MakeWorld(level, design, level.vehicles);
            perspective = true;
            camTarget = new Vector2((float)level.gap / 2f, -1.5f);
            camZoom = 9.5f;
            demoRestart = 0f;
        }

        void OpenLevel(Level l)
        {
            // Leaving the current level saves its design to the autosave slot first.
            SaveCurrent();
            ClearWorld();
            level = l;
            mode = Mode.Build;
            panel = Panel.None;
            if (IsSandbox)
                design = sandboxDesign ?? Storage.LoadDesign("sandbox", 0) ?? level.NewDesign();
            else
                design = Storage.LoadDesign(level.id, 0) ?? level.NewDesign();
            // A saved design whose anchors do not match the terrain cannot be simulated on it.
            // Free mode reshapes the terrain to fit the design; a campaign level starts blank.
            if (!AnchorsMatch(design, level))
            {
                // En el modo libre el terreno se adapta al diseño guardado; en la campaña, puente en blanco.
                if (IsSandbox) AdoptTerrainFrom(design); else design = level.NewDesign();
            }
            budget = IsSandbox ? double.MaxValue : Templates.Budget(level, presets);
            // History and usage from the previous level do not apply here.
            undo.Clear(); redo.Clear(); lastUsage = null; pending = false;
            scenery.Build(level);
            perspective = false;
            FrameLevel();
            Toast(level.hint);
        }

        /// <summary>¿Están todos los apoyos del diseño en las posiciones del terreno y nadie más?</summary>
        static bool AnchorsMatch(BridgeDesign d, Level l)
        {
            // Both the anchor count and each expected anchor position (within 5 cm, and flagged as
            // anchor) must match. An extra anchor elsewhere therefore fails the count test.
            List<NodeData> want = l.Anchors();
            int count = 0;
            foreach (NodeData n in d.nodes) if (n.anchor) count++;
            if (count != want.Count) return false;
            foreach (NodeData n in want)
            {
                int i = d.FindNode(n.P, 0.05);
                if (i < 0 || !d.nodes[i].anchor) return false;
            }
            return true;
        }

        /// <summary>
        /// Reajusta el terreno del nivel libre a un diseño guardado: orilla de la derecha,
        /// pilas intermedias, apoyos bajos y altura de mástil.
        /// </summary>
        void AdoptTerrainFrom(BridgeDesign d)
        {
            // Rebuilds free-mode terrain from anchor positions alone: the rightmost anchor sets
            // the gap, and each other anchor is classed as a pier, a low anchor or a mast by its
            // place relative to the deck.
            List<NodeData> anchors = d.nodes.FindAll(n => n.anchor);
            double maxX = 0;
            foreach (NodeData a in anchors) maxX = Math.Max(maxX, a.x);
            // A rightmost anchor under 4 m means there is no usable span, so a blank design is
            // used instead.
            if (maxX < 4) { design = level.NewDesign(); return; }   // casi ningún apoyo: puente en blanco
            level.gap = maxX;
            level.rightY = 0;
            level.lowAnchors = false;
            level.mast = 0;
            var px = new List<double>(); var py = new List<double>();
            foreach (NodeData a in anchors)
                if (Math.Abs(a.x - maxX) < 0.05 && a.y > -1 && a.y < 6.5) level.rightY = a.y;
            foreach (NodeData a in anchors)
            {
                bool onEdge = a.x < 0.05 || Math.Abs(a.x - maxX) < 0.05;
                double deck = level.DeckY(a.x);
                // Anchors away from both edges become piers. Edge anchors more than 1 m under the
                // deck mark low anchors, and those more than 1 m above set the mast height.
                if (!onEdge) { px.Add(a.x); py.Add(a.y); }                     // pila intermedia
                else if (a.y < deck - 1) level.lowAnchors = true;              // apoyo bajo
                else if (a.y > deck + 1) level.mast = a.y - deck;              // mástil
            }
            level.pierX = px.ToArray(); level.pierY = py.ToArray();
            // Depth is raised to at least 9 m and never lowered.
            level.depth = Math.Max(level.depth, 9);
            // Si aun así los apoyos no encajan, puente en blanco.
            if (!AnchorsMatch(design, level)) design = level.NewDesign();
        }

        void SaveCurrent()
        {
            // Only Build and Sim have a design worth keeping; menu and level screens save nothing.
            if ((mode != Mode.Build && mode != Mode.Sim) || design == null || level == null) return;
            // Free mode also keeps the design in memory, so returning to it within the session
            // restores the exact design.
            if (IsSandbox) sandboxDesign = design;      // el modo libre también se queda donde estaba
            Storage.SaveDesign(level.id, 0, design);     // slot 0 = automático
        }

        void OnApplicationQuit() => SaveCurrent();

        // =====================================================================
        //  SIMULACIÓN
        // =====================================================================
        /// <summary>Cámara encuadrada en lateral con hueco para la paleta.</summary>
        void FrameLevel()
        {
            // Example: 1600×900 with ui = 1 and a 20 m gap. The palette takes 306 px, so usable =
            // 0.809. worldW = 29, and zoom = 29/(2·1.778·0.809) ≈ 10.1.
            float aspect = (float)Screen.width / Mathf.Max(1, Screen.height);
            float palettePixels = ui * PaletteWidth;                   // paleta en píxeles reales
            float usable = Mathf.Max(0.4f, 1f - palettePixels / Screen.width);
            float worldW = (float)level.gap + 9f;
            // Whatever the gap, the zoom stays between 8 and 60 m half-height.
            camZoom = Mathf.Clamp(Mathf.Max(worldW / (2f * aspect * usable), 8f), 5f, 60f);
            float wpp = camZoom * 2f / Screen.height;                  // metros por píxel
            // The target moves left by half the palette width in metres, so the gap centres in the
            // part of the screen right of the palette. In the example: 10 − 153·0.0224 ≈ 6.57.
            camTarget = new Vector2((float)level.gap / 2f - palettePixels * 0.5f * wpp,
                                    (float)(level.rightY / 2) - 1.5f);
        }

        World MakeWorld(Level l, BridgeDesign d, IList<string> ids)
        {
            List<VehicleDef> list = new List<VehicleDef>();
            // Each id is resolved through FindVehicle, so unknown ids become the fallback vehicle
            // rather than being dropped.
            foreach (string id in ids) list.Add(FindVehicle(id));
            return World.Create(l, d, list);
        }

        /// <summary>Los materiales de serie tienen precio fijo aunque el diseño los enviara modificados.</summary>
        void EnforcePrices()
        {
            // In the campaign, preset materials in the design are replaced with fresh clones of
            // the official ones, undoing any edited price. Every other material is forced to
            // automatic pricing. Free mode keeps prices as they are.
            if (IsSandbox) return;
            for (int i = 0; i < design.materials.Count; i++)
            {
                MaterialDef m = design.materials[i];
                MaterialDef official = presets.Find(x => x.id == m.id);
                if (official != null) design.materials[i] = official.Clone();
                else m.autoPrice = true;        // fuera de campaña el material se valora solo
            }
        }

        void StartSim()
        {
            // Free mode with neither members nor vehicles has nothing to test, so Space does
            // nothing.
            if (design.members.Count == 0 && IsSandbox && sandboxQueue.Count == 0) return;
            EnforcePrices();
            // Prices are enforced first, so the saved design and the one tested carry the campaign
            // prices.
            SaveCurrent();
            ClearWorld();
            pending = false;
            panel = Panel.None;
            mode = Mode.Sim;
            // Free mode drives the user's queue; campaign levels drive their fixed vehicle list.
            world = MakeWorld(level, design, IsSandbox ? sandboxQueue : level.vehicles);
            if (IsSandbox)
            {
                world.SpeedMultiplier = sandboxSpeed;
                // Free-mode traffic speed and the unbreakable switch apply only to this new world;
                // changing them during a test has no effect until a restart.
                world.S.Unbreakable = unbreakable;
            }
            paused = false;
            resultHandled = resultClosed = false;
            perspective = true;
            follow = true;
            camTarget = new Vector2((float)level.gap / 2f, camTarget.y);
            // Frames the span from its size: a 20 m gap gives 20·0.36 + 3.5 = 10.7, held between
            // 7.5 and 30.
            camZoom = Mathf.Clamp((float)level.gap * 0.36f + 3.5f, 7.5f, 30f);
        }

        void StopSim()
        {
            if (world != null)
            {
                // Member i takes the peak ratio of simulation element i, as far as both lists
                // reach; members beyond the element count stay at 0.
                lastUsage = new double[design.members.Count];
                for (int i = 0; i < lastUsage.Length && i < world.S.Elements.Count; i++)
                    lastUsage[i] = world.S.Elements[i].peakRatio;
            }
            // The world is dropped, so Draw falls back to drawing the editable design.
            ClearWorld();
            mode = Mode.Build;
            perspective = false;
            FrameLevel();
        }

        void HandleResult()
        {
            resultHandled = true;
            resultStars = 0;
            // Only success can earn stars, and only in the campaign and within budget. An
            // over-budget win shows zero stars and records no progress.
            if (world.Result == WorldResult.Success)
            {
                fx.Win();
                if (!IsSandbox)
                {
                    double cost = design.Cost();
                    if (cost <= budget)
                    {
                        // 3 ★ hasta el 72 % del presupuesto, 2 ★ hasta el 86 %, 1 ★ el resto.
                        resultStars = cost <= budget * 0.72 ? 3 : cost <= budget * 0.86 ? 2 : 1;
                        // Any broken bar caps the result at 2 stars, even when cheap.
                        if (world.S.BrokenCount > 0) resultStars = Math.Min(resultStars, 2);
                        LevelScore best = progress.scores.Find(s => s.id == level.id);
                        if (best == null) progress.scores.Add(new LevelScore { id = level.id, stars = resultStars, cost = cost });
                        else
                        {
                            // Stars and cost are best-of separately, so a stored record can pair
                            // the best stars from one run with the lowest cost from another.
                            if (resultStars > best.stars) best.stars = resultStars;
                            best.cost = Math.Min(best.cost, cost);
                        }
                        Storage.SaveProgress(progress);
                    }
                }
            }
            else fx.Lose();
        }

        // =====================================================================
        //  BUCLE
        // =====================================================================
        void Update()
        {
            // Real frame time is capped at 50 ms, so a hitch does not make the camera or effects
            // jump.
            float frame = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            UpdateCameraKeys(frame);

            // The world runs in the menu and level screens (the demo) and in an unpaused test; it
            // is frozen in Build and while paused.
            if (world != null && (mode == Mode.Menu || mode == Mode.Levels || (mode == Mode.Sim && !paused)))
            {
                float speed = mode == Mode.Sim ? simSpeed : 1f;
                // Simulated time per frame is at most 1/30 s times the speed. Example: a 60 fps
                // frame at ×4 gives 0.0667 s, advanced in 16 chunks of 1/240 s.
                float worldFrame = Mathf.Min(frame, 1f / 30f) * speed;
                // chunkMax caps the steps per call at the whole frame's worth plus two.
                int chunkMax = (int)(worldFrame / world.Dt) + 2;
                var sw = System.Diagnostics.Stopwatch.StartNew();
                double left = worldFrame;
                // Stops after 45 ms of real time even if simulated time remains. On slow machines
                // the test then runs slower than real time instead of freezing the frame.
                while (left > 1e-6 && sw.ElapsedMilliseconds < 45)
                {
                    double chunk = Math.Min(left, 1d / 240d);
                    world.AdvanceRealtime(chunk, chunkMax);
                    left -= chunk;
                }
                Splashes();
                var events = world.S.Events;
                int limit = 0;
                while (eventIndex < events.Count)
                {
                    // Break effects play for at most 4 events per frame, but the index moves past
                    // all of them, so a burst of breaks is not replayed later.
                    if (limit++ < 4) fx.Break(events[eventIndex]);
                    eventIndex++;
                }
                // The result is handled once, on the first frame the test is no longer running.
                if (mode == Mode.Sim && world.Result != WorldResult.Running && !resultHandled) HandleResult();
                if (mode != Mode.Sim)
                {
                    // Outside tests (menu demo) the world restarts 3 s after it ends.
                    if (world.Result != WorldResult.Running) demoRestart += frame;
                    if (demoRestart > 3f) StartDemo();
                }
            }

            FollowCamera(frame);
            Draw();
            scenery.Update(frame, Time.unscaledTime);
            fx.Update(paused ? 0 : frame * (mode == Mode.Sim ? simSpeed : 1));
            float engineLoad = 0f, speedMps = 0f;
            bool engineOn = false;
            // Engine sound follows the highest engine load and the fastest first body among
            // vehicles still driving.
            if (world != null && mode == Mode.Sim && !paused)
                foreach (Vehicle v in world.Vehicles)
                    if (v.state == VehicleState.Driving)
                    {
                        engineOn = true;
                        engineLoad = Mathf.Max(engineLoad, (float)v.engineLoad);
                        speedMps = Mathf.Max(speedMps, (float)v.bodies[0].v.Length);
                    }
            fx.Engine(engineLoad, speedMps, engineOn);
            fx.Wind(level != null ? (float)level.wind : 0f, mode == Mode.Sim && !paused);
            // The toast timer uses the capped real frame time, so a message stays about 5 s.
            if (toastTime > 0) toastTime -= frame;
        }

        /// <summary>Salpicaduras: nodos y cuerpos que tocan el agua.</summary>
        void Splashes()
        {
            double water = world.S.Terrain.WaterLevel;
            int perFrame = 0;
            var nodes = world.S.Nodes;
            for (int i = 0; i < nodes.Count; i++)
            {
                Node n = nodes[i];
                // A node splashes once it is below the water level and falling faster than 2 m/s;
                // anchored nodes never splash.
                if (n.anchored || n.p.y > water || n.v.y > -2 || splashed.Contains(n)) continue;
                // The node is marked even when its effect is skipped, so a later frame does not
                // splash it again.
                splashed.Add(n);
                // At most two node splashes are shown per frame; vehicle bodies below have no
                // limit.
                if (perFrame++ < 2) fx.Splash(new Vector3((float)n.p.x, (float)water, -1), 0.8f);
            }
            foreach (Vehicle v in world.Vehicles)
                foreach (Body b in v.bodies)
                    if (b.p.y < water + 0.6 && !splashed.Contains(b))
                    {
                        splashed.Add(b);
                        fx.Splash(new Vector3((float)b.p.x, (float)water, 0), 1.8f);
                    }
        }

        void UpdateCameraKeys(float dt)
        {
            // Without focus the KeyUp events may be missed, so held keys are forgotten.
            if (!Application.isFocused) held.Clear();   // cambio de ventana sin enterarse de la tecla
            bool building = mode == Mode.Build || mode == Mode.Sim;
            if (!building || panel == Panel.Materials || panel == Panel.Garage) return;
            Vector2 dir = Vector2.zero;
            if (held.Contains(KeyCode.A) || held.Contains(KeyCode.LeftArrow)) dir.x -= 1;
            if (held.Contains(KeyCode.D) || held.Contains(KeyCode.RightArrow)) dir.x += 1;
            if (held.Contains(KeyCode.W) || held.Contains(KeyCode.UpArrow)) dir.y += 1;
            if (held.Contains(KeyCode.S) || held.Contains(KeyCode.DownArrow)) dir.y -= 1;
            if (dir != Vector2.zero)
            {
                // Moves at 1.1 times the zoom per second, so panning feels equally fast at every
                // zoom level.
                camTarget += dir * (camZoom * 1.1f * dt);
                follow = false;                         // moverse a mano desactiva el seguimiento
            }
        }

        void FollowCamera(float dt)
        {
            if (mode != Mode.Sim || !follow || world == null) return;
            Vehicle lead = null;
            // The camera follows the first vehicle that has not yet arrived; once all have arrived
            // it drifts back to the span centre.
            foreach (Vehicle v in world.Vehicles) if (v.state != VehicleState.Arrived) { lead = v; break; }
            float targetX = (float)level.gap / 2f, targetY = (float)(level.rightY / 2) - 1.5f;
            if (lead != null)
            {
                // Keeps the view from drifting far past either bank, with 3 m of slack beyond half
                // the zoom.
                targetX = Mathf.Clamp((float)lead.bodies[0].p.x, camZoom * 0.5f - 3f, (float)level.gap - camZoom * 0.5f + 3f);
                // A gap shorter than 2.2 times the zoom already fits on screen, so the target is
                // pulled 75 % of the way back to the centre.
                if (level.gap < camZoom * 2.2f) targetX = Mathf.Lerp(targetX, (float)level.gap / 2f, 0.75f);
            }
            // Frame-rate independent smoothing at a rate of 2.5 per second; a 60 fps frame covers
            // about 4 % of the remaining distance.
            camTarget = Vector2.Lerp(camTarget, new Vector2(targetX, targetY), 1f - Mathf.Exp(-dt * 2.5f));
        }

        void LateUpdate()
        {
            // Runs after Update has moved the target, and clamps it before placing the camera.
            camTarget.x = Mathf.Clamp(camTarget.x, -50f, 140f);
            camTarget.y = Mathf.Clamp(camTarget.y, -30f, 40f);
            Vector3 target = new Vector3(camTarget.x, camTarget.y, 0);
            if (perspective)
            {
                cam.orthographic = false;
                cam.fieldOfView = 34f;
                // Distance chosen so the half-height visible at the target plane equals camZoom,
                // which is what the orthographic size means in 2D. The two views therefore show
                // about the same area.
                float dist = camZoom / Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
                bool fixedView = mode == Mode.Sim;
                // The menu demo sways the yaw by ±14° around −20° over roughly 52 s; tests use a
                // fixed −16°.
                float yaw = fixedView ? -16f : -20f + Mathf.Sin(Time.unscaledTime * 0.12f) * 14f;
                Quaternion rot = Quaternion.Euler(11f, yaw, 0);
                cam.transform.position = target + rot * new Vector3(0, 0, -dist);
                cam.transform.rotation = rot;
                cam.nearClipPlane = 0.5f;
            }
            else
            {
                cam.orthographic = true;
                cam.orthographicSize = camZoom;
                // The orthographic camera sits 100 m in front of the plane, looking straight along
                // +z.
                cam.transform.position = target + new Vector3(0, 0, -100);
                cam.transform.rotation = Quaternion.identity;
                cam.nearClipPlane = 1f;
            }
        }

        void Draw()
        {
            structureView.Begin();
            if (world != null)
            {
                // While a world exists it is drawn instead of the editable design, with stress
                // colours and the hovered element only during tests.
                structureView.DrawWorld(world.S, mode == Mode.Sim && stressView, mode == Mode.Sim ? hoverElement : null, level);
                HashSet<Vehicle> live = new HashSet<Vehicle>(world.Vehicles);
                foreach (Vehicle v in world.Vehicles)
                    if (!vehicleViews.TryGetValue(v, out VehicleView vv)) vehicleViews[v] = new VehicleView(v, sceneRoot);
                    else vv.Sync();
                List<Vehicle> dead = new List<Vehicle>();
                // Views whose vehicle left the world's list are destroyed and removed.
                foreach (Vehicle v in vehicleViews.Keys) if (!live.Contains(v)) dead.Add(v);
                foreach (Vehicle v in dead) { vehicleViews[v].Destroy(); vehicleViews.Remove(v); }
            }
            else if (design != null && level != null)
            {
                DrawDesign();
            }
            structureView.End();
        }

        // =====================================================================
        //  PANELES
        // =====================================================================
        void OpenMaterials()
        {
            panel = Panel.Materials;
            // The lab edits a clone, so nothing changes until SaveEdit.
            edit = currentMaterial.Clone();
            mixing = false;
            panelNote = "";
            matScroll = Vector2.zero;
        }

        MaterialDef SaveEdit()
        {
            // Editing a preset never changes it. An unchanged preset is returned as is; a changed
            // one is turned into a new custom variant under Mis materiales.
            MaterialDef official = presets.Find(m => m.id == edit.id);
            if (official != null)                       // material de serie: guardar como variante propia
            {
                // Unchanged means every serialized field is identical; the JSON strings are
                // compared.
                if (JsonUtility.ToJson(official) == JsonUtility.ToJson(edit)) return official;
                // The id is cleared so the variant is not stored under the preset's id.
                edit.id = "";
                if (edit.name == official.name) edit.name = official.name + " (mío)";
                edit.category = "Mis materiales";
            }
            edit.Sanitize();
            MaterialDef copy = edit.Clone();
            int existing = custom.FindIndex(m => m.id == copy.id);
            // Saved materials replace an entry with the same id or are appended, and the whole
            // custom list is written to disk.
            if (existing >= 0) custom[existing] = copy; else custom.Add(copy);
            panelNote = Storage.SaveMaterials(custom) ? "Guardado: " + copy.name : "No se pudo guardar en disco";
            // Members of the current design already using this material get the new values. In the
            // campaign it is forced to automatic pricing, like placed custom materials.
            if (design != null && design.Material(copy.id) != null && mode == Mode.Build)
            {
                MaterialDef used = copy.Clone();
                if (!IsSandbox) used.autoPrice = true;
                design.Use(used);
                lastUsage = null;
            }
            // The panel keeps editing a separate clone, so later slider changes do not touch the
            // saved copy.
            edit = copy.Clone();
            return copy;
        }

        void MaterialPanel()
        {
            Rect r = new Rect(vw / 2 - 600, 30, 1200, 840);
            Box(r);
            GUI.Label(new Rect(r.x + 24, r.y + 12, 600, 34), "Laboratorio de materiales", sTitle);
            GUI.Label(new Rect(r.x + 340, r.y + 14, 600, 30), panelNote, sSmall);
            if (Button(new Rect(r.xMax - 130, r.y + 14, 110, 34), "Cerrar")) { panel = Panel.None; return; }

            List<MaterialDef> all = AllMaterials();
            float x = r.x + 20, y = r.y + 60;
            if (Button(new Rect(x, y, 148, 36), "Inventar uno", false, sGreen))
            {
                edit = MaterialLibrary.Random(random);
                SaveEdit();
            }
            if (Button(new Rect(x + 154, y, 148, 36), "Duplicar"))
            {
                edit = edit.Clone();
                edit.id = "";
                edit.name += " copia";
                edit.category = "Mis materiales";
                SaveEdit();
            }
            if (Button(new Rect(x, y + 42, 302, 34), mixing ? "Elige en la lista con qué mezclar…" : "Mezclar con otro (aleación)", mixing))
                mixing = !mixing;
            GUI.Label(new Rect(x, y + 80, 150, 20), "Proporción del otro: " + Mathf.RoundToInt(mixRatio * 100) + " %", sSmall);
            mixRatio = GUI.HorizontalSlider(new Rect(x + 164, y + 84, 136, 14), mixRatio, 0.05f, 0.95f);

            Rect list = new Rect(x, y + 108, PaletteWidth, r.height - 190);
            // Categories missing from CategoryOrder get index −1 and come first. List.Sort is not
            // stable, so order within a category is not guaranteed.
            all.Sort((a, b) => Array.IndexOf(CategoryOrder, a.category).CompareTo(Array.IndexOf(CategoryOrder, b.category)));
            matScroll = GUI.BeginScrollView(list, matScroll, new Rect(0, 0, 284, all.Count * 32));
            for (int i = 0; i < all.Count; i++)
            {
                MaterialDef m = all[i];
                Rect row = new Rect(0, i * 32, 284, 30);
                // Rows outside the visible scroll range are skipped, so long lists draw only what
                // shows.
                if (row.yMax < matScroll.y || row.y > matScroll.y + list.height) continue;
                if (GUI.Button(row, "", m.id == edit.id ? sSelected : sButton))
                {
                    fx.Click();
                    if (mixing)
                    {
                        // mixRatio is the share of the clicked material; the result is saved
                        // straight away.
                        edit = MaterialLibrary.Mix(edit, m, mixRatio);
                        mixing = false;
                        SaveEdit();
                    }
                    else { edit = m.Clone(); panelNote = ""; }
                    GUIUtility.keyboardControl = 0;     // que no se quede editando un cuadro de texto
                }
                Fill(new Rect(row.x + 6, row.y + 7, 16, 16), new Color(m.r, m.g, m.b));
                GUI.Label(new Rect(row.x + 28, row.y, 170, 30), m.name, sLabel);
                GUI.Label(new Rect(row.x + 188, row.y, 90, 30), "<size=11>" + m.category + "</size>", sRight);
            }
            GUI.EndScrollView();

            float px = r.x + 350, py = r.y + 60, pw = 520;
            bool official = presets.Exists(m => m.id == edit.id);
            GUI.Label(new Rect(px, py, 80, 30), "Nombre", sLabel);
            GUI.SetNextControlName("matname");
            edit.name = GUI.TextField(new Rect(px + 80, py + 3, 330, 26), edit.name ?? "", 40, sField);
            GUI.Label(new Rect(px + 420, py, 120, 30), official ? "De serie" : edit.category, sSmall);
            py += 38;

            if (Button(new Rect(px, py, 170, 32), edit.drivable ? "Calzada: SÍ" : "Calzada: no", edit.drivable))
            { edit.drivable = !edit.drivable; if (edit.drivable) edit.shape = SectionShape.Plancha; }
            if (Button(new Rect(px + 178, py, 190, 32), edit.tensionOnly ? "Cable (solo tracción): SÍ" : "Cable (solo tracción): no", edit.tensionOnly))
                edit.tensionOnly = !edit.tensionOnly;
            py += 40;

            string[] shapes = { "Maciza", "Tubo", "Cuadrada", "Perfil I", "Plancha" };
            GUI.Label(new Rect(px, py, 80, 30), "Sección", sLabel);
            for (int i = 0; i < shapes.Length; i++)
                if (Button(new Rect(px + 80 + i * 88, py, 84, 30), shapes[i], (int)edit.shape == i)) edit.shape = (SectionShape)i;
            py += 40;

            // Helper that draws one Value row at the running py and advances py by 29, so fields
            // that are shown only sometimes close up without gaps.
            Func<string, string, double, double, double, bool, double> V = (key, label, v, min, max, log) =>
            { double r2 = Value(new Rect(px, py, pw, 29), "mat_" + key, label, v, min, max, log); py += 29; return r2; };
            edit.density = V("d", "Densidad (kg/m³)", edit.density, 50, 25000, true);
            edit.youngGPa = V("e", "Rigidez, E (GPa)", edit.youngGPa, 0.005, 2000, true);
            edit.tensileMPa = V("t", "Resist. tracción (MPa)", edit.tensileMPa, 0.5, 20_000, true);
            // Cables have no compressive strength field; only tension applies.
            if (!edit.tensionOnly) edit.compressMPa = V("c", "Resist. compresión (MPa)", edit.compressMPa, 0.5, 20_000, true);
            edit.ductility = V("u", "Ductilidad (0 = frágil)", edit.ductility, 0, 2, false);
            edit.damping = V("z", "Amortiguación", edit.damping, 0, 0.3, false);
            edit.maxLength = V("l", "Longitud máxima (m)", edit.maxLength, 1, 40, true);
            edit.sizeCm = V("s", edit.shape == SectionShape.Plancha ? "Canto (cm)" : "Diámetro / lado (cm)", edit.sizeCm, 1, 80, true);
            if (edit.shape == SectionShape.Plancha) edit.widthCm = V("w", "Ancho (cm)", edit.widthCm, 20, 400, false);
            if (edit.shape == SectionShape.Tubo || edit.shape == SectionShape.PerfilI)
                edit.wall = V("p", "Espesor de pared (relativo)", edit.wall, 0.03, 0.45, false);
            if (edit.drivable) edit.friction = V("f", "Agarre de neumáticos", edit.friction, 0.05, 1.5, false);
            if (edit.tensionOnly) edit.pretension = V("v", "Pretensado (deformación)", edit.pretension, 0, 0.005, false);

            if (Button(new Rect(px, py + 3, 270, 28), edit.autoPrice ? "Precio: automático" : "Precio: manual", edit.autoPrice))
                edit.autoPrice = !edit.autoPrice;
            py += 36;
            // The per-kg price field appears only when manual pricing is chosen.
            if (!edit.autoPrice) edit.costPerKg = V("k", "Precio por kg ($)", edit.costPerKg, 0.05, 2000, true);
            edit.r = (float)V("cr", "Color rojo", edit.r, 0, 1, false);
            edit.g = (float)V("cg", "Color verde", edit.g, 0, 1, false);
            edit.b = (float)V("cb", "Color azul", edit.b, 0, 1, false);
            edit.metallic = (float)V("cm", "Brillo metálico", edit.metallic, 0, 1, false);

            // Ficha técnica en vivo de lo que has hecho.
            MaterialDef probe = edit.Clone();
            probe.Sanitize();
            SectionProps sp = probe.Section(1);
            float ix = r.x + 896, iy = r.y + 60;
            GUI.Box(new Rect(ix, iy, 284, 520), GUIContent.none, sCard);
            Fill(new Rect(ix + 16, iy + 16, 252, 70), new Color(probe.r, probe.g, probe.b));
            float yy = iy + 100;
            Action<string, string> info = (k, v) =>
            {
                GUI.Label(new Rect(ix + 14, yy, 170, 22), k, sSmall);
                GUI.Label(new Rect(ix + 110, yy, 160, 22), v, sRight);
                yy += 26;
            };
            info("Área", Num(sp.area * 1e4) + " cm²");
            info("Peso", Num(probe.MassPerMeter(1)) + " kg/m");
            info("Precio", Money(probe.CostPerMeter(1)) + "/m");
            info("En campaña", Money(probe.AutoCostPerKg() * probe.MassPerMeter(1)) + "/m");
            info("Tracción máx.", Force(probe.SigmaT * sp.area));
            if (!probe.tensionOnly)
            {
                info("Compresión máx.", Force(probe.SigmaC * sp.area));
                // Euler buckling load for a pinned 3 m bar: π²EI/L² with L² = 9.
                double pandeo = Math.PI * Math.PI * probe.E * sp.inertia / 9;
                info("Pandeo a 3 m", Force(pandeo));
                info("Momento máx.", Num(Math.Min(probe.SigmaT, probe.SigmaC) * sp.plasticModulus / 1000) + " kN·m");
            }
            info("Alargamiento elástico", Num(probe.SigmaT / probe.E * 100) + " %");
            info("Resist. específica", Num(probe.SigmaT / probe.density / 1000) + " kN·m/kg");
            // Length at which a hanging bar of this material would break under its own weight:
            // σ/(ρ·g), shown in km.
            info("Longitud de rotura", Num(probe.SigmaT / (probe.density * Structure.G) / 1000) + " km"); // al colgarse de sí misma
            info("Comportamiento", probe.Brittle ? "frágil" : "dúctil");
            if (Button(new Rect(ix, iy + 534, 284, 44), "Guardar", false, sGreen)) SaveEdit();
            if (Button(new Rect(ix, iy + 586, 284, 44), mode == Mode.Build ? "Usar en el puente" : "Guardar y elegir"))
            {
                MaterialDef m = SaveEdit();
                category = m.category;
                Select(m);
                panel = Panel.None;
            }
            // Presets cannot be deleted; the button is disabled for them.
            GUI.enabled = !official;
            if (Button(new Rect(ix, iy + 638, 284, 38), "Borrar material", false, sRed))
            {
                custom.RemoveAll(m => m.id == edit.id);
                Storage.SaveMaterials(custom);
                // A deleted material that was current, or the remembered road, is replaced by the
                // first preset so the editor never points at a removed entry.
                if (currentMaterial.id == edit.id) currentMaterial = presets[0];
                if (roadMaterial.id == edit.id) roadMaterial = presets[0];
                edit = presets[0].Clone();
                panelNote = "Material borrado";
            }
            GUI.enabled = true;
            GUI.Label(new Rect(ix, iy + 686, 284, 60), official ? "Al guardar cambios en un material de serie se crea una copia tuya." : "Puedes escribir cualquier valor en los cuadros.", sWrap);
        }

        void OpenGarage()
        {
            panel = Panel.Garage;
            spec = null;
            specIndex = -1;
            panelNote = "";
        }

        void GaragePanel()
        {
            Rect r = new Rect(vw / 2 - 560, 40, 1120, 820);
            Box(r);
            GUI.Label(new Rect(r.x + 24, r.y + 12, 400, 34), "Garaje de vehículos", sTitle);
            GUI.Label(new Rect(r.x + 300, r.y + 14, 500, 30), panelNote, sSmall);
            // Closing the garage returns to the free-mode panel when it was opened from free-mode
            // building.
            if (Button(new Rect(r.xMax - 130, r.y + 14, 110, 34), "Cerrar")) { panel = IsSandbox && mode == Mode.Build ? Panel.Sandbox : Panel.None; return; }

            float x = r.x + 20, y = r.y + 60;
            if (Button(new Rect(x, y, 336, 38), "Diseñar vehículo nuevo", false, sGreen))
            {
                // A new design gets a default numbered name and index −1, so saving appends it.
                spec = new CustomVehicleSpec { name = "Mi vehículo " + (customVehicles.Count + 1) };
                specIndex = -1;
            }
            Rect list = new Rect(x, y + 48, 340, r.height - 130);
            garageScroll = GUI.BeginScrollView(list, garageScroll, new Rect(0, 0, 318, catalog.Count * 36));
            for (int i = 0; i < catalog.Count; i++)
            {
                VehicleDef d = catalog[i];
                Rect row = new Rect(0, i * 36, 318, 33);
                if (GUI.Button(row, "", d.id == garageSelected && specIndex == -1 && spec == null ? sSelected : sButton))
                {
                    fx.Click();
                    garageSelected = d.id;
                    // Custom ids are "custom" plus the index; Substring(6) skips that prefix.
                    specIndex = d.custom ? int.Parse(d.id.Substring(6)) : -1;
                    // The spec is deep-copied through JSON, so edits change nothing until Guardar
                    // vehículo.
                    spec = specIndex >= 0 ? JsonUtility.FromJson<CustomVehicleSpec>(JsonUtility.ToJson(customVehicles[specIndex])) : null;
                    GUIUtility.keyboardControl = 0;
                }
                Fill(new Rect(row.x + 8, row.y + 9, 15, 15), new Color(d.r, d.g, d.b));
                GUI.Label(new Rect(row.x + 32, row.y, 200, 33), d.name, sLabel);
                GUI.Label(new Rect(row.x + 220, row.y, 90, 33), Num(d.TotalMass / 1000) + " t", sRight);
            }
            GUI.EndScrollView();

            // Vista previa esquemática y ficha.
            float vx = r.x + 390, vy = r.y + 64;
            // The preview is rebuilt each GUI pass from the spec being edited, so slider changes
            // show at once.
            VehicleDef shown = spec != null ? VehicleCatalog.Build(spec, "preview") : FindVehicle(garageSelected);
            DrawSilhouette(new Rect(vx, vy, 700, 190), shown);
            vy += 204;
            GUI.Label(new Rect(vx, vy, 700, 24), "<b>" + shown.name + "</b>   " + Num(shown.TotalMass / 1000) + " t · " +
                shown.AxleCount + " ejes · " + Num(shown.speed * 3.6) + " km/h · " + Num(shown.powerKW) + " kW", sLabel);
            vy += 32;

            if (spec != null)
            {
                GUI.Label(new Rect(vx, vy, 80, 28), "Nombre", sLabel);
                GUI.SetNextControlName("vname");
                spec.name = GUI.TextField(new Rect(vx + 90, vy + 2, 300, 24), spec.name ?? "", 30, sField);
                if (Button(new Rect(vx + 400, vy, 300, 28), "Carrocería: " + StyleNames[Mathf.Clamp(spec.style, 0, StyleNames.Length - 1)]))
                    spec.style = (spec.style + 1) % StyleNames.Length;
                vy += 34;
                Func<string, string, double, double, double, bool, double> V = (key, label, v, min, max, log) =>
                { double r2 = Value(new Rect(vx, vy, 700, 29), "veh_" + key, label, v, min, max, log); vy += 29; return r2; };
                spec.massKg = V("m", "Masa (kg)", spec.massKg, 50, 200_000, true);
                spec.length = V("l", "Largo (m)", spec.length, 1.5, 20, false);
                spec.height = V("h", "Alto (m)", spec.height, 0.6, 5, false);
                // Axle and trailer counts come from continuous sliders and are rounded to whole
                // numbers.
                spec.axles = (int)Math.Round(V("a", "Ejes", spec.axles, 2, 10, false));
                spec.wheelRadius = V("r", "Radio de rueda (m)", spec.wheelRadius, 0.2, 1.6, false);
                spec.trailers = (int)Math.Round(V("t", "Remolques", spec.trailers, 0, 5, false));
                if (spec.trailers > 0) spec.trailerMassKg = V("tm", "Masa por remolque (kg)", spec.trailerMassKg, 50, 100_000, true);
                spec.speedKmh = V("v", "Velocidad (km/h)", spec.speedKmh, 3, 120, false);
                spec.powerKW = V("p", "Potencia (kW)", spec.powerKW, 1, 4000, true);
                spec.r = (float)V("cr", "Color rojo", spec.r, 0, 1, false);
                spec.g = (float)V("cg", "Color verde", spec.g, 0, 1, false);
                spec.b = (float)V("cb", "Color azul", spec.b, 0, 1, false);

                vy += 8;
                if (Button(new Rect(vx, vy, 220, 40), "Guardar vehículo", false, sGreen))
                {
                    // Another JSON copy, so the stored spec does not alias the one still being
                    // edited.
                    CustomVehicleSpec copy = JsonUtility.FromJson<CustomVehicleSpec>(JsonUtility.ToJson(spec));
                    if (specIndex >= 0 && specIndex < customVehicles.Count) customVehicles[specIndex] = copy;
                    else { customVehicles.Add(copy); specIndex = customVehicles.Count - 1; }
                    panelNote = Storage.SaveVehicles(customVehicles) ? "Vehículo guardado" : "No se pudo guardar en disco";
                    // Rebuilding the catalog refreshes ids and names; selection moves to the saved
                    // vehicle's id.
                    RebuildCatalog();
                    garageSelected = "custom" + specIndex;
                }
                GUI.enabled = specIndex >= 0;
                if (Button(new Rect(vx + 232, vy, 140, 40), "Borrar", false, sRed))
                {
                    // Deleting shifts every later custom vehicle down one index, and so changes
                    // its id.
                    customVehicles.RemoveAt(specIndex);
                    Storage.SaveVehicles(customVehicles);
                    RebuildCatalog();
                    // Que el convoy no apunte al vehículo borrado ni a índices desplazados.
                    int removed = specIndex;
                    // Walks the queue backwards so removals do not skip entries. Example: deleting
                    // custom1 from [custom0, custom1, custom2] leaves [custom0, custom1], where
                    // the second is the old custom2.
                    for (int q = sandboxQueue.Count - 1; q >= 0; q--)
                    {
                        if (!sandboxQueue[q].StartsWith("custom")) continue;
                        int idx = int.Parse(sandboxQueue[q].Substring(6));
                        if (idx == removed) sandboxQueue.RemoveAt(q);
                        else if (idx > removed) sandboxQueue[q] = "custom" + (idx - 1);
                    }
                    spec = null;
                    specIndex = -1;
                    garageSelected = "sedan";
                }
                GUI.enabled = specIndex >= 0;
                // Only saved custom vehicles (index ≥ 0) can be queued; an unsaved spec has no
                // catalog id.
                if (Button(new Rect(vx + 384, vy, 316, 40), "Añadir al tráfico del modo libre"))
                { sandboxQueue.Add("custom" + specIndex); panelNote = "Añadido al convoy"; }
                GUI.enabled = true;
            }
            else
            {
                if (Button(new Rect(vx, vy + 8, 320, 42), "Añadir al tráfico del modo libre", false, sGreen))
                { sandboxQueue.Add(garageSelected); panelNote = "Añadido al convoy"; }
                GUI.Label(new Rect(vx, vy + 64, 700, 80), "Los vehículos de serie no se pueden cambiar; diseña uno nuevo para elegir masa, ejes, ruedas, remolques y potencia.", sWrap);
            }
        }

        /// <summary>Silueta esquemática del vehículo (rectángulos + ruedas) para el garaje.</summary>
        void DrawSilhouette(Rect area, VehicleDef def)
        {
            GUI.Box(area, GUIContent.none, sCard);
            Vehicle ghost = new Vehicle(def, 0, 0);
            double x0 = ghost.RearX - 0.3, x1 = ghost.FrontX + 0.3, maxH = 0;
            foreach (Body b in ghost.bodies) maxH = Math.Max(maxH, b.p.y + b.def.bottom + b.def.height);
            double scale = Math.Min((area.width - 40) / (x1 - x0), (area.height - 40) / Math.Max(1, maxH));
            float ox = area.x + (area.width - (float)((x1 - x0) * scale)) / 2f;
            float oy = area.yMax - 18f;
            Fill(new Rect(area.x + 10, oy, area.width - 20, 3), new Color(0.6f, 0.65f, 0.7f, 0.85f));
            foreach (Body b in ghost.bodies)
            {
                float bx = ox + (float)((b.p.x - b.def.length / 2 - x0) * scale);
                float by = oy - (float)((b.p.y + b.def.bottom + b.def.height) * scale);
                Fill(new Rect(bx, by, (float)(b.def.length * scale), (float)(b.def.height * scale)),
                    new Color(def.r, def.g, def.b, 0.92f));
                foreach (Wheel w in b.wheels)
                {
                    float d = (float)(w.def.radius * 2 * scale);
                    Rect rect = new Rect(ox + (float)((w.p.x - x0) * scale) - d / 2, oy - (float)(w.p.y * scale) - d / 2, d, d);
                    GUI.DrawTexture(rect, white, ScaleMode.StretchToFill, true, 0, new Color(0.04f, 0.04f, 0.05f), 0, d / 2);
                    float r2 = d * 0.4f;
                    GUI.DrawTexture(new Rect(rect.center.x - r2 / 2, rect.center.y - r2 / 2, r2, r2), white,
                        ScaleMode.StretchToFill, true, 0, new Color(0.75f, 0.77f, 0.8f), 0, r2 / 2);
                }
            }
        }

        void SandboxPanel()
        {
            // Copies the level's terrain into the panel fields once; afterwards the fields hold
            // pending values until Aplicar.
            if (!sbSynced)
            {
                sbSynced = true;
                sbGap = level.gap; sbRight = level.rightY; sbDepth = level.depth;
                sbPiers = level.pierX.Length; sbLow = level.lowAnchors; sbMast = level.mast > 0;
            }
            Rect r = new Rect(vw - 470, 70, 460, Mathf.Min(vh - 150, 750));
            Box(r);
            float x = r.x + 14, y = r.y + 8;
            GUI.Label(new Rect(x, y, 300, 28), "Terreno", sTitle);
            if (Button(new Rect(r.xMax - 90, y, 76, 28), "Cerrar")) { panel = Panel.None; return; }
            y += 34;
            // Gap and depth snap to whole metres and the right bank height to half metres (×2,
            // round, ÷2).
            sbGap = Math.Round(Value(new Rect(x, y, 430, 26), "sb_gap", "Anchura del vano (m)", sbGap, 6, 90, false)); y += 27;
            sbRight = Math.Round(Value(new Rect(x, y, 430, 26), "sb_right", "Altura orilla derecha (m)", sbRight, -4, 6, false) * 2) / 2; y += 27;
            sbDepth = Math.Round(Value(new Rect(x, y, 430, 26), "sb_depth", "Profundidad (m)", sbDepth, 5, 24, false)); y += 27;
            sbPiers = Math.Round(Value(new Rect(x, y, 430, 26), "sb_piers", "Pilas intermedias", sbPiers, 0, 6, false)); y += 29;
            if (Button(new Rect(x, y, 210, 28), "Apoyos bajos: " + (sbLow ? "sí" : "no"), sbLow)) sbLow = !sbLow;
            if (Button(new Rect(x + 220, y, 210, 28), "Mástiles: " + (sbMast ? "sí" : "no"), sbMast)) sbMast = !sbMast;
            y += 34;
            if (Button(new Rect(x, y, 430, 32), "Aplicar terreno (empieza un puente nuevo)", false, sGreen)) { ApplyTerrain(); return; }
            y += 40;
            // Wind, quake and traffic speed act at once, without Aplicar. The second clamps allow
            // typed values beyond the slider ranges, up to 150 m/s, 1 m and ×5.
            level.wind = Math.Round(Value(new Rect(x, y, 430, 26), "sb_wind", "Viento (m/s)", level.wind, 0, 70, false)); y += 27;
            level.quake = Math.Round(Value(new Rect(x, y, 430, 26), "sb_quake", "Terremoto (m)", level.quake, 0, 0.3, false), 2); y += 27;
            sandboxSpeed = Value(new Rect(x, y, 430, 26), "sb_speed", "Velocidad del tráfico ×", sandboxSpeed, 0.25, 3, false); y += 29;
            level.wind = MathD.Clamp(level.wind, 0, 150); level.quake = MathD.Clamp(level.quake, 0, 1);
            sandboxSpeed = MathD.Clamp(sandboxSpeed, 0.1, 5);
            if (Button(new Rect(x, y, 430, 28), unbreakable ? "Puente irrompible: sí" : "Puente irrompible: no", unbreakable)) unbreakable = !unbreakable;
            y += 38;

            GUI.Label(new Rect(x, y, 300, 26), "Convoy (" + sandboxQueue.Count + ")", sTitle);
            if (Button(new Rect(x + 226, y, 110, 28), "Vaciar")) sandboxQueue.Clear();
            if (Button(new Rect(x + 342, y, 88, 28), "Garaje")) { OpenGarage(); return; }
            y += 32;
            float wLeft = 214, wRight = 214, top = y, height = Mathf.Max(80, r.yMax - top - 12);
            Rect leftView = new Rect(x, top, wLeft, height);
            queueScroll = GUI.BeginScrollView(leftView, queueScroll, new Rect(0, 0, wLeft - 20, sandboxQueue.Count * 28));
            for (int i = 0; i < sandboxQueue.Count; i++)
                if (Button(new Rect(0, i * 28, wLeft - 20, 26), "<size=12>" + (i + 1) + ". " + FindVehicle(sandboxQueue[i]).name + "  ✕</size>"))
                { sandboxQueue.RemoveAt(i); break; }
            GUI.EndScrollView();
            Rect rightView = new Rect(x + wLeft + 8, top, wRight, height);
            pickScroll = GUI.BeginScrollView(rightView, pickScroll, new Rect(0, 0, wRight - 20, catalog.Count * 28));
            for (int i = 0; i < catalog.Count; i++)
                if (Button(new Rect(0, i * 28, wRight - 20, 26), "<size=12>+ " + catalog[i].name + "</size>"))
                    sandboxQueue.Add(catalog[i].id);
            GUI.EndScrollView();
        }

        void ApplyTerrain()
        {
            // Panel values are clamped again here since typed values can pass the slider limits.
            level.gap = MathD.Clamp(sbGap, 4, 200);
            level.rightY = MathD.Clamp(sbRight, -5, 8);
            // Depth is at least 5 − rightY, so a low right bank (e.g. −4) forces at least 9 m.
            level.depth = Math.Max(MathD.Clamp(sbDepth, 5, 40), 5 - level.rightY);
            // Water lies 3 m above the bottom.
            level.waterY = -level.depth + 3;
            int n = (int)MathD.Clamp(sbPiers, 0, 12);
            double[] px = new double[n], py = new double[n];
            for (int i = 0; i < n; i++)
            {
                // Piers are spread evenly and rounded to half metres: a 24 m gap with 2 piers
                // gives x = 8 and 16. Their tops are placed at the deck height rounded to quarter
                // metres.
                px[i] = Math.Round(level.gap * (i + 1) / (n + 1) * 2) / 2;
                py[i] = Math.Round(level.DeckY(px[i]) * 4) / 4;
            }
            level.pierX = px; level.pierY = py;
            level.lowAnchors = sbLow;
            // Masts are at least 7 m tall or 35 % of the gap; a 24 m gap gives 8.4, rounded to 8.
            level.mast = sbMast ? Math.Max(7, Math.Round(level.gap * 0.35)) : 0;
            PushUndo();
            design = level.NewDesign();
            sandboxDesign = design;
            // The history is cleared because earlier snapshots carry anchors for the old terrain.
            undo.Clear(); redo.Clear(); lastUsage = null; pending = false;
            scenery.Build(level);
            FrameLevel();
            Toast("Terreno aplicado");
        }

        void DrawUi(Vector2 mouse)
        {
            if (panel == Panel.Materials || panel == Panel.Garage || panel == Panel.Help)
            {
                // Modal panels cover the whole canvas in blocked, so no pointer event reaches the
                // world while they are open.
                blocked.Add(new Rect(0, 0, vw, vh));
                Fill(new Rect(0, 0, vw, vh), new Color(0.02f, 0.04f, 0.08f, 0.6f));
                if (panel == Panel.Materials) MaterialPanel();
                else if (panel == Panel.Garage) GaragePanel();
                else HelpPanel();
                return;
            }
            switch (mode)
            {
                case Mode.Menu: MenuScreen(); break;
                case Mode.Levels: LevelScreen(); break;
                case Mode.Build: BuildScreen(mouse); break;
                case Mode.Sim: SimScreen(mouse); break;
            }
        }

        void MenuScreen()
        {
            if (logo == null)
                logo = Resources.Load<Texture2D>("Logo/logo");
            if (logo != null)
            {
                float w = 430, h = 430f * logo.height / logo.width;
                GUI.DrawTexture(new Rect(60, 14, w, h), logo, ScaleMode.ScaleToFit);
            }
            else
                Shadow(new Rect(60, 60, 430, 100), "PUENTES", sBig);
            Shadow(new Rect(60, 186, 430, 30), "Construye, calcula y pon a prueba tu puente", sCenter);
            float bw = 330, bx = 110, by = 240;
            Box(new Rect(bx - 20, by - 20, bw + 40, 400));
            if (Button(new Rect(bx, by, bw, 50), "CAMPAÑA", false, sGreen)) mode = Mode.Levels;
            if (Button(new Rect(bx, by + 62, bw, 50), "Modo libre")) OpenLevel(sandbox);
            if (Button(new Rect(bx, by + 124, bw, 50), "Laboratorio de materiales")) OpenMaterials();
            if (Button(new Rect(bx, by + 186, bw, 50), "Garaje de vehículos")) OpenGarage();
            if (Button(new Rect(bx, by + 248, bw, 50), "Cómo jugar")) panel = Panel.Help;
            if (Button(new Rect(bx, by + 310, bw, 50), "Salir")) Application.Quit();
            GUI.Label(new Rect(14, vh - 30, 700, 24), presets.Count + " materiales de serie + los que quieras inventar · " + catalog.Count + " vehículos", sSmall);
        }

        void LevelScreen()
        {
            float w = 1208f, left = (vw - w) / 2;
            Box(new Rect(left - 24, 40, w + 48, 760));
            GUI.Label(new Rect(left, 56, 500, 36), "Campaña", sTitle);
            if (Button(new Rect(left + w - 130, 58, 130, 34), "Volver")) mode = Mode.Menu;
            int stars = 0;
            foreach (LevelScore s in progress.scores) stars += s.stars;
            // The total is out of three stars per campaign level.
            GUI.Label(new Rect(left + w - 360, 58, 210, 34), "Estrellas: " + stars + " / " + campaign.Count * 3, sRight);
            const float colW = 306f, rowH = 228f;
            for (int i = 0; i < campaign.Count; i++)
            {
                Level l = campaign[i];
                // Cards fill a four-column grid row by row.
                Rect card = new Rect(left + (i % 4) * colW, 106 + (i / 4) * rowH, colW - 16, rowH - 16);
                GUI.Box(card, GUIContent.none, sCard);
                LevelScore best = progress.scores.Find(s => s.id == l.id);
                int levelStars = best != null ? best.stars : 0;
                GUI.Label(new Rect(card.x + 14, card.y + 8, card.width - 28, 28), "<b>" + l.name + "</b>", sLabel);
                GUI.Label(new Rect(card.x + 14, card.y + 34, card.width - 28, 26), Stars(levelStars), sTitle);
                List<string> names = new List<string>();
                foreach (string id in l.vehicles) names.Add(FindVehicle(id).name);
                GUI.Label(new Rect(card.x + 14, card.y + 64, card.width - 28, 54), string.Join(", ", names), sWrap);
                string dims = "Vano " + Num(l.gap) + " m";
                if (l.wind > 0) dims += " · viento";
                if (l.quake > 0) dims += " · sismo";
                GUI.Label(new Rect(card.x + 14, card.y + 116, card.width - 28, 22), dims, sSmall);
                GUI.Label(new Rect(card.x + 14, card.y + 136, card.width - 28, 22), "Presupuesto " + Money(Templates.Budget(l, presets)), sSmall);
                if (Button(new Rect(card.x + 14, card.y + 164, card.width - 28, 36), "Jugar", false, sGreen)) OpenLevel(l);
            }
        }

        static string Stars(int n) => new string('★', n) + new string('☆', 3 - n);

        void BuildScreen(Vector2 mouse)
        {
            TopBuildBar();
            Palette();
            ToolBar();
            if (panel == Panel.Templates) TemplatePanel();
            if (panel == Panel.Sandbox && IsSandbox) SandboxPanel();
            if (toastTime > 0 && !string.IsNullOrEmpty(toast))
            {
                Rect tr = new Rect(PaletteWidth + 20, vh - 112, Mathf.Min(760, vw - PaletteWidth - 40), 34);
                GUI.Box(tr, GUIContent.none, sPanel);
                GUI.Label(tr, toast, sCenter);
            }
            // Aviso flotante del coste y largo de la barra que se está colocando.
            if (pending && Event.current.type == EventType.Repaint)
            {
                Vec2d end = EndPoint(pendingStart, mouseWorld);
                double len = Vec2d.Distance(pendingStart, end);
                string why = WhyInvalid(pendingStart, end);
                // Kept on screen and clear of the palette and the top and bottom bars.
                Rect note = new Rect(Mathf.Clamp(mouse.x + 18, PaletteWidth + 10, vw - 246), Mathf.Clamp(mouse.y + 10, 68, vh - 140), 240, why == null ? 44 : 60);
                GUI.Box(note, GUIContent.none, sPanel);
                GUI.Label(new Rect(note.x + 8, note.y + 2, 230, 20), Num(len) + " m / máx " + Num(currentMaterial.maxLength) + " m", sLabel);
                // With symmetry on the cost is doubled, whether or not the mirrored bar will be
                // valid.
                GUI.Label(new Rect(note.x + 8, note.y + 22, 230, 20), "Coste " + Money(len * PlacementMaterial().CostPerMeter(thickness) * (symmetry ? 2 : 1)), sSmall);
                if (why != null) GUI.Label(new Rect(note.x + 8, note.y + 40, 230, 18), "<color=#ff8070>" + why + "</color>", sSmall);
            }
            else if (!pending && panel == Panel.None && mouse.x > PaletteWidth && mouse.y > 70 && mouse.y < vh - 80)
            {
                int member = MemberAt(mouseWorld);
                if (member >= 0)
                {
                    MemberData m = design.members[member];
                    MaterialDef mat = design.Material(m.mat);
                    Rect tip = new Rect(mouse.x + 18, mouse.y + 10, 270, 62);
                    GUI.Box(tip, GUIContent.none, sPanel);
                    GUI.Label(new Rect(tip.x + 8, tip.y + 2, 260, 20), mat.name + " ×" + Num(m.thick), sLabel);
                    GUI.Label(new Rect(tip.x + 8, tip.y + 22, 260, 18), Num(design.Length(m)) + " m · " + Money(design.MemberCost(m)), sSmall);
                    // The usage line needs a stored usage array that still covers this member
                    // index.
                    if (lastUsage != null && member < lastUsage.Length)
                        GUI.Label(new Rect(tip.x + 8, tip.y + 40, 260, 18), "Uso máximo en la última prueba: " + Mathf.RoundToInt((float)lastUsage[member] * 100) + " %", sSmall);
                    else GUI.Label(new Rect(tip.x + 8, tip.y + 40, 260, 18), "Pulsa PROBAR para ver su esfuerzo", sSmall);
                }
            }
        }

        void TopBuildBar()
        {
            Box(new Rect(0, 0, vw, 62));
            if (Button(new Rect(10, 12, 80, 38), "Menú")) { ShowMenu(); return; }
            GUI.Label(new Rect(102, 6, 280, 28), level.name, sTitle);
            double cost = design.Cost();
            if (IsSandbox) GUI.Label(new Rect(102, 34, 360, 22), "Coste " + Money(cost) + " · " + Num(design.Mass() / 1000) + " t", sLabel);
            else
            {
                string color = cost <= budget ? "#8dffa6" : "#ff8070";
                GUI.Label(new Rect(102, 32, 300, 20), "<color=" + color + ">" + Money(cost) + "</color> / " + Money(budget) + " · " + Num(design.Mass() / 1000) + " t", sLabel);
                Fill(new Rect(102, 54, 260, 4), new Color(1, 1, 1, 0.15f));
                // The budget bar fills in proportion to cost/budget, clamped at full, and turns
                // red over budget.
                Fill(new Rect(102, 54, 260 * Mathf.Clamp01((float)(cost / budget)), 4), cost <= budget ? new Color(0.3f, 0.9f, 0.45f) : new Color(1f, 0.35f, 0.25f));
            }
            // Buttons are laid out right to left by subtracting each width from x.
            float x = vw - 10;
            x -= 150; if (Button(new Rect(x, 10, 150, 42), "PROBAR (Espacio)", false, sGreen)) { StartSim(); return; }
            x -= 94; if (Button(new Rect(x, 12, 86, 38), "Cargar"))
            {
                // Manual load uses slot 1 and accepts only a design whose anchors fit this level's
                // terrain. Loading is undoable.
                BridgeDesign saved = Storage.LoadDesign(level.id, 1);
                if (saved == null) Toast("No hay ningún puente guardado en este nivel");
                else if (!AnchorsMatch(saved, level)) Toast("El puente guardado es de otro terreno");
                else { PushUndo(); design = saved; lastUsage = null; Toast("Puente cargado"); }
            }
            x -= 94; if (Button(new Rect(x, 12, 86, 38), "Guardar")) Toast(Storage.SaveDesign(level.id, 1, design) ? "Puente guardado" : "No se pudo guardar");
            // Clearing keeps an undo snapshot, which the toast tells the player about.
            x -= 108; if (Button(new Rect(x, 12, 100, 38), "Borrar todo")) { PushUndo(); design = level.NewDesign(); lastUsage = null; pending = false; Toast("Puente borrado (Ctrl+Z para recuperarlo)"); }
            x -= 98; if (Button(new Rect(x, 12, 90, 38), "Plantilla", panel == Panel.Templates)) panel = panel == Panel.Templates ? Panel.None : Panel.Templates;
            x -= 92; if (Button(new Rect(x, 12, 84, 38), "Rehacer")) Restore(redo, undo);
            x -= 96; if (Button(new Rect(x, 12, 88, 38), "Deshacer")) Restore(undo, redo);
            if (IsSandbox)
            {
                x -= 128; if (Button(new Rect(x, 12, 120, 38), "Terreno y tráfico", panel == Panel.Sandbox)) panel = panel == Panel.Sandbox ? Panel.None : Panel.Sandbox;
            }
        }

        void ToolBar()
        {
            float y = vh - 66, x = PaletteWidth + 16;
            Box(new Rect(x - 8, y - 8, Mathf.Min(940f, vw - x), 66));
            string[] names = { "Barra (1)", "Mover (2)", "Borrar (3)", "Soldar (4)", "Pintar (5)" };
            for (int i = 0; i < names.Length; i++)
                if (Button(new Rect(x + i * 104, y, 98, 42), names[i], (int)tool == i)) SetTool((Tool)i);
            x += 532;
            string[] snaps = { "Rejilla 0,5 m", "Rejilla 0,25 m", "Rejilla libre" };
            if (Button(new Rect(x, y, 118, 42), snaps[snapMode])) snapMode = (snapMode + 1) % 3;
            if (Button(new Rect(x + 124, y, 98, 42), "Simetría (Y)", symmetry)) symmetry = !symmetry;
            if (Button(new Rect(x + 228, y, 98, 42), "Esfuerzos", showUsage)) showUsage = !showUsage;
            if (Button(new Rect(x + 332, y, 50, 42), "?")) panel = Panel.Help;
        }

        void Palette()
        {
            List<MaterialDef> all = AllMaterials();
            Box(new Rect(0, 66, PaletteWidth, vh - 66));
            List<string> cats = new List<string>();
            // Only categories that have at least one material get a tab. Falling back to the first
            // tab assumes at least one material exists.
            foreach (string c in CategoryOrder) if (all.Exists(m => m.category == c)) cats.Add(c);
            if (!cats.Contains(category)) category = cats[0];
            float y = 74;
            for (int i = 0; i < cats.Count; i++)
            {
                Rect tab = new Rect(8 + (i % 3) * 98, y + (i / 3) * 32, 94, 28);
                if (Button(tab, "<size=12>" + cats[i] + "</size>", cats[i] == category))
                { category = cats[i]; paletteScroll = Vector2.zero; }
            }
            // Moves down by the number of tab rows: (count + 2)/3 is the row count of a
            // three-column grid.
            y += ((cats.Count + 2) / 3) * 32 + 6;

            List<MaterialDef> shown = all.FindAll(m => m.category == category);
            float listH = Mathf.Max(120, vh - y - 322);
            paletteScroll = GUI.BeginScrollView(new Rect(6, y, PaletteWidth - 10, listH), paletteScroll, new Rect(0, 0, PaletteWidth - 30, shown.Count * 40));
            for (int i = 0; i < shown.Count; i++)
            {
                MaterialDef m = shown[i];
                Rect row = new Rect(0, i * 40, PaletteWidth - 30, 37);
                if (Button(row, "", m.id == currentMaterial.id)) Select(m);
                Fill(new Rect(row.x + 8, row.y + 9, 20, 20), new Color(m.r, m.g, m.b));
                GUI.Label(new Rect(row.x + 36, row.y, 168, 37), m.name, sLabel);
                // In the campaign, materials that are not presets show their automatic price, the
                // one they will be charged once placed.
                double perMeter = !IsSandbox && !presets.Contains(m) ? m.AutoCostPerKg() * m.MassPerMeter(1) : m.CostPerMeter(1);
                GUI.Label(new Rect(row.x + 180, row.y, row.width - 188, 37), "<size=12>" + Money(perMeter) + "/m</size>", sRight);
            }
            GUI.EndScrollView();
            y += listH + 8;

            MaterialDef cur = currentMaterial;
            SectionProps sp = cur.Section(thickness);
            GUI.Label(new Rect(12, y, PaletteWidth - 21, 24), "<b>" + cur.name + "</b>", sLabel);
            string info = cur.tensionOnly ? "Cable: solo tracción" : cur.drivable ? "Calzada: los vehículos ruedan encima" : "Barra estructural";
            if (cur.Brittle) info += " · frágil";
            GUI.Label(new Rect(12, y + 22, PaletteWidth - 21, 18), info, sSmall);
            y += 44;
            Info(ref y, "Tracción máxima", Force(cur.SigmaT * sp.area));
            if (!cur.tensionOnly)
            {
                Info(ref y, "Compresión máxima", Force(cur.SigmaC * sp.area));
                double euler = Math.PI * Math.PI * cur.E * sp.inertia / 9;
                // The shown buckling limit is the lower of the Euler load at 3 m and the crush
                // load.
                Info(ref y, "Pandeo (barra de 3 m)", Force(Math.Min(euler, cur.SigmaC * sp.area)));
                // For deck materials the bending limit uses the elastic section modulus I/(d/2)
                // for brittle materials and the plastic modulus for ductile ones.
                if (cur.drivable) Info(ref y, "Rueda máx. en tramo 2 m", Force(2 * Math.Min(cur.SigmaT, cur.SigmaC) * (cur.Brittle ? sp.inertia / (sp.depth / 2) : sp.plasticModulus)));
                else Info(ref y, "Longitud máxima", Num(cur.maxLength) + " m");
            }
            else Info(ref y, "Longitud máxima", Num(cur.maxLength) + " m");
            Info(ref y, "Peso", Num(cur.MassPerMeter(thickness)) + " kg/m");
            Info(ref y, "Precio", Money(PlacementMaterial().CostPerMeter(thickness)) + "/m");
            y += 4;
            GUI.Label(new Rect(12, y, 110, 22), "Grosor ×" + thickness.ToString("0.00"), sLabel);
            // Thickness snaps to steps of 0.05 between 0.4 and 3: 1.23 gives 24.6, which rounds to
            // 25, so 1.25.
            thickness = Mathf.Round(GUI.HorizontalSlider(new Rect(128, y + 6, PaletteWidth - 142, 14), thickness, 0.4f, 3f) * 20) / 20;
            y += 30;
            if (Button(new Rect(10, y, PaletteWidth - 20, 36), "Crear / editar materiales")) OpenMaterials();
        }

        void Info(ref float y, string k, string v)
        {
            GUI.Label(new Rect(12, y, 180, 19), k, sSmall);
            // Labels are drawn as pairs, and each call moves the shared y down one row.
            GUI.Label(new Rect(150, y, PaletteWidth - 162, 19), "<size=13>" + v + "</size>", sRight);
            y += 19;
        }

        /// <summary>Cambia el material con el que se construye; si la herramienta era otra, vuelve a colocar barras.</summary>
        void Select(MaterialDef m)
        {
            currentMaterial = m;
            // Choosing a drivable material also makes it the remembered road.
            if (m.drivable) roadMaterial = m;
            // Paint keeps the tool, so repainting several bars needs no tool switch; any other
            // tool returns to Beam.
            if (tool != Tool.Paint) SetTool(Tool.Beam);
        }

        void TemplatePanel()
        {
            Rect r = new Rect(vw - 380, 70, 370, 388);
            Box(r);
            GUI.Label(new Rect(r.x + 16, r.y + 8, 330, 30), "Puente automático", sTitle);
            // Bars use the current material only if it is a plain structural one; otherwise the
            // preset with id "steel". Cables fall back to the preset with id "cable_steel".
            MaterialDef barMat = !currentMaterial.drivable && !currentMaterial.tensionOnly ? currentMaterial : presets.Find(m => m.id == "steel");
            MaterialDef tensor = currentMaterial.tensionOnly ? currentMaterial : presets.Find(m => m.id == "cable_steel");
            GUI.Label(new Rect(r.x + 16, r.y + 42, 340, 80), "Calzada: <b>" + roadMaterial.name + "</b>\nBarras: <b>" + barMat.name + "</b>\nGrosor: ×" + thickness.ToString("0.00") + "\n<size=12>Cambia de material en la paleta antes de generarlo.</size>", sWrap);
            string[] types = { "Celosía Pratt (por debajo)", "Celosía Warren (triángulos)", "Celosía superior", "Arco (necesita apoyos bajos)", "Atirantado (necesita mástiles)" };
            for (int i = 0; i < Templates.Types.Length; i++)
            {
                // Arches need low anchors and no piers; cable-stayed bridges need a mast. Other
                // types are always enabled.
                GUI.enabled = (Templates.Types[i] != "Arco" || (level.lowAnchors && level.pierX.Length == 0)) &&
                              (Templates.Types[i] != "Atirantado" || level.mast > 0);
                if (Button(new Rect(r.x + 16, r.y + 130 + i * 44, 338, 38), types[i]))
                {
                    // Generating a template replaces the whole design and can be undone.
                    PushUndo();
                    MaterialDef road = roadMaterial.Clone(), bar = barMat.Clone(), ten = tensor.Clone();
                    if (!IsSandbox)
                        foreach (MaterialDef m in new[] { road, bar, ten })
                            if (presets.Find(x => x.id == m.id) == null) m.autoPrice = true;
                    design = Templates.Build(level, Templates.Types[i], road, bar, ten, thickness, 0, 0);
                    lastUsage = null;
                    panel = Panel.None;
                    Toast("Plantilla generada: " + Money(design.Cost()) + ". Pruébala y optimízala.");
                }
                GUI.enabled = true;
            }
            if (Button(new Rect(r.x + 16, r.y + 346, 338, 32), "Cerrar")) panel = Panel.None;
        }

        void SimScreen(Vector2 mouse)
        {
            Box(new Rect(0, 0, vw, 62));
            if (Button(new Rect(10, 12, 170, 38), "Volver a construir", false, sRed)) { StopSim(); return; }
            if (Button(new Rect(188, 12, 90, 38), "Reiniciar")) { StartSim(); return; }
            float x = 296;
            if (Button(new Rect(x, 12, 76, 38), paused ? "Seguir" : "Pausa", paused)) paused = !paused;
            x += 84;
            foreach (float s in new[] { 0.1f, 0.25f, 1f, 2f, 4f })
            {
                if (Button(new Rect(x, 12, 52, 38), "×" + Num(s), Mathf.Approximately(simSpeed, s))) simSpeed = s;
                x += 56;
            }
            x += 14;
            if (Button(new Rect(x, 12, 110, 38), "Esfuerzos (T)", stressView)) stressView = !stressView;
            if (Button(new Rect(x + 116, 12, 106, 38), perspective ? "Vista 3D (C)" : "Vista 2D (C)"))
                perspective = !perspective;
            if (Button(new Rect(x + 228, 12, 100, 38), "Seguir (F)", follow)) follow = !follow;
            if (Button(new Rect(x + 334, 12, 90, 38), fx.Muted ? "Sin sonido" : "Sonido", !fx.Muted)) fx.Muted = !fx.Muted;

            // Marcador del esfuerzo máximo.
            double worst = 0;
            Element worstElement = null;
            foreach (Element e in world.S.Elements)
                if (!e.debris && e.ratio > worst) { worst = e.ratio; worstElement = e; }
            Rect hud = new Rect(10, 72, 330, 150);
            Box(hud);
            Vehicle lead = null;
            foreach (Vehicle v in world.Vehicles) if (v.state == VehicleState.Driving) { lead = v; break; }
            GUI.Label(new Rect(22, 78, 310, 22), "<b>" + level.name + "</b>", sLabel);
            // Settling time comes first, before any vehicle drives.
            GUI.Label(new Rect(22, 102, 310, 20), world.Time < world.SettleTime ? "Asentando la estructura…"
                : lead != null ? "En ruta: " + lead.def.name + " (" + Num(lead.def.TotalMass / 1000) + " t)" : "—", sSmall);
            string color = ColorUtility.ToHtmlStringRGB(StructureView.StressColor(worst));
            GUI.Label(new Rect(22, 124, 310, 20), "Esfuerzo máximo: <color=#" + color + "><b>" + Mathf.RoundToInt((float)worst * 100) + " %</b></color>" + (worstElement != null ? "  <size=12>" + worstElement.mat.name + "</size>" : ""), sLabel);
            Fill(new Rect(22, 147, 300, 5), new Color(1, 1, 1, 0.15f));
            Fill(new Rect(22, 147, 300 * Mathf.Clamp01((float)worst), 5), StructureView.StressColor(worst));
            GUI.Label(new Rect(22, 158, 310, 20), "Barras rotas: " + world.S.BrokenCount + "    Han cruzado: " + world.ArrivedCount + " / " + world.QueueCount + "    Tiempo: " + world.Time.ToString("0") + " s", sSmall);
            GUI.Label(new Rect(22, 180, 310, 20), "Coste " + Money(design.Cost()) + (IsSandbox ? "" : " de " + Money(budget)), sSmall);
            string extra = "";
            if (level.wind > 0) extra += "Viento " + Num(level.wind) + " m/s  ";
            if (level.quake > 0) extra += "Sismo " + Num(level.quake * 100) + " cm";
            GUI.Label(new Rect(22, 200, 310, 20), extra, sSmall);

            if (hoverElement != null)
            {
                Element e = hoverElement;
                Rect tip = new Rect(Mathf.Min(mouse.x + 18, vw - 270), Mathf.Min(mouse.y + 10, vh - 130), 260, 122);
                GUI.Box(tip, GUIContent.none, sPanel);
                float ty = tip.y + 4;
                GUI.Label(new Rect(tip.x + 10, ty, 244, 22), "<b>" + e.mat.name + "</b>" + (e.debris ? " (roto)" : ""), sLabel);
                GUI.Label(new Rect(tip.x + 10, ty + 24, 244, 20), (e.N >= 0 ? "Tracción " : "Compresión ") + Force(Math.Abs(e.N)), sLabel);
                GUI.Label(new Rect(tip.x + 10, ty + 44, 244, 20), "Momento flector " + Num((Math.Max(Math.Abs(e.M1), Math.Abs(e.M2)) + e.localMoment) / 1000) + " kN·m", sSmall);
                GUI.Label(new Rect(tip.x + 10, ty + 64, 244, 20), "Uso " + Mathf.RoundToInt((float)e.ratio * 100) + " % (pico " + Mathf.RoundToInt((float)e.peakRatio * 100) + " %)", sSmall);
                // Permanent elongation as a percentage of the rest length.
                double elong = e.kappa / e.L0 * 100;
                GUI.Label(new Rect(tip.x + 10, ty + 84, 244, 20), e.buckled ? "<color=#ffb040>¡Pandeando!</color>" : e.yielded ? "<color=#ffb040>Deformación permanente " + Num(elong) + " %</color>" : "En régimen elástico", sSmall);
            }

            if (paused) Shadow(new Rect(0, 80, vw, 40), "PAUSA", sTitle != null ? sCenter : sLabel);

            // Resultado.
            if (world.Result != WorldResult.Running && resultHandled && !resultClosed) ResultPanel();
        }

        void ResultPanel()
        {
            Rect r = new Rect(vw / 2 - 270, vh - 290, 540, 270);
            Box(r);
            bool win = world.Result == WorldResult.Success;
            double cost = design.Cost();
            GUI.Label(new Rect(r.x, r.y + 12, r.width, 40), win ? "<color=#8dffa6><size=30><b>¡PUENTE SUPERADO!</b></size></color>" : "<color=#ff8070><size=30><b>PRUEBA FALLIDA</b></size></color>", sCenter);
            GUI.Label(new Rect(r.x + 20, r.y + 56, r.width - 40, 26), world.Message, sCenter);
            string detail;
            if (IsSandbox) detail = "Coste " + Money(cost) + " · barras rotas " + world.S.BrokenCount;
            else if (!win)
            {
                // The reason for failure comes from the first break event. With no breaks the
                // likely cause is the deck not reaching across.
                detail = world.S.BrokenCount > 0 && world.S.Events.Count > 0
                    ? "Lo primero que falló: " + world.S.Events[0].mat.name + " por " + CauseName(world.S.Events[0].cause)
                    : "No se rompió ninguna barra: revisa que la calzada sea continua.";
            }
            else if (cost > budget) detail = "Cruzaron, pero te pasaste del presupuesto en " + Money(cost - budget);
            else detail = "Coste " + Money(cost) + " de " + Money(budget) + " · barras rotas " + world.S.BrokenCount;
            GUI.Label(new Rect(r.x + 20, r.y + 90, r.width - 40, 44), detail, sCenter);
            if (!IsSandbox && win) GUI.Label(new Rect(r.x, r.y + 134, r.width, 44), "<color=#ffc030><size=36>" + Stars(resultStars) + "</size></color>", sCenter);

            // Despite its name this is the y coordinate of the button row.
            float bx = r.y + 196;
            if (Button(new Rect(r.x + 20, bx, 160, 44), "Editar puente")) { StopSim(); return; }
            if (Button(new Rect(r.x + 190, bx, 160, 44), "Seguir mirando")) resultClosed = true;
            int idx = campaign.FindIndex(l => l.id == level.id);
            // Next level appears only for a campaign win with stars and a following level;
            // otherwise the button offers Repetir, a restart.
            if (win && !IsSandbox && resultStars > 0 && idx >= 0 && idx + 1 < campaign.Count)
            {
                if (Button(new Rect(r.x + 360, bx, 160, 44), "Siguiente nivel", false, sGreen)) OpenLevel(campaign[idx + 1]);
            }
            else if (Button(new Rect(r.x + 360, bx, 160, 44), "Repetir")) StartSim();
        }

        static string CauseName(BreakCause c)
        {
            switch (c)
            {
                case BreakCause.Traccion: return "tracción";
                case BreakCause.Compresion: return "compresión";
                case BreakCause.Flexion: return "flexión";
                case BreakCause.Pandeo: return "pandeo";
                default: return "aplastamiento";
            }
        }

        void HelpPanel()
        {
            Rect r = new Rect(vw / 2 - 450, 70, 900, 720);
            Box(r);
            GUI.Label(new Rect(r.x + 30, r.y + 16, 500, 36), "Cómo jugar", sTitle);
            GUI.Label(new Rect(r.x + 30, r.y + 64, r.width - 60, 590),
                "<b>Objetivo:</b> todos los vehículos deben cruzar. En la campaña, además, sin pasarte del presupuesto (menos gasto = más estrellas).\n\n" +
                "<b>Construir</b>\n" +
                "• Arrastra de un punto a otro (o haz dos clics para encadenar barras). Clic derecho: cancelar o borrar.\n" +
                "• La <b>calzada</b> es lo único sobre lo que ruedan los vehículos. Debe unir las dos orillas.\n" +
                "• Los nodos rojos son apoyos fijos. Los blancos son articulados; los amarillos están <b>soldados</b> (R) y transmiten flexión.\n" +
                "• Teclas: 1-5 herramientas · G rejilla · Y simetría · Ctrl+Z / Ctrl+Y · Supr borrar · Inicio centrar cámara.\n" +
                "• Cámara: rueda para zoom, arrastrar con botón central o derecho, o WASD / flechas.\n\n" +
                "<b>Probar</b>\n" +
                "• Espacio inicia y detiene · P pausa · 1-5 velocidad · T colores de esfuerzo · C vista 2D/3D · F seguir · R reiniciar.\n" +
                "• Pasa el ratón sobre una barra para ver su fuerza. Verde = holgada, rojo = al límite.\n\n" +
                "<b>La física</b>\n" +
                "• Cada barra es un elemento de viga real: tracción, compresión y flexión con grandes deformaciones.\n" +
                "• Las barras largas y finas <b>pandean</b> al comprimirse (Euler): acórtalas o dales más grosor.\n" +
                "• Los materiales dúctiles (acero, aluminio) se deforman antes de romper; los frágiles (vidrio, piedra, carbono) parten de golpe.\n" +
                "• La piedra y el hormigón aguantan mucho a compresión y poco a tracción. Los cables solo trabajan estirados.\n" +
                "• Una rueda en mitad de un tramo largo de calzada lo flexiona: tramos cortos aguantan más.\n" +
                "• Triángulos siempre: un cuadrado articulado se desmorona.", sWrap);
            if (Button(new Rect(r.x + r.width / 2 - 100, r.yMax - 60, 200, 40), "Entendido", false, sGreen)) panel = Panel.None;
        }

        void Toast(string s)
        {
            // Empty messages are ignored, so levels without a hint leave the current toast alone.
            if (string.IsNullOrEmpty(s)) return;
            toast = s;
            toastTime = 5f;
        }

        // =====================================================================
        //  ESTILOS
        // =====================================================================
        Texture2D Rounded(Color fill, Color border)
        {
            // Makes a 24-pixel rounded tile; styles draw it nine-sliced with 8-pixel borders, so
            // corners keep their shape at any size.
            const int size = 24;
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false)
            { hideFlags = HideFlags.HideAndDontSave };
            t.wrapMode = TextureWrapMode.Clamp;
            for (int py = 0; py < size; py++)
                for (int px = 0; px < size; px++)
                {
                    // Esquinas redondeadas con borde.
                    float dx = Mathf.Max(0f, Mathf.Max(7 - px - 0.5f, px + 0.5f - (size - 7)));
                    float dy = Mathf.Max(0f, Mathf.Max(7 - py - 0.5f, py + 0.5f - (size - 7)));
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Pixels farther than 5.4 from the corner centre, or on the outer ring, take
                    // the border colour.
                    Color c = r > 5.4f || px < 1 || py < 1 || px > size - 2 || py > size - 2 ? border : fill;
                    // Fades alpha to zero past radius 7.5. Pixel (0,0) has r ≈ 9.2 and is fully
                    // transparent.
                    c.a *= Mathf.Clamp01(7f - r + 0.5f);
                    t.SetPixel(px, py, c);
                }
            t.Apply();
            return t;
        }

        GUIStyle Btn(Color fill, Color hover, Color border, Color text)
        {
            // Copies the default button style, so it must run inside OnGUI, where GUI.skin can be
            // read.
            GUIStyle s = new GUIStyle(GUI.skin.button)
            { fontSize = 15, alignment = TextAnchor.MiddleCenter, border = new RectOffset(8, 8, 8, 8),
              padding = new RectOffset(6, 6, 2, 2), wordWrap = true, richText = true };
            s.normal.background = Rounded(fill, border);
            s.hover.background = Rounded(hover, Accent);
            s.active.background = Rounded(Accent, Accent);
            // Focused looks like normal, so a clicked button does not stay highlighted.
            s.focused.background = s.normal.background;
            s.normal.textColor = s.focused.textColor = text;
            s.hover.textColor = new Color(1, 1, 1);
            s.active.textColor = new Color(0, 0, 0);
            return s;
        }

        GUIStyle Lbl(int size, TextAnchor anchor, Color color, bool bold = false, bool wrap = false)
        {
            GUIStyle s = new GUIStyle(GUI.skin.label)
            { fontSize = size, alignment = anchor, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal, wordWrap = wrap, richText = true };
            s.normal.textColor = s.hover.textColor = color;
            s.padding = new RectOffset(2, 2, 0, 0);
            s.clipping = TextClipping.Clip;
            return s;
        }

        void InitSkin()
        {
            // Builds every style once. The white check also rebuilds if the texture reference is
            // lost.
            if (skinReady && white != null) return;
            skinReady = true;
            white = Texture2D.whiteTexture;
            Color text = new Color(0.93f, 0.95f, 0.98f);
            sPanel = new GUIStyle(GUI.skin.box) { border = new RectOffset(8, 8, 8, 8) };
            sPanel.normal.background = Rounded(new Color(0.07f, 0.1f, 0.15f, 0.93f), new Color(0.25f, 0.33f, 0.45f, 0.95f));
            sCard = new GUIStyle(sPanel);
            sCard.normal.background = Rounded(new Color(0.13f, 0.18f, 0.26f, 0.96f), new Color(0.3f, 0.4f, 0.55f, 1f));
            sButton = Btn(new Color(0.17f, 0.23f, 0.33f, 0.97f), new Color(0.25f, 0.34f, 0.48f, 1f), new Color(0.32f, 0.42f, 0.57f, 1f), text);
            sSelected = Btn(new Color(0.86f, 0.54f, 0.08f, 1f), new Color(0.95f, 0.62f, 0.12f, 1f), new Color(1f, 0.8f, 0.35f, 1f), Color.white);
            sGreen = Btn(new Color(0.1f, 0.52f, 0.25f, 1f), new Color(0.14f, 0.66f, 0.32f, 1f), new Color(0.35f, 0.85f, 0.5f, 1f), Color.white);
            sGreen.fontStyle = FontStyle.Bold; sGreen.fontSize = 17;
            sRed = Btn(new Color(0.55f, 0.14f, 0.12f, 1f), new Color(0.72f, 0.2f, 0.16f, 1f), new Color(0.9f, 0.4f, 0.35f, 1f), Color.white);
            sLabel = Lbl(15, TextAnchor.MiddleLeft, text);
            sRight = Lbl(15, TextAnchor.MiddleRight, text);
            sSmall = Lbl(13, TextAnchor.MiddleLeft, new Color(0.68f, 0.76f, 0.86f));
            sWrap = Lbl(14, TextAnchor.UpperLeft, text, false, true);
            sTitle = Lbl(21, TextAnchor.MiddleLeft, Accent, true);
            sBig = Lbl(76, TextAnchor.MiddleCenter, Color.white, true);
            sCenter = Lbl(17, TextAnchor.MiddleCenter, text, false, true);
            sField = new GUIStyle(GUI.skin.textField) { fontSize = 14, alignment = TextAnchor.MiddleLeft };
        }

        void Box(Rect r, GUIStyle style = null)
        {
            // Every panel drawn through Box also joins blocked, which is how OnGUI knows the
            // pointer is over the interface.
            blocked.Add(r);
            GUI.Box(r, GUIContent.none, style ?? sPanel);
        }

        bool Button(Rect r, string text, bool selected = false, GUIStyle style = null)
        {
            // A selected button always uses the highlight style, overriding any style passed in.
            if (GUI.Button(r, text, selected ? sSelected : (style ?? sButton)))
            {
                fx.Click();
                return true;
            }
            return false;
        }

        void Fill(Rect r, Color c)
        {
            // Tints the white texture with GUI.color and then restores the previous colour, so
            // later drawing is unaffected.
            Color prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, white);
            GUI.color = prev;
        }

        void Shadow(Rect r, string text, GUIStyle s)
        {
            Color color = s.normal.textColor;
            // Styles are shared objects, so the text colour is changed for the dark offset copy
            // and then put back.
            s.normal.textColor = s.hover.textColor = new Color(0, 0, 0, 0.65f);
            float d = Mathf.Max(1f, s.fontSize / 24f);
            GUI.Label(new Rect(r.x + d, r.y + d, r.width, r.height), text, s);
            s.normal.textColor = s.hover.textColor = color;
            GUI.Label(r, text, s);
        }

        static string Money(double v)
        {
            // Rounds to whole units; grouping separators follow the es-ES culture.
            return "$" + Math.Round(v).ToString("#,0", Es);
        }

        static string Num(double v)
        {
            double a = Math.Abs(v);
            // Fewer decimals for bigger values: 123.4 → "123", 12.34 → "12.3", 1.234 → "1.23", 0.5
            // → "0.5". It always uses a dot as the decimal mark.
            string format = a >= 100 ? "0" : a >= 10 ? "0.#" : a >= 1 ? "0.##" : "0.####";
            return v.ToString(format, CultureInfo.InvariantCulture);
        }

        static string Force(double newtons)
        {
            // Values from one million newtons up are shown in MN, everything else in kN: 2 500 000
            // → "2.5 MN", 12 300 → "12.3 kN".
            if (Math.Abs(newtons) >= 1e6) return Num(newtons / 1e6) + " MN";
            return Num(newtons / 1e3) + " kN";
        }

        /// <summary>Barra deslizante con cuadro manual, en escala logarítmica si conviene.</summary>
        double Value(Rect r, string key, string label, double v, double min, double max, bool log, int decimals = 3)
        {
            GUI.Label(new Rect(r.x, r.y, 190, r.height), label, sLabel);
            Rect sr = new Rect(r.x + 194, r.y + r.height / 2 - 6, r.width - 194 - 92, 14);
            // On a log scale the slider position is ln(v/min)/ln(max/min). Example with range 1–40
            // and v = 4: 1.386/3.689 ≈ 0.38. Values outside the range pin the slider at an end but
            // are kept.
            float t = Mathf.Clamp01((float)(log ? Math.Log(Math.Max(v, min) / min) / Math.Log(max / min) : (v - min) / (max - min)));
            float nt = GUI.HorizontalSlider(sr, t, 0, 1);
            if (Mathf.Abs(nt - t) > 1e-5f)
            {
                // Only an actual slider move changes v. Example: moving to 0.5 on 1–40 log gives
                // 40^0.5 ≈ 6.3246, rounded to 6.32.
                v = log ? min * Math.Pow(max / min, nt) : min + (max - min) * nt;
                v = Significant(v, decimals);
                // Al mover la barra se suelta el foco del cuadro para que muestre el nuevo valor.
                if (GUIUtility.keyboardControl != 0 && GUI.GetNameOfFocusedControl() == key) GUIUtility.keyboardControl = 0;
            }
            // Si el campo está en edición, se muestra lo que se está escribiendo (si no, no se podría teclear nunca un punto).
            GUI.SetNextControlName(key);
            bool focused = GUI.GetNameOfFocusedControl() == key;
            // While the field has focus its typed text is shown as it is; otherwise the formatted
            // value.
            if (!focused || !fieldText.TryGetValue(key, out string text)) text = Num(v);
            string typed = GUI.TextField(new Rect(r.xMax - 84, r.y + 2, 84, r.height - 4), text, sField);
            if (focused)
            {
                fieldText[key] = typed;                       // recordado entre recargas del GUI
                // Commas count as decimal points; text that does not parse leaves v unchanged.
                if (typed != text && double.TryParse(typed.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
                    v = parsed;
            }
            else fieldText.Remove(key);                       // al perder el foco se olvida lo tecleado
            return v;
        }

        static double Significant(double v, int digits)
        {
            // Zero is returned directly because its logarithm is undefined.
            if (v == 0) return 0;
            // Example: 1234.5 with 3 digits has magnitude 3, so scale = 10^(3−3+1) = 10 and the
            // result is 1230.
            double scale = Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(v))) - digits + 1);
            return Math.Round(v / scale) * scale;
        }

        // =====================================================================
        //  ENTRADA Y UI GUI
        // =====================================================================
        void OnGUI()
        {
            // Styles need GUI.skin, which is only available inside OnGUI.
            InitSkin();
            Event e = Event.current;
            // Proporción de interfaz fija: todo se dibuja sobre un lienzo virtual de al menos 900 de alto
            // y se escala como una unidad, así no se deforma al estrechar la ventana.
            ui = Mathf.Max(0.35f, Mathf.Min(Screen.height / 900f, Screen.width / 1360f));
            vw = Screen.width / ui;
            vh = Screen.height / ui;
            // El ratón llega en píxeles reales: hay que pasarlo a coordenadas virtuales.
            Vector2 mouse = e.mousePosition / ui;
            // Keys are handled before drawing; a key consumed there (Escape) ends this call.
            if (e.type == EventType.KeyDown || e.type == EventType.KeyUp)
            {
                HandleInput(e, false);
                if (e.type == EventType.Used) return;
            }
            bool overUi = false;
            // Scroll uses the blocked list left by the previous pass, because blocked is rebuilt
            // during DrawUi below.
            foreach (Rect r in blocked) if (r.Contains(mouse)) { overUi = true; break; }
            if (e.type == EventType.ScrollWheel && !overUi) HandleInput(e, false);
            EventType ev = e.type;

            blocked.Clear();
            Matrix4x4 prev = GUI.matrix;
            // All drawing runs inside this scale matrix, so panel code works in virtual units.
            GUI.matrix = Matrix4x4.Scale(new Vector3(ui, ui, 1f));
            DrawUi(mouse);
            GUI.matrix = prev;

            // Pointer events are sent to the world after drawing, checked against the rectangles
            // just drawn, and passed on in real pixels.
            if (ev == EventType.MouseDown || ev == EventType.MouseDrag || e.rawType == EventType.MouseUp)
            {
                bool overPanel = false;
                foreach (Rect r in blocked) if (r.Contains(mouse)) { overPanel = true; break; }
                // Si un control de la interfaz ya consumió el evento no llega al mundo, salvo al soltar el botón.
                if (e.type != EventType.Used || e.rawType == EventType.MouseUp)
                    HandleInput(e, overPanel);
            }

            if (e.type == EventType.Repaint)
            {
                bool overHud = false;
                foreach (Rect r in blocked) if (r.Contains(mouse)) { overHud = true; break; }
                if (!overHud && (mode == Mode.Build || mode == Mode.Sim))
                {
                    // mouseWorld and hover are refreshed on Repaint as well; over the interface
                    // the hovered element is cleared.
                    mouseWorld = ScreenToWorld(e.mousePosition);
                    UpdateHover();
                    return;
                }
                hoverElement = null;
            }
        }

        void UpdateHover()
        {
            hoverElement = null;
            if (mode != Mode.Sim || world == null) return;
            // Uses a 40 % larger radius than the editor, so thin simulated bars are easier to
            // hover.
            double best = PickRadius * 1.4;
            foreach (Element e in world.S.Elements)
            {
                double d = SegmentDistance(mouseWorld, world.S.Nodes[e.a].p, world.S.Nodes[e.b].p);
                if (d < best) { best = d; hoverElement = e; }
            }
        }
    }
}
