using System.Collections.Generic;

namespace Puentes.Sim {
  /// <summary>
  /// Tipologías de puente que generan un diseño automático entre los anclajes a nivel de tabla.
  /// </summary>
  public static class Templates {
    public static readonly string[] Types = { "Pratt", "Warren", "Superior", "Arco", "Atirantado" };

    /// <param name="thick">grosor de los elementos</param>
    /// <param name="depth">canto de la viga; 0 = automático</param>
    /// <param name="panel">longitud de panel; 0 = 2,4 m</param>
    public static BridgeDesign Build(Level level, string type, MaterialDef deck, MaterialDef bar, MaterialDef cable,
                                     double thick = 1.0, double depth = 0, double panel = 0) {
      var d = level.NewDesign();
      var deckAnchors = new List<NodeData>();
      // Only anchors within 0.05 m of the deck line count, so low anchors and mast tops are left
      // out. Consecutive pairs after sorting form the spans.
      foreach (var a in level.Anchors()) if (System.Math.Abs(a.y - level.DeckY(a.x)) < 0.05) deckAnchors.Add(a);
      deckAnchors.Sort((p, q) => p.x.CompareTo(q.x));
      double pan = panel > 0 ? panel : 2.4;
      pan = System.Math.Min(pan, deck.maxLength);   // longitud máxima de panel del material de la tabla
      var deckNodes = new List<int>();

      for (int g = 0; g + 1 < deckAnchors.Count; g++) {
        NodeData a0 = deckAnchors[g], a1 = deckAnchors[g + 1];
        // Depth examples: dx = 12 gives 2 m, dx = 8 hits the 1.6 m floor, and dx = 40 reaches the
        // 5 m cap.
        double dx = a1.x - a0.x;
        // Canto: una sexta parte del vano, entre 1,6 y 5 m, y no más del 75 % de la longitud máxima de barra.
        double ht = depth > 0 ? depth : System.Math.Max(1.6, System.Math.Min(5.0, dx / 6.0));
        ht = System.Math.Min(ht, bar.maxLength * 0.75);
        // Arches need the low anchors and exactly one span, with no deck-level pier.
        bool arc = type == "Arco" && level.lowAnchors && deckAnchors.Count == 2;
        // número de paneles: ninguno más largo que el panel ni que el 75 % de la barra
        int n = System.Math.Max(2, (int)System.Math.Ceiling(dx / System.Math.Min(pan, System.Math.Max(1.0, bar.maxLength * 0.75)) - 1e-6));
        if (type == "Pratt" || type == "Superior") { if (n % 2 == 1) n++; } // número par de paneles: nudo en el centro
        var top = new int[n + 1];
        for (int i = 0; i <= n; i++) {
          double x = a0.x + dx * i / n;
          // GetOrAdd returns the shared pier anchor at span joins. The check below keeps that node
          // only once in deckNodes.
          top[i] = d.GetOrAdd(x, a0.y + (a1.y - a0.y) * i / n);
          if (deckNodes.Count == 0 || deckNodes[deckNodes.Count - 1] != top[i]) deckNodes.Add(top[i]);
        }
        for (int i = 0; i < n; i++) d.AddMember(top[i], top[i + 1], deck, thick);
        if (arc) Arch(d, level, top, bar, thick);
        else if (type == "Atirantado") { /* cordón liso: los tirantes lo sostienen */ }
        else {
          double side = (type == "Superior") ? 1 : -1; // Superior: celosía por encima de la tabla
          if (type == "Warren") {
            // nudos inferiores en el centro de cada panel, unidos entre sí
            var ctr = new int[n];
            for (int i = 0; i < n; i++) {
              NodeData p0 = d.nodes[top[i]], p1 = d.nodes[top[i + 1]];
              int c = d.GetOrAdd(0.5 * (p0.x + p1.x), 0.5 * (p0.y + p1.y) - ht);
              ctr[i] = c;
              d.AddMember(top[i], c, bar, thick); d.AddMember(c, top[i + 1], bar, thick);
            }
            for (int i = 0; i + 1 < n; i++) d.AddMember(ctr[i], ctr[i + 1], bar, thick);
            if (level.lowAnchors) { TieLow(d, a0.x, ctr[0], bar, thick); TieLow(d, a1.x, ctr[n - 1], bar, thick); }
          } else {
            var low = new int[n + 1];
            for (int i = 1; i < n; i++) {
              NodeData t = d.nodes[top[i]];
              low[i] = d.GetOrAdd(t.x, t.y + side * ht);
              d.AddMember(top[i], low[i], bar, thick);
            }
            for (int i = 1; i + 1 < n; i++) d.AddMember(low[i], low[i + 1], bar, thick);
            d.AddMember(top[0], low[1], bar, thick);
            d.AddMember(low[n - 1], top[n], bar, thick);
            for (int i = 1; i + 1 < n; i++) {
              // Diagonals mirror about midspan. Integer n/2 with even n puts the switch at the
              // centre node.
              bool leftHalf = i < n / 2;
              if (type == "Pratt") d.AddMember(leftHalf ? top[i] : top[i + 1], leftHalf ? low[i + 1] : low[i], bar, thick);
              else d.AddMember(leftHalf ? low[i] : top[i], leftHalf ? top[i + 1] : low[i + 1], bar, thick);
            }
            // Ties to low anchors only when the truss hangs below the deck.
            if (level.lowAnchors && side < 0) { TieLow(d, a0.x, low[1], bar, thick); TieLow(d, a1.x, low[n - 1], bar, thick); }
          }
        }
      }
      if (type == "Atirantado") Stays(d, level, deckNodes, cable ?? bar, bar, thick);
      return d;
    }

    static void TieLow(BridgeDesign d, double x, int node, MaterialDef bar, double thick) {
      for (int i = 0; i < d.nodes.Count; i++) {
        var a = d.nodes[i];
        // Accepts an anchor at the same x, below y = -1, less than 2.5 m above the node and within
        // bar reach. At most one member is added, and none if nothing matches.
        if (!a.anchor || System.Math.Abs(a.x - x) >= 0.05 || a.y >= d.nodes[node].y + 2.5 || a.y >= -1
            || Vec2d.Distance(a.P, d.nodes[node].P) > bar.maxLength) continue;
        d.AddMember(i, node, bar, thick);
        return;
      }
    }

    static void Arch(BridgeDesign d, Level level, int[] top, MaterialDef bar, double thick) {
      int n = top.Length - 1;
      // Arch springings must be the low anchors 4 m under each bank. Without them only the deck
      // chord remains.
      int L = d.FindNode(new Vec2d(0, -4), 0.05), R = d.FindNode(new Vec2d(level.gap, level.rightY - 4), 0.05);
      if (L < 0 || R < 0) return;
      var low = new int[n + 1];
      low[0] = L; low[n] = R;
      for (int i = 1; i < n; i++) {
        NodeData t = d.nodes[top[i]];
        double u = (double)i / n;
        // The rise 12u(1-u) peaks at 3 m when u = 0.5, so the crown sits 1 m below the deck.
        double y = level.DeckY(t.x) - 4 + 12 * u * (1 - u); // arco parabólico desde los arranques 4 m bajo la tabla
        low[i] = d.GetOrAdd(t.x, y);
      }
      // Arch segments are 15 % thicker than the rest of the bars.
      for (int i = 0; i < n; i++) Chain(d, low[i], low[i + 1], bar, thick * 1.15);
      for (int i = 0; i <= n; i++) if (i > 0 && i < n) d.AddMember(top[i], low[i], bar, thick);
      for (int i = 0; i < n; i++)
        if (i < n / 2.0) d.AddMember(low[i], top[i + 1], bar, thick); else d.AddMember(top[i], low[i + 1], bar, thick);
      d.AddMember(L, top[0], bar, thick); d.AddMember(R, top[n], bar, thick);
    }

    /// <summary>Une dos nudos; si la distancia supera la longitud máxima del material, intercala un nudo medio.</summary>
    static void Chain(BridgeDesign d, int a, int b, MaterialDef mat, double thick) {
      // Inserts at most one midpoint.
      if (Vec2d.Distance(d.nodes[a].P, d.nodes[b].P) <= mat.maxLength) { d.AddMember(a, b, mat, thick); return; }
      int mid = d.GetOrAdd(0.5 * (d.nodes[a].x + d.nodes[b].x), 0.5 * (d.nodes[a].y + d.nodes[b].y));
      d.AddMember(a, mid, mat, thick); d.AddMember(mid, b, mat, thick);
    }

    static void Stays(BridgeDesign d, Level level, List<int> deck, MaterialDef cable, MaterialDef bar, double thick) {
      var towers = new List<int>();
      // Towers are anchors more than 1 m above the deck line, which here means mast tops.
      for (int i = 0; i < d.nodes.Count; i++) if (d.nodes[i].anchor && d.nodes[i].y > level.DeckY(d.nodes[i].x) + 1.0) towers.Add(i);
      if (towers.Count == 0) return;
      foreach (int t in deck) {
        if (d.nodes[t].anchor) continue;
        int best = towers[0];
        // Nearest tower by x only. On a tie the earlier tower keeps the cable.
        foreach (int ti in towers) if (System.Math.Abs(d.nodes[ti].x - d.nodes[t].x) < System.Math.Abs(d.nodes[best].x - d.nodes[t].x)) best = ti;
        // Deck nodes beyond cable reach get no stay.
        if (Vec2d.Distance(d.nodes[best].P, d.nodes[t].P) <= cable.maxLength) d.AddMember(best, t, cable, thick);
      }
      // Celosía bajo la tabla: un nudo 1,5 m bajo cada panel, unidos entre sí
      var inner = new List<int>();
      for (int i = 0; i + 1 < deck.Count; i++) {
        NodeData p = d.nodes[deck[i]], q = d.nodes[deck[i + 1]];
        int c = d.GetOrAdd(0.5 * (p.x + q.x), 0.5 * (p.y + q.y) - 1.5);
        d.AddMember(deck[i], c, bar, thick); d.AddMember(c, deck[i + 1], bar, thick);
        if (inner.Count > 0) d.AddMember(inner[inner.Count - 1], c, bar, thick);
        inner.Add(c);
      }
    }

    /// <summary>Puente de referencia del nivel, base del presupuesto.</summary>
    public static BridgeDesign Reference(Level l, List<MaterialDef> library) {
      // refDeck, refBar and "cable_steel" must match ids in the library.
      MaterialDef deck = library.Find(m => m.id == l.refDeck), bar = library.Find(m => m.id == l.refBar);
      MaterialDef cable = library.Find(m => m.id == "cable_steel");
      return Build(l, l.refType, deck, bar, cable, l.refThick, l.refDepth);
    }

    public static double Budget(Level l, List<MaterialDef> presets) {
      double ref_ = Reference(l, presets).Cost() * l.budgetFactor;
      // Rounds up to the next 500. For example, cost 4120 × 1.35 = 5562 becomes 6000.
      return System.Math.Ceiling(ref_ / 500.0) * 500.0;
    }
  }
}
