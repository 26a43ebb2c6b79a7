using System;
using System.IO;
using Player;
using Puentes.Game;
using Puentes.Sim;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Puentes.Tests
{
    /// <summary>El juego arrancado por el bucle del reproductor, con una carpeta de datos propia.</summary>
    sealed class GameSession : IDisposable
    {
        /// <summary>
        /// A new folder for each session, so saved designs, materials and progress never carry over
        /// between tests; Dispose deletes it.
        /// </summary>
        public readonly string Data = Path.Combine(Path.GetTempPath(), "puentes-" + Guid.NewGuid().ToString("N"));
        public readonly PlayerLoop Loop;

        public GameSession()
        {
            Directory.CreateDirectory(Data);
            Loop = new PlayerLoop(Data);
            Loop.Boot(typeof(GameManager).Assembly);
            // A first short run, so the menu has been drawn before a test reads the screen.
            Loop.Run(0.1f);
        }

        public string Screen => Loop.ScreenText();

        public void Run(float seconds = 0.1f) => Loop.Run(seconds);

        /// <summary>Corre hasta que la pantalla muestre alguno de los textos (30 s de juego como mucho).</summary>
        public void RunUntil(params string[] texts)
        {
            // At most 60 steps of 0.5 s, which is 30 s of game time. If no text appears it returns
            // without failing, and the caller's next assertion reports it.
            for (int i = 0; i < 60 && !System.Array.Exists(texts, Screen.Contains); i++) Run(0.5f);
        }

        public void Click(string text)
        {
            // The message carries the whole screen, so a failing click shows what was there
            // instead.
            Assert.True(Loop.Click(text), "no está en pantalla: " + text + "\n" + Screen);
            Run();
        }

        /// <summary>Píxeles de pantalla (y hacia abajo) de un punto del mundo, por la cámara del juego.</summary>
        public Vector2 At(double x, double y)
        {
            Vector3 v = UnityEngine.Object.FindAnyObjectByType<Camera>().WorldToScreenPoint(new Vector3((float)x, (float)y, 0));
            // World-to-screen gives y upward, but GUI rectangles grow downward, so y is flipped
            // against the screen height.
            return new Vector2(v.x, UnityEngine.Screen.height - v.y);
        }

        public void Drag(double x1, double y1, double x2, double y2)
        {
            Vector2 a = At(x1, y1), b = At(x2, y2);
            Loop.Drag(a.x, a.y, b.x, b.y);
            Run();
        }

        public void ClickAt(double x, double y, int button = 0)
        {
            Vector2 p = At(x, y);
            Loop.Click(p.x, p.y, button);
            Run();
        }

        public void Move(double x, double y)
        {
            Vector2 p = At(x, y);
            Loop.Move(p.x, p.y);
            Run();
        }

        public void Key(KeyCode k, bool ctrl = false)
        {
            Loop.Key(k, ctrl);
            Run();
        }

        /// <summary>Lo que hay en la fila de una etiqueta (cuadro de texto o barra deslizante).</summary>
        public ScreenItem InRow(string label, string kind, bool last = false)
        {
            ScreenItem l = Engine.Screen.Find(s => s.kind == "Label" && s.text.StartsWith(label));
            // Same row means vertical centres less than 8 px apart; last picks the later match in
            // drawing order.
            System.Predicate<ScreenItem> row = s => s.kind == kind && System.Math.Abs(s.rect.center.y - l.rect.center.y) < 8;
            return last ? Engine.Screen.FindLast(row) : Engine.Screen.Find(row);
        }

        /// <summary>Borra el cuadro de texto de esa fila y escribe otro valor.</summary>
        public void TypeIn(string label, string text)
        {
            ScreenItem f = InRow(label, "TextField");
            Loop.Click(f.rect.center.x, f.rect.center.y);
            Run();
            // Twelve backspaces clear a value of up to 12 characters. Anything longer keeps its
            // first characters.
            for (int i = 0; i < 12; i++) Loop.Send(EventType.KeyDown, f.rect.center, key: KeyCode.Backspace);
            Loop.Type(text);
            Run();
        }

        /// <summary>Abre un nivel de la campaña desde el menú (índice desde 0).</summary>
        public void OpenLevel(int index)
        {
            Click("CAMPAÑA");
            // The index counts the "Jugar" buttons in drawing order.
            var jugar = Engine.Screen.FindAll(s => s.text == "Jugar")[index];
            Loop.Click(jugar.rect.center.x, jugar.rect.center.y);
            Run();
        }

        /// <summary>El diseño tal como lo deja el botón Guardar del juego.</summary>
        public BridgeDesign Saved(string level)
        {
            Click("Guardar");
            // Slot 1 is the file that Guardar writes, as n01_1.json in G5.
            return Storage.LoadDesign(level, 1);
        }

        public void Dispose()
        {
            // An IOException is swallowed, so a file still held open does not fail the test that
            // just passed.
            try { Directory.Delete(Data, true); } catch (IOException) { }
        }
    }
}
