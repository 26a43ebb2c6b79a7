using System.Collections.Generic;

namespace Puentes.Sim {
  /// <summary>
  /// Motor físico: dinámica de nodos (gravedad, agua, viento, sismo) + elementos con carga axial lineal y
  /// plasticidad acumulada. Compresión → pandeo euleriano. Flexión en las uniones rígidas → rótula plástica.
  /// Integración semiimplícita con masas efectivas que la mantienen estable para cualquier rigidez.
  /// </summary>
  public class Structure {
    public const double G = 9.81;          // m/s² (escala: 1 m = 1 m de juego)
    const double RhoWater = 1000.0;        // kg/m³
    const double RhoAir = 1.225;           // kg/m³

    public readonly List<Node> Nodes = new List<Node>();
    public readonly List<Element> Elements = new List<Element>();
    public readonly List<BreakEvent> Events = new List<BreakEvent>();
    public Terrain Terrain = new Terrain();

    /// <summary>Multiplicador de gravedad.</summary>
    public double GravityScale = 1.0;
    public double ExtraDamping;
    public double BaseDamping = 0.35;

    public double Wind;
    public double Time;
    public bool Unbreakable;
    public int BrokenCount;

    /// <summary>
    /// A massDt of -1 never matches a real dt.
    /// </summary>
    double massDt = -1;
    bool massDirty = true;
    /// <summary>
    /// The fixed seed makes breaks land at the same points on every run.
    /// </summary>
    int breakSeed = 12345;

    // ---------------------------------------------------------------- construcción
    public int AddNode(Vec2d p, bool anchored, bool rigid) {
      Nodes.Add(new Node { p = p, basePos = p, anchored = anchored, rigid = rigid });
      massDirty = true;
      return Nodes.Count - 1;
    }

    public Element AddElement(int a, int b, MaterialDef mat, double thickness = 1.0) {
      var e = new Element { a = a, b = b, mat = mat, thickness = thickness, sec = mat.Section(thickness) };
      Vec2d d = Nodes[b].p - Nodes[a].p;
      // The 0.05 floor keeps EA/L0 and the other divisions by L0 finite when nodes coincide.
      e.L0 = System.Math.Max(0.05, d.Length);
      e.beta0 = System.Math.Atan2(d.y, d.x);
      // Recording the current node rotations makes the new element start free of end moments.
      e.offA = Nodes[a].theta;
      e.offB = Nodes[b].theta;
      e.mass = mat.density * e.sec.area * e.L0;
      Elements.Add(e);
      massDirty = true;
      return e;
    }

    /// <summary>
    /// Tension-only members never carry end moments, even at a rigid node.
    /// </summary>
    bool FixedEnd(Element e, int n) { return !e.mat.tensionOnly && Nodes[n].rigid; }

    /// <summary>
    /// Masa e inercia rotacional de cada nodo + una estimación de la rigidez traslacional (ΣEA/L) y
    /// rotacional (ΣEI/L) que recibe. La masa efectiva del integrador = max(masa real, 2,5·dt²·rigidez)
    /// para que la integración sea estable.
    /// </summary>
    public void RecomputeMasses(double dt) {
      foreach (var n in Nodes) { n.mass = 0; n.inertia = 0; n.volume = 0; n.sumK = 0; n.sumKr = 0; }
      foreach (var e in Elements) {
        var A = Nodes[e.a]; var B = Nodes[e.b];
        double half = e.mass / 2;
        double halfVol = e.sec.area * e.L0 / 2;
        double jEnd = half * e.L0 * e.L0 / 12.0;
        A.mass += half; B.mass += half;
        A.volume += halfVol; B.volume += halfVol;
        A.inertia += jEnd; B.inertia += jEnd;
        // rigideces aproximadas (axial + flexión de extremo)
        double EA = e.mat.E * e.sec.area, EI = e.mat.E * e.sec.inertia;
        double kAxial = EA / e.L0;
        bool fA = FixedEnd(e, e.a), fB = FixedEnd(e, e.b);
        // A fixed end also resists sideways motion (12EI/L³), which is added to the translational
        // estimate.
        if (fA || fB) kAxial += 12.0 * EI / (e.L0 * e.L0 * e.L0);
        A.sumK += kAxial; B.sumK += kAxial;
        if (fA) A.sumKr += 4.0 * EI / e.L0;
        if (fB) B.sumKr += 4.0 * EI / e.L0;
      }
      foreach (var n in Nodes) {
        n.mass = System.Math.Max(n.mass, 0.5);
        // mEff = max(mass, 5, 2.5·dt²·ΣK). With dt = 0.002 and ΣK = 1e9 N/m the node integrates as
        // 10 000 kg, whatever its real mass. The floors cover nodes with no elements.
        n.mEff = System.Math.Max(System.Math.Max(n.mass, 5.0), 2.5 * dt * dt * n.sumK);
        n.jEff = System.Math.Max(System.Math.Max(n.inertia, 0.5), 2.5 * dt * dt * n.sumKr);
      }
      massDt = dt; massDirty = false;
    }

    /// <summary>Fuerzas en todos los nodos para el paso de tiempo actual (sin integrar).</summary>
    public void ComputeForces(double dt) {
      // Masses are recomputed after any node or element is added, and after any change of dt.
      if (massDirty || massDt != dt) RecomputeMasses(dt);
      double g = G * GravityScale;
      for (int i = 0; i < Nodes.Count; i++) {
        var n = Nodes[i];
        n.f = new Vec2d(n.externalForce.x, n.externalForce.y - n.mass * g);
        n.torque = 0;
        // Agua: empuje proporcional a la inmersión y amortiguamiento de traslación y giro.
        double wl = Terrain.WaterLevel;
        if (!n.anchored && n.p.y < wl) {
          // Submersion ramps from 0 to 1 over the first 0.5 m below the waterline, so 0.25 m deep
          // gives half buoyancy.
          double sub = MathD.Clamp((wl - n.p.y) / 0.5, 0, 1);
          n.f.y += RhoWater * n.volume * g * sub;
          // Capping eta at 0.5/dt means drag removes at most half the velocity in one step and
          // never reverses it.
          double eta = System.Math.Min(3.0 * sub, 0.5 / dt);
          n.f -= n.v * (n.mEff * eta);
          n.torque -= n.omega * n.jEff * eta;
        }
      }
      for (int i = 0; i < Elements.Count; i++) ElementForces(Elements[i], dt);
    }

    void ElementForces(Element e, double dt) {
      var A = Nodes[e.a]; var B = Nodes[e.b];
      MaterialDef M = e.mat;
      Vec2d d = B.p - A.p;
      double L = d.Length;
      // Coincident nodes have no axis, so the element adds no force this step.
      if (L < 1e-6) return;
      Vec2d ax = d / L;
      Vec2d nrm = ax.Perp;
      Vec2d dv = B.v - A.v;
      double vrel = Vec2d.Dot(dv, ax);
      double area = e.sec.area;
      double EA = M.E * area;
      double kAxial = EA / e.L0;
      double h = M.hardening;
      // Cables rest slightly shorter than L0 so they start taut. L0 = 10 with pretension 0.01
      // pulls from 9.9.
      double lf = M.tensionOnly ? e.L0 * (1.0 - M.pretension) : e.L0;
      double tLim = M.SigmaT * area + h * kAxial * e.kappa;
      double cLim = M.SigmaC * area + h * kAxial * e.kappa;
      bool canBreak = !e.debris && !Unbreakable;
      bool fA = FixedEnd(e, e.a), fB = FixedEnd(e, e.b);
      double delta = L - lf - e.plastic;
      double Nraw = kAxial * delta;
      e.buckled = false;
      // Cable / membrana: sin resistencia a la compresión (se afloja)
      if (M.tensionOnly && Nraw < 0) Nraw = 0;
      // --- Plasticidad acumulada (tracción y compresión) ---
      if (!M.Brittle && !e.debris) {
        // dEps splits the excess between the spring and the hardening term so N lands on the
        // raised limit. plastic is signed, and kappa only grows.
        if (Nraw > tLim) { double dEps = (Nraw - tLim) / (kAxial * (1 + h)); e.plastic += dEps; e.kappa += dEps; Nraw -= kAxial * dEps; e.yielded = true; }
        else if (Nraw < -cLim && !M.tensionOnly) { double dEps = (-Nraw - cLim) / (kAxial * (1 + h)); e.plastic -= dEps; e.kappa += dEps; Nraw += kAxial * dEps; e.yielded = true; }
        if (canBreak && e.kappa / e.L0 > M.ductility) Request(e, Nraw >= 0 ? BreakCause.Traccion : BreakCause.Compresion);
      }
      // --- Pandeo euleriano (no para cables/membranas) ---
      if (!M.tensionOnly) {
        // The effective length factor is 0.5 with both ends fixed, 0.7 with one, and 1.0 pinned.
        double coef = (fA && fB) ? 0.5 : ((fA || fB) ? 0.7 : 1.0);
        e.pcr = System.Math.PI * System.Math.PI * M.E * e.sec.inertia / (coef * coef * e.L0 * e.L0);
        double newBow = 0;
        // This applies only when Pcr is below the crushing load; otherwise yielding already limits
        // N.
        if (Nraw < -e.pcr && e.pcr < cLim) {
          // Acortamiento más allá del crítico → flecha de la barra pandeada
          double over = -delta - e.pcr / kAxial;
          // The bow comes from the extra shortening of a half-sine. L0 = 2 m and over = 0.01 m
          // give about 0.09 m.
          newBow = over > 0 ? 2.0 * e.L0 / System.Math.PI * System.Math.Sqrt(over / e.L0) : 0;
          // La barra pandeada no sostiene más que Pcr ni que su momento plástico sobre la flecha
          double maxN = e.pcr;
          double mPlastic = M.SigmaC * e.sec.plasticModulus;
          // Ductile bars keep their worst bow, so once bent they stay weakened.
          double bowRef = M.Brittle ? newBow : System.Math.Max(newBow, e.bowMax);
          if (bowRef > 1e-6) maxN = System.Math.Min(maxN, mPlastic / bowRef);
          Nraw = -maxN; e.buckled = true; e.bowMax = System.Math.Max(e.bowMax, newBow);
          if (canBreak) {
            // Frágil: la flexión de la barra arrugada se suma a la compresión y decide la falla.
            if (M.Brittle) { double sExtra = maxN * newBow * (e.sec.depth / 2) / e.sec.inertia;
              if (maxN / area + sExtra > M.SigmaC || sExtra - maxN / area > M.SigmaT) Request(e, BreakCause.Pandeo); }
            else if (newBow / e.L0 > 0.08 + 0.6 * M.ductility) Request(e, BreakCause.Pandeo);
          }
        } else if (!M.Brittle && e.bowMax > 1e-6 && Nraw < 0) {
          // A ductile bar that buckled before carries no more compression than its plastic moment
          // over that bow.
          double nMax = M.SigmaC * e.sec.plasticModulus / e.bowMax;
          if (-Nraw > nMax) { Nraw = -nMax; e.buckled = true; newBow = e.bowMax * 0.5; }
        }
        e.bow = newBow;
      }
      // --- Amortiguamiento axial (los cables flojos no amortiguan) ---
      double eff = A.anchored ? B.mEff : (B.anchored ? A.mEff : (A.mEff * B.mEff) / (A.mEff + B.mEff));
      double Ndamp = 0;
      if (!M.tensionOnly || Nraw > 0) Ndamp = 2.0 * M.damping * System.Math.Sqrt(kAxial * eff) * vrel;
      double N = Nraw + Ndamp;
      // Damping can turn a small tension negative, so the clamp is repeated.
      if (M.tensionOnly && N < 0) N = 0; // un cable nunca empuja
      // --- Flexión en las uniones (rótulas agotables) ---
      double M1 = 0, M2 = 0, elA = 0, elB = 0;
      {
        double sigmaMin = System.Math.Min(M.SigmaT, M.SigmaC);
        double Wel = e.sec.inertia / (e.sec.depth / 2);
        double Mel = sigmaMin * (M.Brittle ? Wel : e.sec.plasticModulus);
        if (fA || fB) {
          double EI = M.E * e.sec.inertia;
          // rotación de cada extremo respecto de la cuerda, descontando la rotación plástica
          double chordRot = MathD.WrapAngle(System.Math.Atan2(d.y, d.x) - e.beta0);
          double rotA = MathD.WrapAngle(A.theta - e.offA - chordRot) - e.plasticRotA;
          double rotB = MathD.WrapAngle(B.theta - e.offB - chordRot) - e.plasticRotB;
          double k0 = EI / e.L0;
          double a0, b0, ka0, kb0;
          // End stiffnesses are 4EI/L and 2EI/L with both ends fixed, and 3EI/L with the far end
          // pinned.
          if (fA && fB) { a0 = k0 * (4 * rotA + 2 * rotB); b0 = k0 * (2 * rotA + 4 * rotB); ka0 = kb0 = 4 * k0; }
          else if (fA) { a0 = 3 * k0 * rotA; ka0 = 3 * k0; b0 = 0; kb0 = 0; }
          else { b0 = 3 * k0 * rotB; kb0 = 3 * k0; a0 = 0; ka0 = 0; }
          if (!M.Brittle && !e.debris) {
            // El momento límite depende de la carga axial presente (interacción N-M parabólica)
            double util = System.Math.Min(1.0, System.Math.Abs(Nraw) / (Nraw >= 0 ? tLim : cLim));
            // At half the axial capacity the hinge limit is 0.75·Mel. The 0.05 floor keeps some
            // moment at full capacity.
            double lim = Mel * System.Math.Max(0.05, 1.0 - util * util);
            if (fA && System.Math.Abs(a0) > lim) {
              double sgn = System.Math.Sign(a0);
              double drot = (System.Math.Abs(a0) - lim) / ka0;
              e.plasticRotA += sgn * drot; e.rotAccum += drot; a0 = sgn * lim; e.yielded = true;
            }
            if (fB && System.Math.Abs(b0) > lim) {
              double sgn = System.Math.Sign(b0);
              double drot = (System.Math.Abs(b0) - lim) / kb0;
              e.plasticRotB += sgn * drot; e.rotAccum += drot; b0 = sgn * lim; e.yielded = true;
            }
            // The allowed total hinge rotation grows with slenderness and ductility, kept between
            // 0.04 and 3 rad.
            double limAngle = MathD.Clamp(M.ductility * 0.3 * e.L0 / e.sec.depth, 0.04, 3.0);
            if (canBreak && e.rotAccum > limAngle) Request(e, BreakCause.Flexion);
          }
          double omRel = Vec2d.Dot(dv, nrm) / L;
          double extraA = 2 * M.damping * System.Math.Sqrt(ka0 * A.jEff);
          double extraB = 2 * M.damping * System.Math.Sqrt(kb0 * B.jEff);
          M1 = a0 + (fA ? extraA * (A.omega - omRel) : 0);
          M2 = b0 + (fB ? extraB * (B.omega - omRel) : 0);
          elA = a0; elB = b0;
        }
      }
      double Ttot = M1 + M2;
      // The end moments are balanced by an equal and opposite shear pair, Ttot/L.
      double Ftan = Ttot / L;
      Vec2d force = ax * N - nrm * Ftan;
      A.f += force; B.f -= force;
      A.torque -= M1; B.torque -= M2;
      // Viento sobre el tramo: arrastre cuadrático, aproximación al canto proyectado
      if (Wind != 0) {
        double wx = Wind - (A.v.x + B.v.x) / 2, wy = -(A.v.y + B.v.y) / 2;
        double wn = wx * nrm.x + wy * nrm.y;
        // wn·|wn| keeps the drag sign with the relative wind, acting on an area of 2·depth·L.
        double drag = 0.5 * RhoAir * 1.3 * (2 * e.sec.depth) * L * wn * System.Math.Abs(wn);
        A.f += nrm * (drag / 2); B.f += nrm * (drag / 2);
      }
      e.N = Nraw; e.M1 = elA; e.M2 = elB;
    }

    /// <summary>
    /// Agotamiento de la sección por interacción N+M filtrada; en materiales dúctiles el momento de contacto
    /// acumula daño hasta la rotura.
    /// </summary>
    public void CheckStrength(double dt) {
      // These are first-order filters with time constants of 4, 30 and 50 ms. At dt = 0.004, cN is
      // 0.5.
      double cN = dt / (0.004 + dt), cM = dt / (0.030 + dt), cr = dt / (0.05 + dt);
      for (int i = 0; i < Elements.Count; i++) {
        var e = Elements[i]; MaterialDef M = e.mat; double A = e.sec.area;
        // Momento de contacto filtrado.
        e.localMoment += (e.contactMoment - e.localMoment) * cM;
        // contactMoment is consumed here, so whatever adds to it must do so again before the next
        // check.
        e.contactMoment = 0;
        double mu = System.Math.Max(System.Math.Abs(e.M1), System.Math.Abs(e.M2));
        e.Nf += (e.N - e.Nf) * cN; e.Mf += (mu - e.Mf) * cN;
        double nRes = (e.Nf >= 0 ? M.SigmaT : M.SigmaC) * A + M.hardening * M.E * A / e.L0 * e.kappa;
        double ratio = System.Math.Abs(e.Nf) / nRes;
        if (e.Nf < 0 && e.pcr > 0 && !M.tensionOnly)
          ratio = System.Math.Max(ratio, -e.Nf / System.Math.Min(e.pcr, nRes)); // lo arrugado supera Pcr
        double Wel = e.sec.inertia / (e.sec.depth / 2);
        double Mel = System.Math.Min(M.SigmaT, M.SigmaC) * (M.Brittle ? Wel : e.sec.plasticModulus);
        double rc = M.tensionOnly ? 0 : (e.Mf + e.localMoment) / Mel;
        double bt = System.Math.Abs(e.Nf) / nRes;
        double combined = bt + rc;
        double ratioInst = System.Math.Max(ratio, combined);
        if (e.buckled) ratioInst = System.Math.Max(ratioInst, 1.0);
        e.ratio += (ratioInst - e.ratio) * cr;
        // Peaks are recorded only when gravity is at least normal.
        if (e.ratio > e.peakRatio && GravityScale >= 1) e.peakRatio = e.ratio;
        if (!e.debris && !Unbreakable && !e.pendingBreak) {
          if (M.Brittle) { if (combined > 1.0) Request(e, rc > bt ? BreakCause.Flexion : (e.Nf >= 0 ? BreakCause.Traccion : BreakCause.Compresion)); }
          else if (!M.tensionOnly) {
            double raw = e.localMoment / Mel + bt * bt; // el momento de contacto acumula daño
            if (e.localMoment > 0 && raw > 1.0) {
              e.damage += (raw - 1.0) * dt * 0.6 / System.Math.Max(0.02, M.ductility); e.yielded = true;
              if (e.damage > 1.0) Request(e, BreakCause.Flexion);
            }
          }
        }
      }
    }

    /// <summary>
    /// The first requested cause wins until ProcessBreaks clears the flag.
    /// </summary>
    void Request(Element e, BreakCause c) { if (e.pendingBreak) return; e.pendingBreak = true; e.cause = c; }

    /// <summary>Integración semiimplícita de Euler con amortiguamiento implícito.</summary>
    public void Integrate(double dt) {
      double cDamp = BaseDamping + ExtraDamping;
      // Dividing by 1 + c·dt damps implicitly and stays stable for any c and dt, unlike
      // multiplying by 1 − c·dt.
      double shrink = 1.0 / (1.0 + cDamp * dt);
      for (int i = 0; i < Nodes.Count; i++) {
        var n = Nodes[i];
        if (n.anchored) {
          // Las reacciones salen de las fuerzas sobre el anclaje; el movimiento puede ser sísmico.
          n.reaction = -n.f;
          Vec2d off = n.basePos + Terrain.QuakeOffset(Time);
          // The velocity follows the imposed motion, so damping in attached elements sees it.
          n.v = (off - n.p) / dt;
          n.p = off;
          // A rigid anchor never rotates. Other anchors still turn under their torque.
          if (n.rigid) { n.omega = 0; continue; }
        } else {
          n.v = (n.v + n.f * (dt / n.mEff)) * shrink;
          double vv = n.v.LengthSq;
          // Speed is capped at 100 m/s (vv above 1e4).
          if (vv > 1e4) n.v = n.v * (100.0 / System.Math.Sqrt(vv));
          n.p += n.v * dt;
          Terrain.CollidePoint(ref n.p, ref n.v, 0.7);
        }
        n.omega = MathD.Clamp((n.omega + n.torque * (dt / n.jEff)) * shrink, -200, 200);
        n.theta += n.omega * dt;
      }
      Time += dt;
      // Breaks requested during the force and strength checks are applied only after integration,
      // so the whole step used one topology.
      ProcessBreaks();
    }

    void ProcessBreaks() {
      int count = Elements.Count; // los escombros recién generados se evalúan en el siguiente paso
      for (int i = 0; i < count; i++) {
        var e = Elements[i];
        if (!e.pendingBreak) continue;
        e.pendingBreak = false;
        if (e.debris) continue;
        Break(e);
      }
    }

    /// <summary>
    /// La barra se parte en dos tramos que quedan como escombro: el original se acorta hasta el punto de
    /// rotura y un nuevo elemento une el otro extremo con un nodo propio.
    /// </summary>
    public void Break(Element e) {
      breakSeed = breakSeed * 1103515245 + 12345;
      // u falls in [0.35, 0.65], from 15 bits of the LCG state scaled to 0..1.
      double u = 0.35 + 0.30 * (((uint)breakSeed) >> 16 & 0x7FFF) / 32767.0;
      var A = Nodes[e.a]; var B = Nodes[e.b];
      Vec2d d = B.p - A.p; Vec2d ax = d.Normalized; Vec2d nrm = ax.Perp;
      Vec2d pos = Vec2d.Lerp(A.p, B.p, u) - nrm * e.bow; // la falla nace en la punta convexa
      Vec2d vel = Vec2d.Lerp(A.v, B.v, u);
      // These are two coincident but unconnected nodes: e ends at n1 and the shard starts at n2,
      // so the halves are free to separate.
      int n1 = AddNode(pos, false, false); int n2 = AddNode(pos, false, false);
      Nodes[n1].v = vel - nrm * 0.15; Nodes[n2].v = vel + nrm * 0.15; // los extremos rotos se separan
      int tipEnd = e.b; double Lold = e.L0; double phiNew = System.Math.Atan2(d.y, d.x);
      // Escombro: el tramo desprendido conserva la sección
      var shard = new Element { a = n2, b = tipEnd, mat = e.mat, thickness = e.thickness, sec = e.sec,
        L0 = System.Math.Max(0.05, Lold * (1 - u)), beta0 = phiNew, offA = 0, offB = Nodes[tipEnd].theta,
        debris = true, cause = e.cause };
      shard.mass = e.mass * (1 - u);
      // Tramo principal: se acorta hasta el punto de rotura y se reinicia su estado plástico
      e.b = n1; e.L0 = System.Math.Max(0.05, Lold * u); e.mass *= u;
      e.beta0 = phiNew; e.offA = Nodes[e.a].theta; e.offB = 0;
      // Both halves become debris and are never broken again.
      e.plastic = 0; e.kappa = 0; e.plasticRotA = 0; e.plasticRotB = 0; e.bow = 0; e.bowMax = 0; e.debris = true; e.buckled = false;
      e.ratio = 1; e.localMoment = 0; shard.ratio = 1; shard.peakRatio = e.peakRatio;
      Elements.Add(shard);
      // New nodes and split masses need RecomputeMasses before the next force pass.
      massDirty = true; BrokenCount++;
      Events.Add(new BreakEvent { pos = pos, mat = e.mat, cause = e.cause, time = Time });
    }

    /// <summary>Un paso de simulación completo: fuerzas, resistencia e integración.</summary>
    public void Step(double dt) {
      // CheckStrength reads the N and M just computed. Integrate then applies the breaks they
      // request.
      ComputeForces(dt);
      CheckStrength(dt);
      Integrate(dt);
    }
  }
}
