// Sustituto del reproductor de Unity: arranca el juego y lo hace correr; la entrada llega línea a línea por la
// entrada estándar (ver README) y el proceso termina con el código de Application.Quit.
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;
using UnityEngine;

namespace Player
{
    public static class Program
    {
        public static int Main()
        {
            var loop = new PlayerLoop();
            var input = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) input.Add(line);
                input.CompleteAdding();
            }) { IsBackground = true }.Start();
            loop.Boot(Assembly.Load("Puentes"));
            float resume = 0;
            while (!loop.Quit)
            {
                while (Time.unscaledTime >= resume && input.TryTake(out string line))
                {
                    float wait = loop.Command(line);
                    if (wait > 0) { resume = Time.unscaledTime + wait; break; }
                }
                loop.Frame();
            }
            return loop.ExitCode;
        }
    }
}
