/*
 * Holds the player's editable truss as plain lists: joints, bars that point at joints by list
 * index, and copies of the materials that bars name by id. Edits go through AddNode/GetOrAdd and
 * AddMember. Every removal ends in Prune, which renumbers joints, so any index a caller holds is
 * stale afterwards. Cost and Mass sum per-bar values looked up through the material list, and
 * Instantiate hands joints and then bars to a Structure.
 */
using System;
using System.Collections.Generic;

namespace Puentes.Sim
{
    /// <summary>A joint in the editor. Anchors are fixed points: foundations, piers or support masts.</summary>
    [Serializable]
    public class NodeData
    {
        public double x, y;
        public bool anchor;
        /// <summary>An anchor that is also fixed against rotation.</summary>
        public bool rigid;
        public Vec2d P { get { return new Vec2d(x, y); } }
    }

    /// <summary>One structural element of the design, with its material and thickness.</summary>
    [Serializable]
    public class MemberData
    {
        /// <summary>
        /// Indices into BridgeDesign.nodes; mat is the id of an entry in BridgeDesign.materials.
        /// </summary>
        public int a, b;
        public string mat;
        public double thick = 1.0;
    }

    /// <summary>The truss drawn by the player: joints, bars and the materials they use. It is turned into a
    /// structure for the solver when the simulation starts.</summary>
    [Serializable]
    public class BridgeDesign
    {
        public List<NodeData> nodes = new List<NodeData>();
        public List<MemberData> members = new List<MemberData>();
        public List<MaterialDef> materials = new List<MaterialDef>();

        public MaterialDef Material(string id)
        {
            for (int i = 0; i < materials.Count; i++) if (materials[i].id == id) return materials[i];
            return null;
        }

        /// <summary>
        /// Stores a copy and replaces any entry with the same id, so later edits to the caller's
        /// object do not reach the design until Use is called again.
        /// </summary>
        public void Use(MaterialDef m)
        {
            for (int i = 0; i < materials.Count; i++)
                if (materials[i].id == m.id) { materials[i] = m.Clone(); return; }
            materials.Add(m.Clone());
        }

        public int AddNode(double x, double y, bool anchor = false, bool rigid = false)
        {
            nodes.Add(new NodeData { x = x, y = y, anchor = anchor, rigid = rigid });
            return nodes.Count - 1;
        }

        /// <summary>
        /// Returns the nearest joint within radius, or -1. The bound shrinks to each hit and the
        /// test is &lt;=, so when two joints are equally close the later index wins.
        /// </summary>
        public int FindNode(Vec2d p, double radius)
        {
            int best = -1; double bd = radius;
            for (int i = 0; i < nodes.Count; i++)
            {
                double d = Vec2d.Distance(nodes[i].P, p);
                if (d <= bd) { bd = d; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Snaps to an existing joint within 0.05 m before creating one, so a click at (3.02, 0)
        /// reuses a joint at (3, 0).
        /// </summary>
        public int GetOrAdd(double x, double y)
        {
            int i = FindNode(new Vec2d(x, y), 0.05);
            return i < 0 ? AddNode(x, y) : i;
        }

        public int FindMember(int a, int b)
        {
            for (int i = 0; i < members.Count; i++)
            {
                var m = members[i];
                if ((m.a == a && m.b == b) || (m.a == b && m.b == a)) return i;
            }
            return -1;
        }

        /// <summary>Adds a bar between existing nodes. If a bar already exists between them, it is reassigned.</summary>
        public bool AddMember(int a, int b, MaterialDef mat, double thick = 1)
        {
            // Refuses a bar from a joint to itself and negative indices. The material is stored
            // before the duplicate check, so an existing bar also picks up the refreshed copy.
            if (a == b || a < 0 || b < 0) return false;
            Use(mat);
            int i = FindMember(a, b);
            if (i >= 0) { members[i].mat = mat.id; members[i].thick = thick; return true; }
            members.Add(new MemberData { a = a, b = b, mat = mat.id, thick = thick });
            return true;
        }

        public double Length(MemberData m) { return Vec2d.Distance(nodes[m.a].P, nodes[m.b].P); }
        public double MemberCost(MemberData m)
        {
            var mat = Material(m.mat);
            // A bar whose material id is not in the list costs nothing, and Mass skips it the same
            // way.
            return mat == null ? 0 : mat.CostPerMeter(m.thick) * Length(m);
        }
        public double Cost()
        {
            double c = 0;
            foreach (var m in members) c += MemberCost(m);
            return c;
        }
        public double Mass()
        {
            double m0 = 0;
            foreach (var m in members) { var mat = Material(m.mat); if (mat != null) m0 += mat.MassPerMeter(m.thick) * Length(m); }
            return m0;
        }

        public void RemoveMember(int index)
        {
            if (index < 0 || index >= members.Count) return;
            members.RemoveAt(index);
            Prune();
        }

        public void RemoveNode(int index)
        {
            // Anchors cannot be removed. Every bar touching the joint is removed, and Prune then
            // drops the joint because no bar uses it any more.
            if (index < 0 || index >= nodes.Count || nodes[index].anchor) return;
            members.RemoveAll(m => m.a == index || m.b == index);
            Prune();
        }

        /// <summary>Removes joints that belong to no bar and renumbers the rest.</summary>
        public void Prune()
        {
            // Anchors are kept even with no bars, so the level's supports survive. For joints 0..5
            // with joint 3 unused, map sends 4 to 3 and 5 to 4.
            var used = new bool[nodes.Count];
            foreach (var m in members) { used[m.a] = true; used[m.b] = true; }
            var map = new int[nodes.Count];
            var nn = new List<NodeData>();
            for (int i = 0; i < nodes.Count; i++)
            {
                if (used[i] || nodes[i].anchor) { map[i] = nn.Count; nn.Add(nodes[i]); }
                else map[i] = -1;
            }
            nodes = nn;
            foreach (var m in members) { m.a = map[m.a]; m.b = map[m.b]; }
        }

        /// <summary>Turns the design into a <see cref="Structure"/> ready for the solver.</summary>
        public void Instantiate(Structure s)
        {
            // Bars refer to joints by position, so all joints go in first, in list order. Bars
            // whose material is missing are skipped.
            foreach (var nd in nodes) s.AddNode(nd.P, nd.anchor, nd.rigid);
            foreach (var m in members)
            {
                var mat = Material(m.mat);
                if (mat != null) s.AddElement(m.a, m.b, mat, m.thick);
            }
        }

        public void Sanitize()
        {
            if (nodes == null) nodes = new List<NodeData>();
            if (members == null) members = new List<MemberData>();
            if (materials == null) materials = new List<MaterialDef>();
            foreach (var mat in materials) mat.Sanitize();
            // Materials are sanitized first, so any with an empty id gets one before bars are
            // matched against them. Bars with out-of-range ends, self-loops or an unknown material
            // are dropped, and thickness is clamped to 0.2..5.
            members.RemoveAll(m => m.a < 0 || m.b < 0 || m.a >= nodes.Count || m.b >= nodes.Count || m.a == m.b || Material(m.mat) == null);
            foreach (var m in members) m.thick = MathD.Clamp(m.thick, 0.2, 5.0);
        }
    }
}
