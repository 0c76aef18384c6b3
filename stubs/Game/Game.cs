// Stand-in for the game's Game: only the world setting that scales what moving costs in stamina.
public class Game
{
    public static float m_moveStaminaRate = 1f;
}
