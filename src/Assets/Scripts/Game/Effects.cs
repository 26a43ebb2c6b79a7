/*
 * Synthesizes every sound once at construction from a seeded random source and keeps a pool of
 * cube particles for break and splash bursts. Short sounds go through one shared source and are
 * skipped while Muted; the engine and wind sources loop all the time and only their volume moves.
 * Engine and Wind ease that volume toward a target, so they need calling every frame. Burst takes
 * cubes from the free stack or creates them, and Update moves them under gravity and returns them
 * to the stack when their life runs out, so Update must run every frame with the frame time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Puentes.Sim;

namespace Puentes.Game
{
    // Feedback sensorial: partículas (rotura, salpicadura) y audio
    // procedimental (motor, viento, crujido, latigazo, chapoteo).
    // Nada toca disco.
    public class Effects
    {
        /// <summary>
        /// A struct, so Update has to write each changed copy back into the list.
        /// </summary>
        struct Particle { public Transform t; public Vector3 v; public Vector3 spin; public float life; public float size; }
        readonly List<Particle> particles = new List<Particle>();
        /// <summary>
        /// Holds inactive particle transforms for Burst to reuse before it creates new ones.
        /// </summary>
        readonly Stack<Transform> free = new Stack<Transform>();
        readonly Transform root;
        /// <summary>
        /// Fixed seed, and the constructor uses it before any burst can, so the synthesized clips
        /// come out the same on every run.
        /// </summary>
        readonly System.Random rng = new System.Random(3);

        readonly AudioSource oneShot, engine, wind;
        readonly AudioClip crack, splash, click, win, lose, snap;
        public bool Muted;

        public Effects(Transform parent)
        {
            root = new GameObject("efectos").transform; root.SetParent(parent, false);
            var a = new GameObject("audio"); a.transform.SetParent(parent, false);
            oneShot = a.AddComponent<AudioSource>(); engine = a.AddComponent<AudioSource>(); wind = a.AddComponent<AudioSource>();

            crack = Synth("crujido", 0.5f, (t, n) => (n * Mathf.Exp(-t * 14f) + Mathf.Sin(t * Mathf.PI * 2f * 70f) * Mathf.Exp(-t * 7f)) * 0.7f);
            snap = Synth("latigazo", 0.35f, (t, n) => (Mathf.Sin(t * Mathf.PI * 2f * (900f - 1800f * t)) * 0.5f + n * 0.3f) * Mathf.Exp(-t * 12f));
            splash = Synth("agua", 0.9f, (t, n) => n * Mathf.Sin(Mathf.Min(1f, t * 12f) * Mathf.PI * 0.5f) * Mathf.Exp(-t * 4f) * 0.45f, 0.18f);
            click = Synth("clic", 0.06f, (t, n) => Mathf.Sin(t * Mathf.PI * 2f * 720f) * Mathf.Exp(-t * 70f) * 0.35f);
            win = Synth("victoria", 1.2f, (t, n) => {
                float[] notes = { 523f, 659f, 784f, 1047f };
                // The step advances every 0.16 s and stops at the fourth: t = 0.4 gives i = 2. The
                // decay restarts at each step.
                int i = Mathf.Min(3, (int)(t / 0.16f));
                return Mathf.Sin(t * Mathf.PI * 2f * notes[i]) * Mathf.Exp(-(t - i * 0.16f) * 3f) * 0.3f;
            });
            lose = Synth("fallo", 0.9f, (t, n) => Mathf.Sin(t * Mathf.PI * 2f * (260f - 140f * t)) * Mathf.Exp(-t * 3f) * 0.35f);
            engine.clip = Synth("motor", 1f, (t, n) => {
                float s = 0f;
                for (int h = 1; h <= 6; h++) s += Mathf.Sin(t * Mathf.PI * 2f * 48f * h) / h;
                return (s * 0.22f + n * 0.08f) * (0.8f + 0.2f * Mathf.Sin(t * Mathf.PI * 2f * 24f));
            }, 0.3f);
            engine.loop = true; engine.volume = 0f;
            wind.clip = Synth("viento", 2f, (t, n) => n * 0.6f * (0.7f + 0.3f * Mathf.Sin(t * Mathf.PI * 2f)), 0.04f);
            wind.loop = true; wind.volume = 0f;
            engine.Play(); wind.Play();
        }

        /// <summary>
        /// Fills a mono clip at 22050 Hz: 0.5 s gives 11025 samples. Each sample passes f the time
        /// and one-pole filtered noise in -1..1. A lowpass below 1 scales that noise by
        /// 1/sqrt(lowpass) to make up for lost loudness, e.g. 0.18 gives about 2.36. Output is
        /// clamped to -1..1.
        /// </summary>
        AudioClip Synth(string name, float seconds, Func<float, float, float> f, float lowpass = 1f)
        {
            int n = (int)(22050 * seconds);
            float[] d = new float[n];
            float last = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / 22050f;
                float x = (float)rng.NextDouble() * 2f - 1f;
                last += (x - last) * lowpass;
                d[i] = Mathf.Clamp(f(t, last * (lowpass < 1f ? 1f / Mathf.Sqrt(lowpass) : 1f)), -1f, 1f);
            }
            var clip = AudioClip.Create(name, n, 1, 22050, false);
            clip.SetData(d, 0);
            return clip;
        }

        void Play(AudioClip c, float volume) { if (!Muted) oneShot.PlayOneShot(c, volume); }
        public void Click() => Play(click, 0.7f);
        public void Win() => Play(win, 0.8f);
        public void Lose() => Play(lose, 0.8f);

        public void Engine(float load, float speed, bool active)
        {
            // Target ranges from 0.14 at no load to 0.34 at full load.
            float target = Muted || !active ? 0f : 0.14f + 0.20f * Mathf.Clamp01(load);
            // Unscaled time lets the volume fade while the game is paused or slowed, at most 1 per
            // second.
            engine.volume = Mathf.MoveTowards(engine.volume, target, Time.unscaledDeltaTime);
            // Pitch spans 0.7 to 2.4: speed 7 and load 0.5 give 0.7 + 0.5 + 0.15 = 1.35.
            engine.pitch = 0.7f + Mathf.Clamp(speed / 14f, 0f, 1.4f) + 0.3f * Mathf.Clamp01(load);
        }
        public void Wind(float speed, bool active)
        {
            // Full wind volume 0.5 is reached at speed 60; speed 30 gives 0.25.
            float target = Muted || !active ? 0f : Mathf.Clamp01(speed / 60f) * 0.5f;
            wind.volume = Mathf.MoveTowards(wind.volume, target, Time.unscaledDeltaTime);
        }

        public void Break(BreakEvent e)
        {
            var c = new Color(e.mat.r, e.mat.g, e.mat.b);
            // One burst on each side of the structure, at -HalfWidth and +HalfWidth on Z.
            for (int s = -1; s <= 1; s += 2)
                Burst(new Vector3((float)e.pos.x, (float)e.pos.y, s * StructureView.HalfWidth), c, 12, 4.5f, e.mat.drivable ? 0.2f : 0.13f, 2.2f);
            Play(e.mat.tensionOnly ? snap : crack, 0.9f);
        }

        public void Splash(Vector3 p, float scale)
        {
            // Count and size scale with scale: 0.5 gives 10 particles at speed 4.5 and volume
            // 0.25. Volume reaches its cap of 1 at scale 2.
            Burst(p, new Color(0.75f, 0.9f, 1f), (int)(20 * scale), 3f + 3f * scale, 0.22f * scale, 1.4f);
            Play(splash, Mathf.Clamp01(scale * 0.5f));
        }

        void Burst(Vector3 pos, Color c, int count, float speed, float size, float life)
        {
            var mat = Gfx.Lit(c, 0.2f);
            // Stops adding at 700 live particles, so any extra count is dropped.
            for (int i = 0; i < count && particles.Count < 700; i++)
            {
                Transform t = free.Count > 0 ? free.Pop() : Gfx.Make("p", Gfx.Cube, mat, root).transform;
                t.gameObject.SetActive(true);
                // A reused cube may carry another burst's colour, so the material is set again
                // each time.
                t.GetComponent<MeshRenderer>().sharedMaterial = mat;
                t.localPosition = pos;
                // Vertical speed is always upward; Z spread is cut to 60%.
                var v = new Vector3(R(), Mathf.Abs(R()) * 1.2f, R() * 0.6f) * speed;
                // Life ends up 0.6–1.3 times the given life, and size 0.4–1.4 times the given
                // size.
                particles.Add(new Particle { t = t, v = v, spin = new Vector3(R(), R(), R()) * 500f, life = life * (0.6f + Mathf.Abs(R()) * 0.7f), size = size * (0.4f + Mathf.Abs(R())) });
            }
            float R() => (float)rng.NextDouble() * 2 - 1;
        }

        public void Update(float dt)
        {
            // Walks backwards so RemoveAt does not skip the next element.
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                var p = particles[i]; p.life -= dt;
                if (p.life <= 0) { p.t.gameObject.SetActive(false); free.Push(p.t); particles.RemoveAt(i); continue; }
                p.v.y -= 9.81f * dt;
                p.t.localPosition += p.v * dt;
                p.t.Rotate(p.spin * dt);
                // Full size until the last half second, then it shrinks linearly to zero.
                p.t.localScale = Vector3.one * (p.size * Mathf.Clamp01(p.life * 2f));
                particles[i] = p;
            }
        }

        public void Clear()
        {
            // Returns every live particle to the free stack so later bursts reuse it.
            foreach (var p in particles) { p.t.gameObject.SetActive(false); free.Push(p.t); }
            particles.Clear();
        }
    }
}
