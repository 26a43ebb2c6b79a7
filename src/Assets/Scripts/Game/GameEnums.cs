/*
 * Mode, panel and tool choices used by the game layer.
 */
namespace Puentes.Game
{
    public enum Mode { Menu, Levels, Build, Sim }
    public enum Panel { None, Materials, Garage, Sandbox, Templates, Help }
    public enum Tool { Beam, Move, Delete, Weld, Paint }

}
