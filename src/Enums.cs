/*
 * Named options for Mario's cap power, color scheme, size and camera view.
 */
namespace MarioBL;

public enum CapType
{
    None,
    Wing,
    Metal,
    Vanish
}

public enum MarioColor
{
    Mario, Luigi, Wario, Waluigi, Evil
}

public enum MarioSize
{
    Tiny, Small, Normal, Big
}

public enum CamMode
{
    ActionFigure, ThirdPerson, FirstPerson
}
