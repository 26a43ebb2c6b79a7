/*
 * Drives the game through the player loop, one xUnit fact per game feature. Each test opens a
 * GameSession with its own temporary data folder and acts through clicks, drags, keys, wheel
 * scrolls and typed text. It then checks the recorded screen lines, Engine objects, and what
 * Storage reads back from disk. World points in metres become screen pixels through
 * GameSession.At, so bar ends are written in world units. Engine and GUI state are static and
 * shared, so the assembly runs these tests one at a time. G11 instead launches the player as a
 * separate process.
 */
using System.IO;
using System.Linq;
using Puentes.Game;
using Puentes.Sim;
using UnityEngine;
using Xunit;

namespace Puentes.Tests
{
    /// <summary>Los trabajos del juego, por el bucle del reproductor: entrada y pantalla.</summary>
    public class GameTests
    {
        [Fact]
        public void G1_MenuWithDemoRunningBehind()
        {
            // The session is opened with using, so its temporary data folder is deleted when the
            // test ends, even after a failed assertion.
            using var g = new GameSession();
            foreach (string b in new[] { "CAMPAÑA", "Modo libre", "Laboratorio de materiales", "Garaje de vehículos", "Cómo jugar", "Salir" })
                Assert.Contains(b, g.Screen);
            Assert.Contains("41 materiales de serie", g.Screen);
            g.Run(3);                                                       // la demostración: el autobús ya circula
            // The bus is the object whose parent is named Autobús escolar; one more second must
            // raise its local x by over one unit, proving the demo runs behind the menu.
            Transform bus = Engine.Objects.Find(o => o.transform.parent?.gameObject.name == "Autobús escolar").transform;
            float x = bus.localPosition.x;
            g.Run(1);
            Assert.True(bus.localPosition.x > x + 1);
            g.Click("Salir");
            // Salir sets the loop's Quit flag, the same flag that ends the player's main loop.
            Assert.True(g.Loop.Quit);
        }

        [Fact]
        public void G2_CampaignScreen()
        {
            using var g = new GameSession();
            g.Click("CAMPAÑA");
            // Twelve Jugar buttons give one per level, and 36 stars is three per level.
            Assert.Equal(12, Engine.Screen.Count(s => s.text == "Jugar"));
            Assert.Contains("Presupuesto $1.500", g.Screen);
            Assert.Contains("Estrellas: 0 / 36", g.Screen);
            Assert.Contains("12. El coloso", g.Screen);
            // Escape leaves the campaign screen for the main menu, where Modo libre shows again.
            g.Key(KeyCode.Escape);
            Assert.Contains("Modo libre", g.Screen);
            g.OpenLevel(0);
            Assert.Contains("1. El arroyo", g.Screen);
            // Cost against budget uses a dot as the thousands separator, and a freshly opened
            // level starts at $0.
            Assert.Contains("$0 / $1.500", g.Screen);
        }

        [Fact]
        public void G3_DrawBarsUndoRedoAndDelete()
        {
            using var g = new GameSession();
            g.OpenLevel(0);
            g.Drag(0, 0, 2, 0);                                  // arrastrar
            foreach (double x in new[] { 2.0, 4, 6, 8 }) g.ClickAt(x, 0);   // clics encadenados
            g.ClickAt(8, 0, 1);                                  // clic derecho: cancela la barra en curso
            // One drag and three chained clicks make four 2 m bars along y = 0 from x = 0 to 8, so
            // $480 / 4 = $120 each, the price G5 shows for one bar.
            Assert.Contains("$480 / $1.500", g.Screen);
            Assert.Equal(4, g.Saved("n01").members.Count);

            // A 0.2 m drag is refused as too short and one from (-2,-2) as inside the terrain;
            // neither changes the cost.
            g.Drag(3, -1, 3.2, -1);
            Assert.Contains("Barra demasiado corta", g.Screen);
            g.Drag(-2, -2, 0, 0);
            Assert.Contains("No se puede construir dentro del terreno", g.Screen);
            g.Drag(0, 0, 20, 0);                                 // recortada al máximo del material
            Assert.Contains(g.Saved("n01").members, m => m.a == 0 && m.b != 1 && m.b != 2);

            // The clipped bar cost $151 (480 + 151 = 631). Right-clicking (5,0) removes the $120
            // bar from 4 to 6, giving 511. Two undos return to 480, and the redo restores the long
            // bar at 631. Delete on the hovered bar at (5,0) gives 511 again.
            g.ClickAt(5, 0, 1);                                  // clic derecho borra
            Assert.Contains("$511 / $1.500", g.Screen);
            g.Key(KeyCode.Z, ctrl: true);
            g.Key(KeyCode.Z, ctrl: true);
            Assert.Contains("$480 / $1.500", g.Screen);
            g.Key(KeyCode.Y, ctrl: true);
            Assert.Contains("$631 / $1.500", g.Screen);
            g.Move(5, 0);
            g.Key(KeyCode.Delete);
            Assert.Contains("$511 / $1.500", g.Screen);
            g.Click("Borrar todo");
            Assert.Contains("$0 / $1.500", g.Screen);
        }

        [Fact]
        public void G3_NodeToolsSymmetryGridAndCamera()
        {
            using var g = new GameSession();
            g.OpenLevel(0);
            g.Drag(0, 0, 2, 0);
            // The vertical bar's lower end is then moved to (2.5,-1.5). Soldar on (2,0) and R on
            // the hovered moved node make both rigid. Pintar on the midpoint (2.25,-0.75) repaints
            // that slanted bar with the chosen steel.
            g.Drag(2, 0, 2, -1.5);
            g.Click("Mover (2)");
            g.Drag(2, -1.5, 2.5, -1.5);
            g.Click("Soldar (4)");
            g.ClickAt(2, 0);
            g.Move(2.5, -1.5);
            g.Key(KeyCode.R);
            g.Click("Metales");
            g.Click("Acero estructural");
            g.Click("Pintar (5)");
            g.ClickAt(2.25, -0.75);
            BridgeDesign d = g.Saved("n01");
            int moved = d.FindNode(new Vec2d(2.5, -1.5), 0.01);
            Assert.True(moved >= 0 && d.nodes[moved].rigid);
            Assert.True(d.nodes[d.FindNode(new Vec2d(2, 0), 0.01)].rigid);
            Assert.Equal("steel", d.members[d.FindMember(d.FindNode(new Vec2d(2, 0), 0.01), moved)].mat);

            g.Click("Barra (1)");
            g.Key(KeyCode.Y);                                    // simetría: la barra reflejada
            g.Key(KeyCode.G);                                    // rejilla de 0,25 m
            Assert.Contains("Rejilla 0,25 m", g.Screen);
            // The 0.25 m grid keeps (0.75,-1.25) exact. Symmetry about x = 4 adds a bar from node
            // 1 to (7.25,-1.25), since 8 − 0.75 = 7.25.
            g.Drag(0, 0, 0.75, -1.25);
            d = g.Saved("n01");
            Assert.True(d.FindMember(0, d.FindNode(new Vec2d(0.75, -1.25), 0.01)) >= 0);
            Assert.True(d.FindMember(1, d.FindNode(new Vec2d(7.25, -1.25), 0.01)) >= 0);

            Vector2 before = g.At(8, 0);
            // A wheel delta of −3 zooms in, so world point (8,0) must move more than 10 px right
            // on screen.
            g.Loop.Scroll(800, 400, -3);                         // rueda: acerca
            g.Run();
            Vector2 zoomed = g.At(8, 0);
            Assert.True(zoomed.x > before.x + 10);
            // Button 2 is the middle button; a 100 px drag to the left must carry (8,0) over 50 px
            // left.
            g.Loop.Drag(800, 400, 700, 400, 2);
            g.Run();
            Assert.True(g.At(8, 0).x < zoomed.x - 50);            // arrastrar con el botón central desplaza

            int members = g.Saved("n01").members.Count;
            Vector2 bar = g.At(1, 0), panned = g.At(8, 0);
            g.Loop.Drag(bar.x, bar.y, bar.x - 100, bar.y, 1);    // arrastrar con el botón derecho sobre una barra: desplaza y no borra
            g.Run();
            Assert.True(g.At(8, 0).x < panned.x - 50);
            // The member count before and after must match, so the right-button drag that began on
            // the bar at (1,0) only panned.
            Assert.Equal(members, g.Saved("n01").members.Count);
            panned = g.At(8, 0);
            g.Loop.Command("keydown D");                         // tecla mantenida: la cámara avanza mientras dura
            g.Run(1);
            g.Loop.Command("keyup D");
            g.Run();
            // Holding D for one second must pan over 400 px, and the extra second after keyup must
            // leave (8,0) where it stopped.
            Vector2 held = g.At(8, 0);
            Assert.True(held.x < panned.x - 400);
            g.Run(1);
            Assert.Equal(held, g.At(8, 0));                      // soltada, se para

            string cost = Engine.Screen.Find(s => s.text.Contains(" / $1.500")).text;
            Vector2 clear = Engine.Screen.Find(s => s.text == "Borrar todo").rect.center;
            g.Loop.Drag(900, 500, clear.x, clear.y);             // soltar sobre un botón que no se pulsó no lo pulsa
            g.Run();
            Assert.DoesNotContain("Puente borrado", g.Screen);
            Assert.Contains(cost, g.Screen);

            UnityEngine.Screen.width = 1000;                     // ventana estrecha: la interfaz se escala por el ancho
            g.Run();
            g.Key(KeyCode.Home);
            g.Run(2);
            // The 306 px palette at a 1360 px reference width scales to 225 px at 1000. World x =
            // 4, the middle of the 0–8 gap, must land at (1000 + 225) / 2 = 612.5 px, within 3 px.
            float palette = 306f * 1000 / 1360;
            Assert.InRange(g.At(4, 0).x, (1000 + palette) / 2 - 3, (1000 + palette) / 2 + 3);   // el hueco, centrado a la derecha de la paleta
        }

        [Fact]
        public void G4_AutomaticBridgeTemplates()
        {
            using var g = new GameSession();
            g.OpenLevel(0);
            g.Click("Plantilla");
            // Disabled buttons are recorded with kind Button(-), so neither template is offered on
            // the first level.
            Assert.Contains("Button(-)", Engine.Screen.Find(s => s.text.StartsWith("Arco")).kind);
            Assert.Contains("Button(-)", Engine.Screen.Find(s => s.text.StartsWith("Atirantado")).kind);
            g.Click("Celosía Pratt");
            Assert.Contains("Plantilla generada: $", g.Screen);
            // More than ten saved members shows the Pratt truss was actually built.
            Assert.True(g.Saved("n01").members.Count > 10);

            g.Click("Menú");
            g.OpenLevel(3);                                      // apoyos bajos: el arco se puede
            g.Click("Plantilla");
            g.Click("Arco");
            Assert.Contains("Plantilla generada: $", g.Screen);
            g.Click("Menú");
            // OpenLevel counts from 0, so index 5 is the sixth level, saved as n06; its
            // cable-stayed template must contain cable_steel members.
            g.OpenLevel(5);                                      // mástiles: el atirantado se puede
            g.Click("Plantilla");
            g.Click("Atirantado");
            Assert.Contains(g.Saved("n06").members, m => m.mat == "cable_steel");
        }

        [Fact]
        public void G5_SaveLoadAndSlotZeroOnLeaving()
        {
            using var g = new GameSession();
            g.OpenLevel(0);
            g.Click("Cargar");
            Assert.Contains("No hay ningún puente guardado en este nivel", g.Screen);
            g.Drag(0, 0, 2, 0);
            g.Click("Guardar");
            // Guardar writes slot 1 as puentes/n01_1.json in the session folder; leaving the level
            // writes slot 0 as n01_0.json.
            Assert.True(File.Exists(Path.Combine(g.Data, "puentes", "n01_1.json")));
            g.Click("Borrar todo");
            g.Click("Cargar");
            Assert.Contains("Puente cargado", g.Screen);
            Assert.Contains("$120 / $1.500", g.Screen);
            g.Key(KeyCode.Z, ctrl: true);                        // cargar se puede deshacer
            Assert.Contains("$0 / $1.500", g.Screen);
            // Redo brings the loaded $120 bar back before leaving, so slot 0 holds it and
            // reopening shows $120.
            g.Key(KeyCode.Y, ctrl: true);
            g.Click("Menú");                                     // al salir se guarda la ranura 0
            Assert.True(File.Exists(Path.Combine(g.Data, "puentes", "n01_0.json")));
            g.OpenLevel(0);
            Assert.Contains("$120 / $1.500", g.Screen);
        }

        [Fact]
        public void G6_TestPassesWithStarsAndProgress()
        {
            using var g = new GameSession();
            g.OpenLevel(0);
            g.Click("Naturales");
            g.Click("Madera de pino");
            g.Click("Plantilla");
            g.Click("Celosía Pratt");
            // Space starts the test run, which first shows the settling message and the run-time
            // controls checked next.
            g.Key(KeyCode.Space);
            Assert.Contains("Asentando la estructura", g.Screen);
            foreach (string b in new[] { "Pausa", "×0.1", "×4", "Esfuerzos (T)", "Vista 3D (C)", "Seguir (F)", "Sonido" })
                Assert.Contains(b, g.Screen);
            g.Click("Vista 3D");
            Assert.Contains("Vista 2D (C)", g.Screen);
            g.Click("×4");
            // RunUntil takes at most 60 steps of 0.5 s, 30 s of game time, and stops as soon as
            // either result word appears; the asserts after it tell which one came up.
            g.RunUntil("SUPERADO", "FALLIDA");
            Assert.Contains("¡PUENTE SUPERADO!", g.Screen);
            Assert.Contains("Han cruzado: 1 / 1", g.Screen);
            Assert.Contains("★★★", g.Screen);
            Assert.Contains("Siguiente nivel", g.Screen);
            ProgressFile p = Storage.LoadProgress();
            // Passing writes stars for n01 to the progress file, so the campaign total later is no
            // longer 0 / 36.
            Assert.True(p.scores.Single(s => s.id == "n01").stars > 0);

            g.Click("Volver a construir");
            // Hovering the bar at (1,0) back in build mode reports its peak usage from the last
            // test.
            g.Move(1, 0);
            Assert.Contains("Uso máximo en la última prueba:", g.Screen);
            g.Click("Menú");
            g.Click("CAMPAÑA");
            Assert.DoesNotContain("Estrellas: 0 / 36", g.Screen);
        }

        [Fact]
        public void G6_OverBudgetEarnsNoStars()
        {
            using var g = new GameSession();
            g.OpenLevel(0);
            g.Click("Plantilla");
            g.Click("Celosía Pratt");                            // con barras de acero: cara
            g.Click("PROBAR");
            g.Click("×4");
            g.RunUntil("SUPERADO", "FALLIDA");
            Assert.Contains("Cruzaron, pero te pasaste del presupuesto en $", g.Screen);
            Assert.DoesNotContain("★", g.Screen);
            Assert.Contains("Repetir", g.Screen);
            // Over budget, the vehicle crosses but no star is drawn and no score reaches the
            // progress file.
            Assert.Empty(Storage.LoadProgress().scores);
        }

        [Fact]
        public void G6_TestFailsWithItsReason()
        {
            using var g = new GameSession();
            g.OpenLevel(0);
            g.Click("PROBAR");
            g.Click("Pausa");
            // While paused, a full second of Run leaves the test clock at 0 s.
            g.Run(1);
            Assert.Contains("Tiempo: 0 s", g.Screen);
            g.Click("Seguir");
            g.Click("×4");
            g.RunUntil("SUPERADO", "FALLIDA");
            Assert.Contains("PRUEBA FALLIDA", g.Screen);
            // With no bars the car falls, and the report states that no member broke.
            Assert.Contains("Coche compacto cayó del puente", g.Screen);
            Assert.Contains("No se rompió ninguna barra", g.Screen);
            Assert.Contains("Repetir", g.Screen);
        }

        [Fact]
        public void G7_MaterialsLab()
        {
            using var g = new GameSession();
            g.Click("Laboratorio de materiales");
            Assert.Contains("Calzada de madera", g.Screen);                // la calzada con la que se empieza
            // TypeIn clears the field with twelve backspaces before typing 900. The Peso row
            // starts with its heading label, so last: true picks the value label.
            g.TypeIn("Densidad", "900");
            Assert.Equal("75.6 kg/m", g.InRow("Peso", "Label", last: true).text);
            ScreenItem slider = g.InRow("Ductilidad", "Slider");
            // A click one pixel inside the left edge gives left + (right − left) × 1 / width in
            // the stub slider, almost the minimum, shown as frágil.
            g.Loop.Click(slider.rect.x + 1, slider.rect.center.y);
            g.Run();
            Assert.Contains("frágil", g.Screen);
            g.Click("Guardar");
            Assert.Contains("Guardado: Calzada de madera (mío)", g.Screen);
            // Exactly one own material exists, saved with the typed density in the Mis materiales
            // category.
            MaterialDef mine = Storage.LoadMaterials().Single();
            Assert.Equal(900, mine.density);
            Assert.Equal("Mis materiales", mine.category);
            g.Click("Madera de roble");
            ScreenItem box = g.InRow("Densidad", "TextField");
            g.Loop.Click(box.rect.center.x, box.rect.center.y);           // al tomar el foco: su valor, no lo tecleado antes
            g.Loop.Type("0");
            g.Run();
            // Typing appends to the focused field, so 7200 means the oak's field held 720 when
            // focused, not the 900 typed earlier.
            Assert.Equal("7200", g.InRow("Densidad", "TextField").text);

            g.Click("Inventar uno");
            g.Click("Duplicar");
            Assert.Contains(" copia", g.Screen);
            g.Click("Mezclar con otro");
            g.Click("Madera de pino");
            Assert.Contains("Guardado: Mezcla ", g.Screen);
            // After inventing, duplicating and mixing, four own materials are on disk; deleting
            // the selected one leaves three.
            Assert.Equal(4, Storage.LoadMaterials().Count);
            g.Click("Borrar material");
            Assert.Contains("Material borrado", g.Screen);
            Assert.Equal(3, Storage.LoadMaterials().Count);

            g.Click("Guardar y elegir");
            g.OpenLevel(0);
            g.Click("Crear / editar materiales");
            // The stub scrolls 20 px per wheel unit, so 40 asks for 800 px, clamped at the end of
            // the list where own materials sit.
            g.Loop.Scroll(300, 500, 40);                                    // los propios, al final de la lista
            g.Run();
            g.Click("Calzada de madera (mío)");
            g.Click("Usar en el puente");
            Assert.Contains("Calzada de madera (mío)", g.Screen);           // el material elegido en la paleta
        }

        [Fact]
        public void G8_Garage()
        {
            using var g = new GameSession();
            g.Click("Garaje de vehículos");
            Assert.Contains("Sedán", g.Screen);
            Assert.Contains("2 ejes", g.Screen);
            g.Click("Diseñar vehículo nuevo");
            Assert.Contains("Mi vehículo 1", g.Screen);
            g.TypeIn("Ejes", "4");
            g.TypeIn("Remolques", "1");
            // Four axles plus one trailer show 6 axles in total, while the saved vehicle keeps
            // axles = 4.
            Assert.Contains("6 ejes", g.Screen);
            g.Click("Guardar vehículo");
            Assert.Contains("Vehículo guardado", g.Screen);
            Assert.Equal(4, Storage.LoadVehicles().Single().axles);
            g.Click("Añadir al tráfico del modo libre");
            Assert.Contains("Añadido al convoy", g.Screen);
            g.Click("Cerrar");
            g.Click("Modo libre");
            g.Click("Terreno y tráfico");
            // The default free-mode convoy has three vehicles, as G9 shows, so the added one makes
            // four and is listed fourth.
            Assert.Contains("Convoy (4)", g.Screen);
            Assert.Contains("4. Mi vehículo 1", g.Screen);

            g.Click("Garaje");
            // Ten wheel units ask for 200 px, clamped at the end of the list.
            g.Loop.Scroll(500, 500, 10);                                     // al final de la lista
            g.Run();
            g.Click("Mi vehículo 1");
            g.Click("Borrar");
            Assert.Empty(Storage.LoadVehicles());
        }

        [Fact]
        public void G9_FreeModeTerrainAndTraffic()
        {
            using var g = new GameSession();
            g.Click("Modo libre");
            Assert.Contains("Coste $0 · 0 t", g.Screen);                   // sin presupuesto
            g.Click("Terreno y tráfico");
            g.TypeIn("Anchura del vano", "30");
            // Toggle buttons show their current state, so clicking the no labels turns low
            // supports and masts on; with masts the cable-stayed template becomes enabled.
            g.Click("Apoyos bajos: no");
            g.Click("Mástiles: no");
            g.TypeIn("Pilas intermedias", "1");
            g.Click("Aplicar terreno");
            Assert.Contains("Terreno aplicado", g.Screen);
            g.Click("Plantilla");
            Assert.Equal("Button", Engine.Screen.Find(s => s.text.StartsWith("Atirantado")).kind);
            g.Click("Cerrar");
            g.Click("Terreno y tráfico");
            g.TypeIn("Viento", "20");
            g.Click("Puente irrompible: no");
            Assert.Contains("Puente irrompible: sí", g.Screen);
            Assert.Contains("Convoy (3)", g.Screen);
            g.Click("Vaciar");
            g.Click("+ Coche compacto");
            g.Click("+ Sedán");
            // Clicking a convoy entry removes it. After emptying and adding two, removing Coche
            // compacto leaves Sedán as entry 1.
            g.Click("1. Coche compacto");
            Assert.Contains("Convoy (1)", g.Screen);
            Assert.Contains("1. Sedán", g.Screen);

            g.Click("Menú");
            BridgeDesign d = Storage.LoadDesign("sandbox", 0);
            // Leaving free mode saves sandbox slot 0; one anchor at x = 30 marks the far bank of
            // the 30 m span.
            Assert.Equal(7, d.nodes.Count(n => n.anchor));                  // orillas, apoyos bajos, pila y mástiles
            Assert.Contains(d.nodes, n => n.anchor && n.x == 30);
        }

        [Fact]
        public void G10_Help()
        {
            using var g = new GameSession();
            g.Click("Cómo jugar");
            Assert.Contains("Objetivo: todos los vehículos deben cruzar", g.Screen);
            g.Click("Entendido");
            Assert.DoesNotContain("Objetivo:", g.Screen);
            g.OpenLevel(0);
            // H reopens the help inside a level, and after closing it the ? button does the same.
            g.Key(KeyCode.H);
            Assert.Contains("Objetivo:", g.Screen);
            g.Click("Entendido");
            g.Click("?");
            Assert.Contains("Objetivo:", g.Screen);
        }

        [Fact]
        public void G11_SelfTestMenuOnly()
        {
            string dir = Path.Combine(Path.GetTempPath(), "capturas-" + System.Guid.NewGuid().ToString("N"));
            // Starts Player.dll with dotnet from the test output folder, passing -capturas with a
            // new temporary folder and -solomenu.
            var start = new System.Diagnostics.ProcessStartInfo("dotnet") { WorkingDirectory = System.AppContext.BaseDirectory, RedirectStandardInput = true };
            foreach (string a in new[] { "Player.dll", "-capturas", dir, "-solomenu" }) start.ArgumentList.Add(a);
            using var p = System.Diagnostics.Process.Start(start);
            // Closing standard input at once ends the player's input reader, so the run is driven
            // only by its arguments; the wait allows up to 300 s.
            p.StandardInput.Close();
            Assert.True(p.WaitForExit(300_000));
            Assert.Equal(0, p.ExitCode);
            // Each capture gets a text dump beside the image, and the menu one must list CAMPAÑA;
            // the data folder is created as datos/puentes under the capture folder.
            Assert.Contains("CAMPAÑA", File.ReadAllText(Path.Combine(dir, "01_menu.png.txt")));
            Assert.True(Directory.Exists(Path.Combine(dir, "datos", "puentes")));
            Directory.Delete(dir, true);
        }
    }
}
